/*
 * Holds the ConfigItem commands built from a server T_Config array and defines filters that sort
 * approval items by the action in their first value. Each filter matches one action string from
 * Mngr and also requires that Info2 is not Rejected. RebootPostAction variants further require
 * Key2 to parse as true, and the _Key selectors return Key1 for grouping.
 */
using System.Collections.Generic;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public partial class ServerConfigCmd
    {
        #region Members

        private List<ConfigItem> _commandList;
        #endregion

        #region Constructors

        /// <summary>
        /// CommandList stays null with this constructor.
        /// </summary>
        public ServerConfigCmd()
        {

        }

        /// <summary>
        /// After this constructor CommandList is never null; it is empty when the array is null or
        /// empty.
        /// </summary>
        public ServerConfigCmd(T_Config[] configArray)
        {
            _commandList = new List<ConfigItem>();
            if (configArray != null && configArray.Length > 0)
            {
                foreach (var item in configArray)
                {
                    _commandList.Add(new ConfigItem(item));
                }
            }
        }
        #endregion

        #region Properties

        public List<ConfigItem> CommandList
        {
            get { return _commandList; }
            set { _commandList = value; }
        }
        #endregion

        #region Predicates

        #region PatchApproval
        /// <summary>
        /// Every predicate reads Values[0], so an item needs a non-null Values with at least one
        /// entry, or indexing throws. A null Info2 is not equal to Rejected, so it passes.
        /// </summary>
        private static bool Predicate_NotRejectedApprovedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.Install && item.Info2 != Mngr.Rejected;
        }

        /// <summary>
        /// Convert.ToBoolean treats a null Key2 as false, accepts "true" or "false" in any case,
        /// and throws FormatException on other text. Because &amp;&amp; stops early, a false Key2
        /// means Values is never read.
        /// </summary>
        private static bool Predicate_NotRejectedApprovedList_RebootPostAction(ConfigItem item)
        {
            return System.Convert.ToBoolean(item.Key2) && item.Values[0] == Mngr.Install && item.Info2 != Mngr.Rejected;
        }

        private static bool Predicate_NotRejectedDeclinedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.Uninstall && item.Info2 != Mngr.Rejected;
        }

        private static bool Predicate_NotRejectedDeclinedList_RebootPostAction(ConfigItem item)
        {
            return System.Convert.ToBoolean(item.Key2) && item.Values[0] == Mngr.Uninstall && item.Info2 != Mngr.Rejected;
        }

        /// <summary>
        /// Declined feeds the "Disapproved" list, while Uninstall feeds the "Declined" list.
        /// </summary>
        private static bool Predicate_NotRejectedDisapprovedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.Declined && item.Info2 != Mngr.Rejected;
        }

        private static bool Predicate_NotRejectedNotApprovedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.NotApproved && item.Info2 != Mngr.Rejected;
        }

        /// <summary>
        /// Tests exactly what Predicate_NotRejectedApprovedList tests; the hidden variants differ
        /// only in having paired _Key selectors.
        /// </summary>
        private static bool Predicate_NotRejectedAndIsHiddenApprovedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.Install && item.Info2 != Mngr.Rejected;
        }

        /// <summary>
        /// Returns Key1, so keying or grouping by this selector merges items that share a Key1.
        /// </summary>
        private static string Predicate_NotRejectedAndIsHiddenApprovedList_Key(ConfigItem item)
        {
            return item.Key1;
        }

        private static bool Predicate_NotRejectedAndIsHiddenApprovedList_RebootPostAction(ConfigItem item)
        {
            return System.Convert.ToBoolean(item.Key2) && item.Values[0] == Mngr.Install && item.Info2 != Mngr.Rejected;
        }

        private static string Predicate_NotRejectedAndIsHiddenApprovedList_RebootPostAction_Key(ConfigItem item)
        {
            return item.Key1; 
        }

        private static bool Predicate_NotRejectedAndIsHiddenDeclinedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.Uninstall && item.Info2 != Mngr.Rejected;
        }

        private static string Predicate_NotRejectedAndIsHiddenDeclinedList_Key(ConfigItem item)
        {
            return item.Key1;
        }

        /// <summary>
        /// Same test as the non-hidden declined reboot predicate; the paired _Key selector groups
        /// matches by Key1.
        /// </summary>
        private static bool Predicate_NotRejectedAndIsHiddenDeclinedList_RebootPostAction(ConfigItem item)
        {
            return System.Convert.ToBoolean(item.Key2) && item.Values[0] == Mngr.Uninstall && item.Info2 != Mngr.Rejected;
        }

        private static string Predicate_NotRejectedAndIsHiddenDeclinedList_RebootPostAction_Key(ConfigItem item)
        {
            return item.Key1;
        }

        private static bool Predicate_NotRejectedAndIsHiddenDisapprovedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.Declined && item.Info2 != Mngr.Rejected;
        }

        private static string Predicate_NotRejectedAndIsHiddenDisapprovedList_Key(ConfigItem item)
        {
            return item.Key1;
        }

        /// <summary>
        /// Selects items whose action is NotApproved and that are not rejected.
        /// </summary>
        private static bool Predicate_NotRejectedAndIsHiddenNotApprovedList(ConfigItem item)
        {
            return item.Values[0] == Mngr.NotApproved && item.Info2 != Mngr.Rejected;
        }

        private static string Predicate_NotRejectedAndIsHiddenNotApprovedList_Key(ConfigItem item)
        {
            return item.Key1;
        }
        #endregion
        #endregion
    }
}
