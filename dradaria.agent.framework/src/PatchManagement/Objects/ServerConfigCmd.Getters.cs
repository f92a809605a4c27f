/*
 * Answers questions about the approvals held in _commandList. Approvals flattens the nested
 * entries of every command lazily, so each call sees the current list. Select returns the
 * deduplicated keys of the entries that match a predicate, and Count returns the number of
 * matching entries. The Get lists and the Get...Count methods use different predicate fields, so a
 * count need not equal the length of the list of the same kind.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public partial class ServerConfigCmd
    {
        #region Getters

        /// <summary>
        /// The approvals are the nested entries of each command; their Key1 is the patch GUID.
        /// </summary>
        public List<string> GetInstall()
        {
            return Select(Predicate_NotRejectedAndIsHiddenApprovedList, Predicate_NotRejectedAndIsHiddenApprovedList_Key);
        }

        public List<string> GetInstallImmediate()
        {
            return Select(Predicate_NotRejectedAndIsHiddenApprovedList_RebootPostAction, Predicate_NotRejectedAndIsHiddenApprovedList_RebootPostAction_Key);
        }

        public List<string> GetUninstall()
        {
            return Select(Predicate_NotRejectedAndIsHiddenDeclinedList, Predicate_NotRejectedAndIsHiddenDeclinedList_Key);
        }

        public List<string> GetUninstallImmediate()
        {
            return Select(Predicate_NotRejectedAndIsHiddenDeclinedList_RebootPostAction, Predicate_NotRejectedAndIsHiddenDeclinedList_RebootPostAction_Key);
        }

        public List<string> GetDeclined()
        {
            return Select(Predicate_NotRejectedAndIsHiddenDisapprovedList, Predicate_NotRejectedAndIsHiddenDisapprovedList_Key);
        }

        public List<string> GetNotApproved()
        {
            return Select(Predicate_NotRejectedAndIsHiddenNotApprovedList, Predicate_NotRejectedAndIsHiddenNotApprovedList_Key);
        }

        /// <summary>
        /// Counts use their own predicates and count every matching entry, so a GUID that appears
        /// twice is counted twice, unlike in the Get lists.
        /// </summary>
        public int GetInstallCount()
        {
            return Count(Predicate_NotRejectedApprovedList);
        }

        public int GetInstallImmediateCount()
        {
            return Count(Predicate_NotRejectedApprovedList_RebootPostAction);
        }

        public int GetUninstallCount()
        {
            return Count(Predicate_NotRejectedDeclinedList);
        }

        public int GetUninstallImmediateCount()
        {
            return Count(Predicate_NotRejectedDeclinedList_RebootPostAction);
        }

        public int GetDeclineCount()
        {
            return Count(Predicate_NotRejectedDisapprovedList);
        }

        public int GetNotApprovedCount()
        {
            return Count(Predicate_NotRejectedNotApprovedList);
        }
        #endregion

        #region Private

        /// <summary>
        /// Every nested entry of every command, in the order received.
        /// </summary>
        private IEnumerable<ConfigItem> Approvals()
        {
            // A command list that was never set yields no entries instead of throwing.
            if (_commandList == null)
            {
                yield break;
            }

            foreach (ConfigItem command in _commandList)
            {
                // A command without nested entries adds nothing.
                if (command.ComplexValues == null)
                {
                    continue;
                }

                foreach (ConfigItem item in command.ComplexValues)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// The keys of the matching entries, each GUID once, in the order first seen.
        /// </summary>
        private List<string> Select(Predicate<ConfigItem> predicate, Func<ConfigItem, string> key)
        {
            var result = new List<string>();
            foreach (ConfigItem item in Approvals())
            {
                // key is called once for the check and again for the add. Matching keys A, B, A
                // give the result [A, B], in first-seen order.
                if (predicate(item) && !result.Contains(key(item)))
                {
                    result.Add(key(item));
                }
            }
            return result;
        }

        private int Count(Predicate<ConfigItem> predicate)
        {
            int count = 0;
            foreach (ConfigItem item in Approvals())
            {
                if (predicate(item))
                {
                    count++;
                }
            }
            return count;
        }
        #endregion
    }
}
