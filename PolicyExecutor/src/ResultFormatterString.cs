/*
 * Formats one named value as a dictionary entry, an XML fragment or indented text. The constructor
 * fixes the element name, and SetValue must be given a non-null value before any output method
 * runs. ToXml and ToText both append a line to the same StringBuilder, so ToText returns every
 * line added so far.
 */
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace PolicyExecutor
{
    public class ResultFormatterString : IResultsFormatter
    { 
        private string m_strOutputElement;
        private object m_val;
        /// <summary>
        /// Shared by ToXml and ToText and never cleared, so repeated calls keep growing it.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        public ResultFormatterString(string outputElement)
        {
            m_strOutputElement = outputElement;
        }

        public Dictionary<string, string> ToCollection()
        {
          
            // Example: element "Description" with value 5 yields {"Description": "5"}.
            return new Dictionary<string, string>
            {
                {m_strOutputElement, m_val.ToString()}
            };
        }

        public void SetValue(object val)
        {
            m_val = val;   
        }
        
        public string ToXml()
        {
            // This line goes into sb only; the returned XML is built separately below.
            sb.AppendLine(m_strOutputElement + Indent(4) + m_val.ToString());   
            // SecurityElement.Escape turns <, >, &, " and ' into entities, so a value such as a'b
            // stays inside the quoted attribute.
            return "<arguement><value name='" + SecurityElement.Escape(m_strOutputElement) + "' value='" + SecurityElement.Escape(m_val.ToString()) + "'/></arguement>";
        }
            
        public string ToText()
        {
            sb.AppendLine(m_strOutputElement + Indent(4) + m_val.ToString());    
            return sb.ToString();
        }
        
         public static string Indent(int count)
         {
            // Indent(4) returns four spaces, giving lines like "Description    Nightly".
            return "".PadLeft(count);        
         } 
    }
}
