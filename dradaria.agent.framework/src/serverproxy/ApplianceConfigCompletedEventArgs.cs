namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ApplianceConfigCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ApplianceConfigCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public T_Appliance Appliance {
            get {
                this.RaiseExceptionIfNecessary();
                return ((T_Appliance)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public T_ConfigValue[] ConfigValues {
            get {
                this.RaiseExceptionIfNecessary();
                return ((T_ConfigValue[])(this.results[1]));
            }
        }
    }
}
