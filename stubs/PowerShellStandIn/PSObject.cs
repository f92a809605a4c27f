// Stand-in for Windows PowerShell (System.Management.Automation.PSObject): a pipeline object, wrapping
// a .NET value or, for an object that came back from the pwsh process, a property bag.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object baseObject;
        private readonly Collection<string> typeNames = new Collection<string>();
        private readonly PSMemberInfoCollection<PSPropertyInfo> properties = new PSMemberInfoCollection<PSPropertyInfo>();
        private readonly PSMemberInfoCollection<PSMemberInfo> members = new PSMemberInfoCollection<PSMemberInfo>();
        private string text;

        public PSObject(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            baseObject = obj;
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                typeNames.Add(type.FullName);
            }
        }

        public object BaseObject
        {
            get { return baseObject; }
        }

        /// <summary>
        /// The note properties of the object; an unknown name gives null.
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get { return properties; }
        }

        public PSMemberInfoCollection<PSMemberInfo> Members
        {
            get { return members; }
        }

        /// <summary>
        /// The type names, most derived first; those of an object deserialized from pwsh start with
        /// "Deserialized.".
        /// </summary>
        internal Collection<string> TypeNames
        {
            get { return typeNames; }
        }

        /// <summary>
        /// The text PowerShell gave the object, else the text of the wrapped value.
        /// </summary>
        public override string ToString()
        {
            return text ?? baseObject.ToString();
        }

        internal void AddNote(string name, object value)
        {
            PSNoteProperty note = new PSNoteProperty(name, value);
            properties.Add(note);
            members.Add(note);
        }

        /// <summary>
        /// Type names of a deserialized object carry the "Deserialized." prefix.
        /// </summary>
        internal void SetTypeNames(IEnumerable<string> names, bool deserialized)
        {
            typeNames.Clear();
            foreach (string name in names)
            {
                typeNames.Add(deserialized && !name.StartsWith("Deserialized.", StringComparison.Ordinal) ? "Deserialized." + name : name);
            }
        }

        internal void SetToString(string value)
        {
            text = value;
        }
    }
}
