/*
 * Reads one named property from an object of unknown type by checking the wrappers it may arrive
 * in. A null object gives null. A PowerShell PSObject is either read through its property bag or
 * unwrapped. A DictionaryEntry is mapped to its Key or Value. A WMI object uses its own lookup,
 * and anything else falls back to plain reflection.
 */
using System;

using System.Management.Automation;
using System.Data;
using System.Collections;
using System.Reflection;
using System.Management;

namespace PolicyExecutor
{
    public class ReflectionUtil
    {
        public static Object GetPropertyValue(Object Object, string Property)
        {
            if (Object == null)
            {
                return null;
            }

            if (Object is System.Management.Automation.PSObject)
            {
                // Objects built in PowerShell keep their properties only on the PSObject, not on
                // the .NET base object. Any other wrapped type is unwrapped so the checks below
                // see the real type.
                if (((PSObject)Object).BaseObject.GetType().Name.Equals("Object") ||
                    ((PSObject)Object).BaseObject.GetType().Name.Equals("PSCustomObject"))
                {
                    return ((PSObject)Object).Properties[Property].Value;
                }
                else
                {
                    Object = ((PSObject)Object).BaseObject;
                }
            }

            if (Object is System.Collections.DictionaryEntry)
            {
                // "Name" is an alias for Key, so "Name" and "Key" return the same value. Any other
                // property name on an entry returns null.
                if (string.Compare("Name", Property) == 0)
                {
                    PropertyInfo pr2 = Object.GetType().GetProperty("Key");
                    return pr2.GetValue(Object, null);
                }
                else if (string.Compare("Key", Property) == 0)
                {
                    PropertyInfo pr = Object.GetType().GetProperty("Key");
                    return pr.GetValue(Object, null);
                }
                else if (string.Compare("Value", Property) == 0)
                {
                    PropertyInfo pr = Object.GetType().GetProperty("Value");
                    return pr.GetValue(Object, null);
                }

                return null;
            }

            // WMI objects expose their data as management properties rather than CLR properties,
            // so reflection would not find them.
            if (Object is System.Management.ManagementBaseObject)
            {
                return ((System.Management.ManagementBaseObject)Object).GetPropertyValue(Property);
            }

            // This fallback covers only public instance properties of the object's runtime type.
            PropertyInfo pInfo = Object.GetType().GetProperty(Property);

            return pInfo.GetValue(Object, null);
        }
    }
}
