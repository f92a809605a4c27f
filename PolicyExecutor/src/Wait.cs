/*
 * Defines a workflow activity that passes a numeric wait time to ExecuteDebug together with the
 * int Result binding. CacheMetadata requires the designer text and also reports an error when that
 * text is present but no WaitTime argument exists.
 */
using System;
using System.Collections.Generic;
using System.Activities;


namespace PolicyExecutor
{
    public sealed class Wait : ScriptActivity
    {
        public InArgument<double> WaitTime { get; set; }
        public string WaitTime_DisplayArg { get; set; }
        public InArgument<object> WaitTime_Item { get; set; }
        public string WaitTime_ItemProp { get; set; }

        public Wait()
        {
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Wait", WaitTime_DisplayArg); //Required Argument

            // Fires when the designer holds text that is not blank yet WaitTime is null, which the
            // error message treats as a non-numeric entry.
            if (this.WaitTime == null && !String.IsNullOrEmpty(this.WaitTime_DisplayArg) && !String.IsNullOrWhiteSpace(this.WaitTime_DisplayArg))
            {
                metadata.AddValidationError(new System.Activities.Validation.ValidationError("Wait: Please enter a numeric value in the 'Wait' field")); 
            }

        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            //Add arguments
            //Require params
          
                ExecuteParams.Add(new ScriptArgument("WaitTime", this.WaitTime_ItemProp, typeof(double), WaitTime.Get(context), this.WaitTime.Direction.ToString(), true));
                // The only activity in this set that guards its _Item property against null; when
                // nothing is bound, it passes null as the linked object.
                base.AddLinkedOjbect("WaitTime", this.WaitTime_Item == null ? null : this.WaitTime_Item.Get(context));
          
            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }
    }
}
