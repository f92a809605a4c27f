/*
 * Defines a workflow activity that forwards one required power plan string, plus the int Result
 * binding, to ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Security.Principal;

namespace PolicyExecutor
{
    public sealed class SetPowerPlan : ScriptActivity
    {
        public SetPowerPlan()
        {
            this.DisplayName = "Set Power plan";
        }
        /// <summary>
        /// Made required through the attribute rather than ValidateRequiredString. As a result it
        /// has no _DisplayArg, _Item or _ItemProp companions and no linked object in Execute.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> Powerplan { get; set; }


        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Adds no checks of its own.
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("Powerplan", typeof(string), Powerplan.Get(context), this.Powerplan.Direction.ToString(), true));

            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }

    }
}
