/*
 * Defines ModifiedValue, which pairs an old string with a new one, and ConfigurationFileAttribute,
 * which attaches a configuration file name, optional path, encryption flag, key and
 * DataProtectionScope to a class or struct. Each shorter constructor passes its arguments to the
 * five-argument constructor, which validates the name and path before storing them. The properties
 * only read back what that constructor stored.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace dradaria.agent.framework.Configuration {
    /// <summary>
    /// Holds a prior and a replacement string exactly as passed in. Neither is checked, so either
    /// may be null.
    /// </summary>
    public class ModifiedValue {

        private string valueOld;
        private string valueNew;
   
        public ModifiedValue(String oldValue, String newValue)
        {
            valueNew = newValue;
            valueOld = oldValue;
        }

        /// <summary>
        /// Returns the newValue argument from the constructor, not the old one.
        /// </summary>
        public string getValueCurrent() {
            return valueNew;
        }

        public string getValueOld() {
            return valueOld;
        }
    }

    /// <summary>
    /// The autopatch configuration file attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    public class ConfigurationFileAttribute: Attribute {
        private string fileName;
        private string path;
        private bool encrypted;
        private string key;

        /// <summary>
        /// Fills in the defaults: no path, not encrypted, null key and LocalMachine scope.
        /// </summary>
        public ConfigurationFileAttribute(string fileName)
            : this(fileName, null, false, null, DataProtectionScope.LocalMachine)
        {

        }

        public ConfigurationFileAttribute(string fileName, string path)
            : this(fileName, path, false, null, DataProtectionScope.LocalMachine)
        {

        }

        /// <summary>
        /// Encrypted variant. Path is passed as null, so the file gets no directory.
        /// </summary>
        public ConfigurationFileAttribute(string fileName, bool encrypted, string key,DataProtectionScope scope)
            : this(fileName, null, encrypted, key, scope)
        {

        }                   

        /// <summary>
        /// Every constructor ends in the five-argument one, which assigns scope, so this initial
        /// value is always overwritten.
        /// </summary>
        private DataProtectionScope scope = DataProtectionScope.LocalMachine;

        /// <summary>
        /// Setups the autopatch configuration file attributes
        /// </summary>
        /// <param name="fileName">The configuration file name</param>
        public ConfigurationFileAttribute(string fileName, string path, Boolean encrypted, String key,DataProtectionScope scope)
        {
            // Fails for null or empty names, and for names containing any character from
            // GetInvalidFileNameChars. For example, "app.cfg" passes, while "a/b.cfg" throws
            // because '/' is in that set.
            if(!this.IsValidFileName(fileName))
                throw new ArgumentException("Invalid file name","fileName");

            // An empty path is turned into null, so Path reads null both when the path was omitted
            // and when it was empty, and the validation below is skipped.
            if(String.IsNullOrEmpty(path))
                path = null;

            if(path!=null && !this.IsValidPath(path))
                throw new ArgumentException("Invalid path","path");

            this.fileName = fileName;
            this.path = path;
            this.encrypted = encrypted;
            this.key = key;
            this.scope = scope;

        }

        /// <summary>
        /// Gets the configuration file name
        /// </summary>
        public string FileName {
            get {
                return this.fileName;
            }
        }

        /// <summary>
        /// Gets the configuration file path
        /// </summary>
        public string Path {
            get {
                return this.path;
            }
        }

        /// <summary>
        /// Gets a value indicating if the configuration file is encrypted or not
        /// </summary>
        public bool Encrypted {
            get {
                return this.encrypted;
            }
        }

        /// <summary>
        /// Gets the configuration file encryption key
        /// </summary>
        public String Key {
            get {
                return this.key;
            }
        }

        /// <summary>
        /// Gets the configuration file encryption protection scope
        /// </summary>
        public DataProtectionScope Scope {
            get {
                return this.scope;
            }
        }

        /// <summary>
        /// Returns false for null or empty names. Otherwise it returns true only when IndexOfAny
        /// finds none of the invalid characters (-1).
        /// </summary>
        private Boolean IsValidFileName(string fileName)
        {
            Boolean result = true;
            if (string.IsNullOrEmpty(fileName))
            {
                result = false;
            }
            else
            {
                result = fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) == -1;           
            }
            return result;
        }

        /// <summary>
        /// Same scheme using GetInvalidPathChars. The constructor only calls this with a non-empty
        /// path, so the empty branch is never reached from there.
        /// </summary>
        private Boolean IsValidPath(string path)
        {
            Boolean result = true;
            if (string.IsNullOrEmpty(path))
            {
                result = false;
            }
            else
            {                
                result = path.IndexOfAny(System.IO.Path.GetInvalidPathChars())==-1;              
            }
            return result;
        }
    }
}
