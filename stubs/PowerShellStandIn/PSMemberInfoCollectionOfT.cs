// Stand-in for Windows PowerShell (System.Management.Automation.PSMemberInfoCollection<T>): the
// members of a PSObject, found by name without regard to case.
using System.Collections;
using System.Collections.Generic;

namespace System.Management.Automation
{
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> members = new List<T>();

        internal PSMemberInfoCollection()
        {
        }

        /// <summary>
        /// The member of that name, or null.
        /// </summary>
        public T this[string name]
        {
            get
            {
                foreach (T member in members)
                {
                    if (string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return member;
                    }
                }
                return null;
            }
        }

        internal void Add(T member)
        {
            members.RemoveAll(existing => string.Equals(existing.Name, member.Name, StringComparison.OrdinalIgnoreCase));
            members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
