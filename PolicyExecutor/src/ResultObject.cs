namespace PolicyExecutor
{
    /// <summary>
    /// An item of ResultsCollection (GetPerformanceCounter.cs); the collection only stores and
    /// hands back the objects, so the type carries no members of its own.
    /// </summary>
    public class ResultObject
    {
    }
}
