// Stand-in for Windows PowerShell (System.Management.Automation.ErrorRecord): an error a script wrote
// in the pwsh process.
namespace System.Management.Automation
{
    public class ErrorRecord
    {
        private readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }
}
