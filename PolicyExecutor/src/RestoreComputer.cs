/*
 * Restores the computer to a restore point chosen by a numeric Sequence, a Description, or both.
 * CacheMetadata checks both fields together, and Execute decides from the Sequence designer text
 * whether a Sequence value is sent. The Description argument carries a ResultFormatterString, so
 * its value is shaped through that formatter. Result returns the integer outcome.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class RestoreComputer : ScriptActivity
    {
        public RestoreComputer()
        {
        }
        /// <summary>
        /// Declared as double, but Execute passes it with typeof(int).
        /// </summary>
        public InArgument<double> Sequence { get; set; }
		public string Sequence_DisplayArg{ get; set; }
		public InArgument<object> Sequence_Item { get; set; }
		public string Sequence_ItemProp { get; set; }

		public InArgument<string> Description { get; set; }
		public string Description_DisplayArg{ get; set; }
		public InArgument<object> Description_Item { get; set; }
		public string Description_ItemProp { get; set; }

		protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // A null Sequence with non-blank designer text means the text could not be bound as a
            // number, so a numeric-value error is raised.
            if (Sequence == null)
            {
                if (!(string.IsNullOrEmpty(Sequence_DisplayArg)) && !(string.IsNullOrWhiteSpace(Sequence_DisplayArg)))
                {
                    metadata.AddValidationError(new System.Activities.Validation.ValidationError("Restore Computer: Please enter a numeric value in the 'Sequence' field"));
                }
            }

            // Raises an error only when both designer texts are null or empty. Whitespace such as
            // "  " in Sequence_DisplayArg passes here, and Execute then treats it as blank.
            if (string.IsNullOrEmpty(Sequence_DisplayArg)&&(string.IsNullOrEmpty(Description_DisplayArg)))
            {
                metadata.AddValidationError(new System.Activities.Validation.ValidationError("Restore Computer: You must enter either a 'Sequence' or 'Description'."));
            }  
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // When Sequence text is present, the bound value is read. Otherwise the argument is
            // still added, with a null value, so the script always receives a Sequence entry.
            if (!string.IsNullOrWhiteSpace(Sequence_DisplayArg))
            {
				objArgs.Add(new ScriptArgument("Sequence", Sequence_ItemProp, typeof(int), Sequence.Get(context), Sequence.Direction.ToString(), true));
				this.AddLinkedOjbect("Sequence", Sequence_Item.Get(context));
			}
            else
            {
				objArgs.Add(new ScriptArgument("Sequence", Sequence_ItemProp, typeof(int), null, Sequence.Direction.ToString(), true));
				this.AddLinkedOjbect("Sequence", Sequence_Item.Get(context));
			}
			// The formatter is named "Description", so its output element uses the same name as
			// the argument.
			objArgs.Add(new ScriptArgument("Description", Description_ItemProp, typeof(string), Description.Get(context), Description.Direction.ToString(), true, new ResultFormatterString("Description")));
			this.AddLinkedOjbect("Description", Description_Item.Get(context));
			objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            this.ExecuteDebug(objArgs);
        }
    }
}
