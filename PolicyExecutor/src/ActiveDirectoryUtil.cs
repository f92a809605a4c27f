/*
 * Helpers for checking and reshaping Active Directory names. Workflow activities call the Validate
 * methods from CacheMetadata to add design-time errors, and call CleanDNSpaces on values at run
 * time. Both distinguished-name checks first collapse a comma followed by whitespace into a bare
 * comma, then match case-insensitive regex patterns. convertFQDNtoDistinguishedName uses
 * verifyFQDN to decide whether to convert at all.
 */
using System;
using System.Text;
using System.Activities;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
namespace PolicyExecutor
{
    public static class ActiveDirectoryUtil
    {

        #region Validation Related Method


        public static void ValidateDomainNameArgument(NativeActivityMetadata metadata, InArgument<String> Domain, string ActivityDisplayName)
        {
            if (ArgumentUtil.IsInArgumentLinked(Domain))
            {
                return;
            }

            // The test reads the argument's expression text, not a run-time value. A blank or
            // whitespace-only expression adds no error here, so presence is left to the caller's
            // required check.
            if (Domain != null && !string.IsNullOrEmpty(Domain.Expression.ToString()) && !string.IsNullOrWhiteSpace(Domain.Expression.ToString()))
            {
                // An error is added only when both forms fail: "domain.com" passes verifyFQDN,
                // "DC=domain,DC=com" passes the DN check, and a bare "domain" fails both.
                if (!IsValidDomainDistinguishedName(Domain.Expression.ToString()) && !verifyFQDN(Domain.Expression.ToString()))
                {
                    metadata.AddValidationError(string.Format("{0}: Please enter the domain as a fully-qualified domain name (Ex. domain.com) or a distinguished name (Ex. DC=domain,DC=com) ", ActivityDisplayName));
                }

            }
        }

        public static bool IsValidDomainDistinguishedName(string strDomainDN)
        {
            Regex re = new Regex(@",[\s]+");
            // Turns "DC=domain, DC=com" into "DC=domain,DC=com", so spaces after commas do not
            // affect the match.
            string strDistinguishedName = StringUtils.Replace(strDomainDN, re, ",");
            // (?i) makes DC= case-insensitive, and {2,} demands at least two DC= parts, so
            // "DC=com" alone is rejected.
            string strDomainDistinguishedNamePattern = @"^((?i)(DC=['\w\d\s\-\&amp;]+[,]*){2,})$";
            return Regex.IsMatch(strDistinguishedName, strDomainDistinguishedNamePattern);
        }


        public static void ValidateDistinguishedNameArgument(NativeActivityMetadata metadata, InArgument<String> Name, string ActivityDisplayName)
        {
            if (ArgumentUtil.IsInArgumentLinked(Name))
            {
                return;
            }

            if (Name != null && !string.IsNullOrEmpty(Name.Expression.ToString()) && !string.IsNullOrWhiteSpace(Name.Expression.ToString()))
            {
                if (!ValidDistinguishedName(Name.Expression.ToString()))
                {
                    metadata.AddValidationError(string.Format("{0}: Please enter the distinguished name (Ex. CN=myGroup,CN=users,DC=domain,DC=com)", ActivityDisplayName));
                }

            }
        }

        public static bool verifyFQDN(string fqdn)
        {
            string fqpattern = @"(^[a-zA-Z0-9_\-]{1,254}\.)((?:(?!\d+\.)[a-zA-Z0-9_\-]{1,63}\.?)*(?:[a-zA-Z]{2,})$)";
            return Regex.IsMatch(fqdn, fqpattern);
        }

        public static bool ValidDistinguishedName(string distinguishedNameValue)
        {
            Regex re = new Regex(@",[\s]+");
            string strDistinguishedName = StringUtils.Replace(distinguishedNameValue, re, ",");
            // Requires one or more CN= parts, each ending in a comma, then any OU= parts, then at
            // least two DC= parts. "CN=myGroup,CN=users,DC=domain,DC=com" passes, but
            // "OU=x,DC=a,DC=b" fails for lack of a CN.
            string strDistinguishedNamePattern = @"^((?i)(CN=['\w\d\s\-\&amp;]+,)+(OU=['\w\d\s\-\&amp;]+,)*(DC=['\w\d\s\-\&amp;]+[,]*){2,})$";
            return Regex.IsMatch(strDistinguishedName, strDistinguishedNamePattern);
        }

        #endregion

        /// <summary>
        ///  Convert a domain name in FQDN format to distinguishedName format
        /// </summary>
        /// <param name="domainFQDN"></param>
        /// <returns></returns>
        public static string convertFQDNtoDistinguishedName(string domainFQDN)
        {
            string returnedDistinguishedName = null;

            // Input that fails verifyFQDN yields null rather than an exception.
            if (verifyFQDN(domainFQDN))
            {
                string[] nameChunks = domainFQDN.Split('.');

                if (nameChunks.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    int index = 0;
                    foreach (string curName in nameChunks)
                    {
                        // Each dot-separated label becomes a DC= part, with commas only between
                        // parts: "domain.com" gives "DC=domain,DC=com".
                        if (index > 0) { sb.Append(","); }
                        sb.AppendFormat("DC={0}", curName);
                        index++;
                    }

                    returnedDistinguishedName = sb.ToString();
                }
            }

            return returnedDistinguishedName;
        }

        //
        // Removes spaces after the commas between LDAP names of a
        // distinguished name, e.g.
        //    CN=someuser, CN=users
        //  ends up as
        //    CN=someuser,CN=users
        //
       public static string  CleanDNSpaces (this String str)
        
        {
            Regex re = new Regex(@",[\s]+");

            // Spaces are stripped only when the text is a valid distinguished name or domain DN;
            // anything else, such as "domain.com", comes back unchanged.
            if (ValidDistinguishedName(str))
            {
                return (StringUtils.Replace(str, re, ",")); 
            }
            if (IsValidDomainDistinguishedName(str))
            {
                return (StringUtils.Replace(str, re, ","));
            }
            return str;
        }
    }
}
