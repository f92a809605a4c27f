/*
 * Workflow activity that passes one file name to the inherited ExecuteDebug call and exposes two
 * outputs, Hash and Result, bound through the activity context. CacheMetadata requires the file
 * name's display text. Execute adds FileName, then Hash, then Result.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class CalculateFileSHA512 : ScriptActivity
    {
        public InArgument<string> FileName { get; set; }
        public string FileName_DisplayArg { get; set; }
        public InArgument<object> FileName_Item { get; set; }
        public string FileName_ItemProp { get; set; }

        public OutArgument<string> Hash { get; set; }

        public CalculateFileSHA512()
        {
            DisplayName = "Calculate File SHA512";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The label here is "File Name" with a space, while the argument added in Execute is
            // named "FileName".
            this.ValidateRequiredString(metadata, "File Name", this.FileName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("FileName", this.FileName_ItemProp, typeof(string), this.FileName.Get(context), this.FileName.Direction.ToString(), true));
            AddLinkedOjbect("FileName", this.FileName_Item.Get(context));
            // Outputs pass the context and the OutArgument itself rather than a value read from
            // the context.
            iaa.Add(new ScriptArgument("Hash", typeof(string), context, this.Hash));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));


            this.ExecuteDebug(iaa);
        }
    }
}
