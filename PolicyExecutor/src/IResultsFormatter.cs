using System.Collections.Generic;

namespace PolicyExecutor
{
    /// <summary>
    /// Formats the value a script hands back for one output argument (see ResultFormatterString).
    /// </summary>
    public interface IResultsFormatter
    {
        void SetValue(object val);

        string ToText();

        string ToXml();

        Dictionary<string, string> ToCollection();
    }
}
