/*
 * Collects a server name, a database name and an UpdateStatistics flag, each with its linked item.
 * It adds the inherited AssemblyName and Result arguments and runs the list through ExecuteDebug.
 * CacheMetadata checks designer text for Server and Database only. UpdateStatistics starts out
 * bound to false by the constructor, and unlike the two names it has no display or item-property
 * string.
 */
using System;
using System.Activities;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;
using PolicyExecutor.ExecutionEngineEnums;


namespace PolicyExecutor
{
    public sealed class DetachDatabase : ScriptActivity
    {
        #region Constructor
        /// <summary>
        /// Public constructor.
        /// </summary>
        public DetachDatabase()
        {
            DisplayName = "Detach Database";
			UpdateStatistics = false; //else ComboBox control for this property throws Null exception 
        }

        #endregion Constructor

        #region Arguments
        public InArgument<String>
         Server
        { get; set; }

        public String Server_DisplayArg
        { get; set; }

        public InArgument<object> Server_Item
        { get; set; }
        public String Server_ItemProp
        { get; set; }
        public InArgument<String>
         Database
        { get; set; }

        public String Database_DisplayArg
        { get; set; }

        public InArgument<object> Database_Item
        { get; set; }
        public String Database_ItemProp
        { get; set; }
        /// <summary>
        /// Bound to a literal false by default in the constructor. Its _Item companion is linked
        /// like the string inputs, but it has no _DisplayArg or _ItemProp.
        /// </summary>
        public InArgument<bool> UpdateStatistics { get; set; }
		public InArgument<object> UpdateStatistics_Item { get; set; }
        #endregion Arguments

        #region CacheMetaData
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
			
            ValidateRequiredString(metadata, "Server", Server_DisplayArg);
			ValidateRequiredString(metadata, "Database", Database_DisplayArg);
        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            psArgs.Add(new ScriptArgument("Server", Server_ItemProp, typeof(String), Server.Get(context), Server.Direction.ToString(), true));
            AddLinkedOjbect("Server", Server_Item.Get(context));
            psArgs.Add(new ScriptArgument("Database", Database_ItemProp, typeof(String), Database.Get(context), Database.Direction.ToString(), true));
            AddLinkedOjbect("Database", Database_Item.Get(context));
            // With no item-property string to give, this uses the shorter overload that takes the
            // value and direction directly.
            psArgs.Add(new ScriptArgument("UpdateStatistics", typeof(String), UpdateStatistics.Get(context), UpdateStatistics.Direction.ToString(), true));
            AddLinkedOjbect("UpdateStatistics", UpdateStatistics_Item.Get(context));
            psArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(psArgs);
        }
        #endregion Execute
    }
}
