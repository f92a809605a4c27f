// Stand-in for Windows PowerShell (System.Management.Automation.PSNoteProperty): a property that holds
// its value itself.
namespace System.Management.Automation
{
    public class PSNoteProperty : PSPropertyInfo
    {
        private object value;

        internal PSNoteProperty(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            Name = name;
            this.value = value;
        }

        public override object Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
