/*
 * Reads an XSLT text resource embedded in the executing assembly and returns it as one string. The
 * name must match the manifest resource name exactly, including its namespace prefix.
 */
using System;
using System.IO;

namespace PolicyExecutor
{
    public class XsltRepository
    {
        public static string GetServicesXslt()
        {
            string fileName = "PolicyExecutionEngine.Repository.sampleGetServices.xslt";
            System.Reflection.Assembly _assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Stream resource = _assembly.GetManifestResourceStream(fileName);
            if (resource != null)
            {
                StreamReader stream = new StreamReader(resource);
                String xmlString = stream.ReadToEnd();
                return xmlString;
            }
            else
            {
                // A missing resource surfaces as FileNotFoundException instead of a null return.
                throw new FileNotFoundException("Cannot find PolicyExecutionEngine.Repository.sampleGetServices.xslt file.", fileName);
            }

        }
    }
}
