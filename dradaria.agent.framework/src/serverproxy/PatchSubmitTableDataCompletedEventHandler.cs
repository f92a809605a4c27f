namespace dradaria.agent.framework.serverproxy {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    public delegate void PatchSubmitTableDataCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
}
