/*
 * Workflow activity that sends a screensaver choice, a wait value, a login-on-resume flag and
 * optional 3D text to a script run. The [RequiredArgument] attribute and CacheMetadata decide what
 * must be filled in. Wait is always required. Text is required only when the Screensaver
 * expression reads "3D Text". Execute clears the run-parameter dictionary, adds every input and
 * Result, and calls ExecuteDebug.
 */
using System;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class SetScreensaverSettings : ScriptActivity
    {
        public SetScreensaverSettings()
        {
            DisplayName = "Set Screensaver Settings";

            // The flag defaults to false, so no login is asked for on resume unless the workflow
            // binds it to true.
            DisplayLoginOnResume = false;
        }

        /// <summary>
        /// The workflow runtime reports a validation error when this argument is not bound, so
        /// Screensaver needs no separate ValidateRequiredString call.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> Screensaver { get; set; }
        public InArgument<double> Wait { get; set; }
        public string Wait_DisplayArg { get; set; }
        public InArgument<object> Wait_Item { get; set; }
        public string Wait_ItemProp { get; set; }
        public InArgument<string> ThreeDText { get; set; }
        public string ThreeDText_DisplayArg { get; set; }
        public InArgument<object> ThreeDText_Item { get; set; }
        public string ThreeDText_ItemProp { get; set; }
        public InArgument<bool> DisplayLoginOnResume { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Wait uses the number check instead of the string check used elsewhere.
            ValidateRequiredNumber(metadata, "Wait", Wait_DisplayArg);
            // The null test guards the call to Expression. The comparison ignores case, so "3d
            // text" and "3D TEXT" both make Text required, while any other expression text leaves
            // it optional.
            if ( Screensaver != null && Screensaver.Expression.ToString().Equals("3D Text", StringComparison.OrdinalIgnoreCase))
            {
                ValidateRequiredString(metadata, "Text", ThreeDText_DisplayArg);
            }
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Emptied before AddLinkedOjbect runs, so this run's dictionary holds only the Wait
            // and ThreeDText entries.
            m_dicRunParameters.Clear();

            // Screensaver is passed as a plain value with no linked item.
            // ThreeDText is sent even when another screensaver is chosen.
            scriptArgs.Add(new ScriptArgument("Screensaver", typeof(string), Screensaver.Get(context), Screensaver.Direction.ToString(), true));
            scriptArgs.Add(new ScriptArgument("Wait", Wait_ItemProp, typeof(string), Wait.Get(context), Wait.Direction.ToString(), true));
            AddLinkedOjbect("Wait", Wait_Item.Get(context));
            // The flag goes through the overload without an item property, and no linked object is
            // registered for it.
            scriptArgs.Add(new ScriptArgument("DisplayLoginOnResume", typeof(bool), DisplayLoginOnResume.Get(context), DisplayLoginOnResume.Direction.ToString(), true));
            scriptArgs.Add(new ScriptArgument("ThreeDText", ThreeDText_ItemProp, typeof(string), ThreeDText.Get(context), ThreeDText.Direction.ToString(), true));
            AddLinkedOjbect("ThreeDText", ThreeDText_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}
