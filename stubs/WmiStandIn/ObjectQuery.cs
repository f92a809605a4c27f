// Stand-in for WMI (System.Management.ObjectQuery): the text of a WQL query.
namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }

        public override string ToString()
        {
            return QueryString;
        }
    }
}
