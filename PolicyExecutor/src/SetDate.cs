/*
 * Sends NewDate, typed as long, and its linked item into a script run with the inherited int
 * Result, then calls ExecuteDebug. ConvertDateCulture is a separate public helper that reformats a
 * DateTime through the en-US culture.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Globalization;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class SetDate : ScriptActivity
    {
        #region Constructor

        public SetDate()
        {
            DisplayName = "Set Date";
        }

        #endregion Constructor

        #region Arguments

        public InArgument<long> NewDate { get; set; }
        public string NewDate_DisplayArg { get; set; }
        public InArgument<object> NewDate_Item { get; set; }
        public string NewDate_ItemProp { get; set; }
        public InArgument<DateTime> FakeDate { get; set; }
        public string FakeDate_DisplayArg { get; set; }
        public InArgument<object> FakeDate_Item { get; set; }
        public string FakeDate_ItemProp { get; set; }
        #endregion Arguments

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            psArgs.Add(new ScriptArgument("NewDate", NewDate_ItemProp, typeof(long), NewDate.Get(context), NewDate.Direction.ToString(), true));
            AddLinkedOjbect("NewDate", NewDate_Item.Get(context));
            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(psArgs);

        }
        /// <summary>
        /// Formats the date with the en-US short date pattern, parses it back with en-US, and
        /// returns ToLongDateString, which uses the current thread culture. The short pattern drops
        /// the time, so an input at 3:45 PM becomes midnight of the same day before the final
        /// formatting. The result is a string returned as object.
        /// </summary>
        public object ConvertDateCulture(DateTime oDate)
        {
            string strDate = oDate.ToString(CultureInfo.CreateSpecificCulture("en-US").DateTimeFormat.ShortDatePattern);
            DateTime newDateTime = DateTime.Parse(strDate, 
                CultureInfo.CreateSpecificCulture("en-US"));
            return newDateTime.ToLongDateString();
        }
        #endregion Execute
    }
}
