// Stand-in for Windows PowerShell (System.Management.Automation.Runspaces.PipelineReader<T>): reads
// what a pipeline wrote to one of its streams.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class PipelineReader<T>
    {
        private readonly Queue<T> items;

        internal PipelineReader(IEnumerable<T> items)
        {
            this.items = new Queue<T>(items);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public Collection<T> ReadToEnd()
        {
            Collection<T> all = new Collection<T>();
            while (items.Count > 0)
            {
                all.Add(items.Dequeue());
            }
            return all;
        }
    }
}
