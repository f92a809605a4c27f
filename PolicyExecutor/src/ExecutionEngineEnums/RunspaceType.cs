namespace PolicyExecutor.ExecutionEngineEnums
{
    /// <summary>
    /// Runspace configuration a 64-bit script asks for; rtNone runs it with the default
    /// configuration.
    /// </summary>
    public enum RunspaceType
    {
        rtNone
    }
}
