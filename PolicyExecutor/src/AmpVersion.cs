/*
 * Reads the Version and Name attributes from the root element of a policy's XML text and decides
 * whether this engine can run it. Every public helper goes through getPolicyAttributeValue, which
 * parses the whole string again on each call.
 */
using System;
using System.Xml.Linq;

// Check that the current version of AMP engine that is running can support the version of the AMP policy

namespace PolicyExecutor
{
    public class AmpVersion
    {
        public const String MIN_SUPPORTED_VER = "1.1.22.0";

        public static bool Supported(Version verAmp)
        {
            Version verAmpEng = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (verAmpEng >= verAmp && new Version(MIN_SUPPORTED_VER) <= verAmp)
            {
                return true;            
            }            
            return false;
        }

        public static bool Supported(String strAmpFile)
        {
            Version verAmp = getAmpVersion(strAmpFile);
            return Supported(verAmp);
        }

        public static Version GetAmpFileVersion(String strAmpFile)
        {
            return getAmpVersion(strAmpFile);
        }

        public static String GetPolicyName(String strAmpFile)
        {
            return getPolicyAttributeValue(strAmpFile, "Name");
        }

        private static Version getAmpVersion(String strAmpFile)
        {
            if (!string.IsNullOrEmpty(getPolicyAttributeValue(strAmpFile, "Version")))
                return new Version(getPolicyAttributeValue(strAmpFile, "Version"));
            
            return new Version("0.0.0.0");
        }
        
        private static string getPolicyAttributeValue(String strAmpFile, String strAttributeName)
        {
            try
            {
                // The argument is the XML text itself, not a file path.
                XDocument xdoc = XDocument.Parse(strAmpFile);
                XAttribute xatt = xdoc.Root.Attribute(strAttributeName);
                return xatt.Value.ToString();
            }
            catch (System.Exception)
            {
                return String.Empty;
            }
        }
    }
}
