using System.Collections.Generic;
using System.Management.Automation;
using PolicyExecutor;

namespace PolicyExecutionEngine
{
    /// <summary>
    /// Receives what one policy run produces: the script pipeline output, each executed element
    /// with its argument results, and console lines. WriteFile saves the report and hands the
    /// task summary to the ResultsStore.
    /// </summary>
    public interface IResultsHandler
    {
        Policy Policy { get; set; }

        string ResultsDirectory { get; set; }

        string FileName { get; set; }

        List<ICollection<PSObject>> Results { get; set; }

        string ResultString { get; set; }

        void OutputObjectResults(ScriptElement se);

        void WriteFile();
    }
}
