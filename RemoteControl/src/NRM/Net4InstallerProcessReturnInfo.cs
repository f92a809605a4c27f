namespace RemoteControl.NRM
{
    /// <summary>
    /// Outcome of a .NET 4 runtime install: the installer's exit code (999 when the runtime was
    /// already there, negative when the installer could not be run), a text for that code and what
    /// the installer wrote to its output streams.
    /// </summary>
    public class Net4InstallerProcessReturnInfo
    {
        public int ExitCode;
        public string ExitMessage;
        public string StandartOutput;
        public string ErrorOutput;
    }
}
