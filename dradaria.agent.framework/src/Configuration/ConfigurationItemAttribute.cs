/*
 * Attribute for a field or property that carries the metadata for one configuration item: an
 * encryption flag, a key, a DataProtectionScope and an XML comment. Each constructor fills a
 * different group of these values, and the values are read-only after construction. Any value a
 * constructor does not set keeps its default: not encrypted, null key, LocalMachine scope and null
 * comment.
 */
using System;
using System.Security.Cryptography;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// This class allows to define metadata for ConfigurationStore.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field |
                    AttributeTargets.Property,
         AllowMultiple = false,
         Inherited = false)]
    public class ConfigurationItemAttribute : Attribute
    {
        #region Members (PRIVATE)
        // Main configuration item properties.
        private DataProtectionScope scope = DataProtectionScope.LocalMachine;
        /// <summary>
        /// Only the three-argument constructor can make this true.
        /// </summary>
        private bool encrypted = false;
        private string key = null;

        private string xmlComment = null;
        #endregion

        #region Constructors
        public ConfigurationItemAttribute()
        {
        }

        /// <summary>
        /// Validates the key before assigning any field, so a null or empty key throws
        /// ArgumentException and no partly built attribute results.
        /// </summary>
        public ConfigurationItemAttribute(bool encrypted,
            string key,
            DataProtectionScope scope)
        {
            // Check parameters: may raise exceptions.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Cannot be null or empty", "key");
            }

            this.encrypted = encrypted;
            this.key = key;
            this.scope = scope;
        }

        /// <summary>
        /// Sets only the comment, so Encrypted stays false, Key stays null and Scope stays
        /// LocalMachine.
        /// </summary>
        public ConfigurationItemAttribute(string xmlComment)
        {
            this.xmlComment = xmlComment;
        }
        #endregion

        #region Properties (PUBLIC)
        public bool Encrypted
        {
            get { return this.encrypted; }
        }

        public string Key
        {
            get { return this.key; }
        }

        public DataProtectionScope Scope
        {
            get { return this.scope; }
        }

        public string XMLComment
        {
            get { return this.xmlComment; }
        }
        #endregion
    }
}
