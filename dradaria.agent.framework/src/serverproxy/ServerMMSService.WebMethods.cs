/*
 * Client-side SOAP RPC calls to the management server, each of which packs its arguments into an
 * object array in declared order and hands it to the protocol's Invoke under the operation name.
 * Invoke sends the request and returns an object array holding the return value first, then each
 * out or ref value in the order the signature lists them; the methods unpack that array by
 * position and cast each slot. Most calls take a SessionID, which comes from SessionHello, so a
 * session must exist before the rest can be used. A few operations also have event-based async
 * forms: an XxxAsync call starts the request, and the matching private OnXxxOperationCompleted
 * turns the protocol's completion data into an XxxCompleted event.
 */
namespace dradaria.agent.framework.serverproxy {
    
    public partial class ServerMMSService {
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceConfig", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void ApplianceConfig(int SessionID, out T_Appliance appliance, out T_ConfigValue[] configValues) {
            // Invoke blocks until the response arrives. A SOAP fault or transport failure comes
            // back as an exception instead of a results array, so neither out parameter is
            // assigned on that path.
            object[] results = this.Invoke("ApplianceConfig", new object[] {
                        SessionID});
            // ApplianceConfig has no return value, so both outs come from the front of the array:
            // slot 0 is the appliance and slot 1 is the config values. If the slots are swapped,
            // the casts throw InvalidCastException.
            appliance = ((T_Appliance)(results[0]));
            configValues = ((T_ConfigValue[])(results[1]));
        }
        
        /// <remarks/>
        public void ApplianceConfigAsync(int SessionID) {
            // Forwards with a null userState. A null userState identifies no particular call, so
            // such a call cannot be singled out later by CancelAsync(userState).
            this.ApplianceConfigAsync(SessionID, null);
        }
        
        /// <remarks/>
        public void ApplianceConfigAsync(int SessionID, object userState) {
            // The completion callback is built on the first async call and then kept in the field,
            // so every ApplianceConfigAsync call shares one delegate. Per-call context travels
            // only in userState.
            if ((this.ApplianceConfigOperationCompleted == null)) {
                this.ApplianceConfigOperationCompleted = new System.Threading.SendOrPostCallback(this.OnApplianceConfigOperationCompleted);
            }
            // InvokeAsync returns at once. When the request finishes, successfully, with an error
            // or cancelled, the protocol passes an InvokeCompletedEventArgs to the stored
            // callback, posted through the synchronization context captured when the call started.
            this.InvokeAsync("ApplianceConfig", new object[] {
                        SessionID}, this.ApplianceConfigOperationCompleted, userState);
        }
        
        /// <summary>
        /// Runs as the SendOrPostCallback for every ApplianceConfig async call. Its argument is
        /// always the InvokeCompletedEventArgs that InvokeAsync produced for that call.
        /// </summary>
        private void OnApplianceConfigOperationCompleted(object arg) {
            // With no subscriber, the completion is dropped. An error from the call is then never
            // observed, because only the event carries it.
            if ((this.ApplianceConfigCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Results, Error, Cancelled and UserState are passed on unchanged. The typed args
                // read results[0] and results[1] only when a property is accessed, after
                // re-throwing Error, so a failed call does not cast a missing array here.
                this.ApplianceConfigCompleted(this, new ApplianceConfigCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceGetConfig", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("ApplianceGetConfigReturn")]
        public T_Config[] ApplianceGetConfig(int SessionID, string[] configTypes, T_Config[] inputParameters) {
            // The three arguments are sent in signature order: session, the list of config types
            // requested, and the input parameters.
            object[] results = this.Invoke("ApplianceGetConfig", new object[] {
                        SessionID, configTypes, inputParameters});
            // There are no out parameters, so the array holds only the returned T_Config array at
            // slot 0.
            return ((T_Config[])(results[0]));
        }
        
        /// <remarks/>
        public void ApplianceGetConfigAsync(int SessionID, string[] configTypes, T_Config[] inputParameters) {
            // Same forwarding as the other async overloads: the userState is null, so this call
            // cannot be cancelled by state.
            this.ApplianceGetConfigAsync(SessionID, configTypes, inputParameters, null);
        }
        
        /// <remarks/>
        public void ApplianceGetConfigAsync(int SessionID, string[] configTypes, T_Config[] inputParameters, object userState) {
            // This has its own lazily created callback field, separate from the other operations,
            // so completions for different operations never reach the wrong handler.
            if ((this.ApplianceGetConfigOperationCompleted == null)) {
                this.ApplianceGetConfigOperationCompleted = new System.Threading.SendOrPostCallback(this.OnApplianceGetConfigOperationCompleted);
            }
            // The argument array must match the synchronous form's order. Invoke and InvokeAsync
            // both serialise by position against the method's declared parameters.
            this.InvokeAsync("ApplianceGetConfig", new object[] {
                        SessionID, configTypes, inputParameters}, this.ApplianceGetConfigOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for ApplianceGetConfig async calls. It raises
        /// ApplianceGetConfigCompleted only when someone has subscribed.
        /// </summary>
        private void OnApplianceGetConfigOperationCompleted(object arg) {
            if ((this.ApplianceGetConfigCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // The args' Result property casts results[0] to T_Config[] on first read, and
                // throws the stored error instead if the call failed.
                this.ApplianceGetConfigCompleted(this, new ApplianceGetConfigCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceLogSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void ApplianceLogSubmit(int SessionID, string logType, byte[] contents, out string serverMessage) {
            // The byte array contents is sent as-is along with the log type string. Only the
            // server's message comes back.
            object[] results = this.Invoke("ApplianceLogSubmit", new object[] {
                        SessionID, logType, contents});
            // The void return leaves the lone out value, serverMessage, at slot 0.
            serverMessage = ((string)(results[0]));
        }
        
        /// <remarks/>
        public void ApplianceLogSubmitAsync(int SessionID, string logType, byte[] contents) {
            // Starts the log upload without a user state. The upload outcome is seen only through
            // ApplianceLogSubmitCompleted.
            this.ApplianceLogSubmitAsync(SessionID, logType, contents, null);
        }
        
        /// <remarks/>
        public void ApplianceLogSubmitAsync(int SessionID, string logType, byte[] contents, object userState) {
            // This creates the callback once per instance. Later async log submissions reuse it.
            if ((this.ApplianceLogSubmitOperationCompleted == null)) {
                this.ApplianceLogSubmitOperationCompleted = new System.Threading.SendOrPostCallback(this.OnApplianceLogSubmitOperationCompleted);
            }
            // The byte array passed here is the one serialised when the request is sent. Changing
            // it before completion can affect what is uploaded, because the array itself is handed
            // over, not a copy made in this method.
            this.InvokeAsync("ApplianceLogSubmit", new object[] {
                        SessionID, logType, contents}, this.ApplianceLogSubmitOperationCompleted, userState);
        }
        
        /// <summary>
        /// Wraps the completion for ApplianceLogSubmit into its typed event args.
        /// </summary>
        private void OnApplianceLogSubmitOperationCompleted(object arg) {
            if ((this.ApplianceLogSubmitCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // ServerMessage on the args reads results[0] as a string. It re-throws the call's
                // error first when there was one.
                this.ApplianceLogSubmitCompleted(this, new ApplianceLogSubmitCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceRegistration", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("ApplianceRegistrationReturn")]
        public int ApplianceRegistration(T_ApplianceRegistration registration, string timeZone, out string message) {
            // Registration takes no SessionID, so it can run before any session exists.
            object[] results = this.Invoke("ApplianceRegistration", new object[] {
                        registration, timeZone});
            // The return value is in slot 0 and the out message in slot 1. For a response array
            // {5, "text"}, the method returns 5 and sets message to "text".
            message = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void ApplianceRegistrationAsync(T_ApplianceRegistration registration, string timeZone) {
            // Async registration forwarded with a null userState.
            this.ApplianceRegistrationAsync(registration, timeZone, null);
        }
        
        /// <remarks/>
        public void ApplianceRegistrationAsync(T_ApplianceRegistration registration, string timeZone, object userState) {
            // The callback is built once and reused by later async registrations.
            if ((this.ApplianceRegistrationOperationCompleted == null)) {
                this.ApplianceRegistrationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnApplianceRegistrationOperationCompleted);
            }
            // The same two arguments as the synchronous call, in the same order.
            this.InvokeAsync("ApplianceRegistration", new object[] {
                        registration, timeZone}, this.ApplianceRegistrationOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for async registration.
        /// </summary>
        private void OnApplianceRegistrationOperationCompleted(object arg) {
            if ((this.ApplianceRegistrationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // The typed args expose Result from slot 0 and Message from slot 1, matching the
                // synchronous unpacking order.
                this.ApplianceRegistrationCompleted(this, new ApplianceRegistrationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("AppliancePing", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void AppliancePing(int ApplianceID) {
            // Ping takes only the ApplianceID, with no session. The call succeeds if Invoke
            // returns, and fails by exception; no value is read from the response.
            object[] results = this.Invoke("AppliancePing", new object[] {
                        ApplianceID});
        }
        
        /// <remarks/>
        public void AppliancePingAsync(int ApplianceID) {
            // Async ping, forwarded without user state.
            this.AppliancePingAsync(ApplianceID, null);
        }
        
        /// <remarks/>
        public void AppliancePingAsync(int ApplianceID, object userState) {
            // This builds the ping completion callback once.
            if ((this.AppliancePingOperationCompleted == null)) {
                this.AppliancePingOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAppliancePingOperationCompleted);
            }
            // Only ApplianceID is sent, matching the synchronous form.
            this.InvokeAsync("AppliancePing", new object[] {
                        ApplianceID}, this.AppliancePingOperationCompleted, userState);
        }
        
        /// <summary>
        /// Ping has no results to expose, so the completion is reported through the plain
        /// AsyncCompletedEventArgs.
        /// </summary>
        private void OnAppliancePingOperationCompleted(object arg) {
            if ((this.AppliancePingCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Results are not passed on. Subscribers can inspect only Error, Cancelled and
                // UserState.
                this.AppliancePingCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceUpgradeStatusSend", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void ApplianceUpgradeStatusSend(int SessionID, T_UpgradeStatusInfo upgradeStatusInfo) {
            // The status object is sent with the session. Nothing is read back, so a non-throwing
            // Invoke means the server accepted the request.
            object[] results = this.Invoke("ApplianceUpgradeStatusSend", new object[] {
                        SessionID, upgradeStatusInfo});
        }
        
        /// <remarks/>
        public void ApplianceUpgradeStatusSendAsync(int SessionID, T_UpgradeStatusInfo upgradeStatusInfo) {
            // Async upgrade status send, with a null userState.
            this.ApplianceUpgradeStatusSendAsync(SessionID, upgradeStatusInfo, null);
        }
        
        /// <remarks/>
        public void ApplianceUpgradeStatusSendAsync(int SessionID, T_UpgradeStatusInfo upgradeStatusInfo, object userState) {
            // This builds the completion callback for upgrade status sends on first use.
            if ((this.ApplianceUpgradeStatusSendOperationCompleted == null)) {
                this.ApplianceUpgradeStatusSendOperationCompleted = new System.Threading.SendOrPostCallback(this.OnApplianceUpgradeStatusSendOperationCompleted);
            }
            // Session first, then the status info, as in the synchronous call.
            this.InvokeAsync("ApplianceUpgradeStatusSend", new object[] {
                        SessionID, upgradeStatusInfo}, this.ApplianceUpgradeStatusSendOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for async upgrade status sends.
        /// </summary>
        private void OnApplianceUpgradeStatusSendOperationCompleted(object arg) {
            if ((this.ApplianceUpgradeStatusSendCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // As with ping, there are no results, so only the error and cancellation state
                // reach subscribers.
                this.ApplianceUpgradeStatusSendCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("AssetDiscoJobCount", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("AssetDiscoJobCountReturn")]
        public int AssetDiscoJobCount(int SessionID, int ApplianceID, bool changedOnly) {
            // The changedOnly flag is passed through to the server unchanged. This method applies
            // no filtering itself.
            object[] results = this.Invoke("AssetDiscoJobCount", new object[] {
                        SessionID, ApplianceID, changedOnly});
            // The count is unboxed from slot 0. A null or non-int slot throws on the cast instead
            // of yielding a default.
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public void AssetDiscoJobCountAsync(int SessionID, int ApplianceID, bool changedOnly) {
            // Async job count with a null userState.
            this.AssetDiscoJobCountAsync(SessionID, ApplianceID, changedOnly, null);
        }
        
        /// <remarks/>
        public void AssetDiscoJobCountAsync(int SessionID, int ApplianceID, bool changedOnly, object userState) {
            // This builds the job count completion callback once and reuses it.
            if ((this.AssetDiscoJobCountOperationCompleted == null)) {
                this.AssetDiscoJobCountOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAssetDiscoJobCountOperationCompleted);
            }
            // The argument order is session, appliance, then changedOnly.
            this.InvokeAsync("AssetDiscoJobCount", new object[] {
                        SessionID, ApplianceID, changedOnly}, this.AssetDiscoJobCountOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for async asset job counts.
        /// </summary>
        private void OnAssetDiscoJobCountOperationCompleted(object arg) {
            if ((this.AssetDiscoJobCountCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // The typed args' Result unboxes results[0] as int on access, after surfacing any
                // stored error.
                this.AssetDiscoJobCountCompleted(this, new AssetDiscoJobCountCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("PatchSubmitTableData", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void PatchSubmitTableData(int SessionID, string tableName, T_KeyValuePair[][] rows) {
            // The jagged rows array is sent as one argument, each inner array being one row of
            // key/value pairs. Nothing is returned.
            object[] results = this.Invoke("PatchSubmitTableData", new object[] {
                        SessionID, tableName, rows});
        }
        
        /// <remarks/>
        public void PatchSubmitTableDataAsync(int SessionID, string tableName, T_KeyValuePair[][] rows) {
            // Async table data submit, forwarded without user state.
            this.PatchSubmitTableDataAsync(SessionID, tableName, rows, null);
        }
        
        /// <remarks/>
        public void PatchSubmitTableDataAsync(int SessionID, string tableName, T_KeyValuePair[][] rows, object userState) {
            // This builds the table submit completion callback on first use.
            if ((this.PatchSubmitTableDataOperationCompleted == null)) {
                this.PatchSubmitTableDataOperationCompleted = new System.Threading.SendOrPostCallback(this.OnPatchSubmitTableDataOperationCompleted);
            }
            // The same three arguments in the same order as the synchronous submit.
            this.InvokeAsync("PatchSubmitTableData", new object[] {
                        SessionID, tableName, rows}, this.PatchSubmitTableDataOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for async table data submits.
        /// </summary>
        private void OnPatchSubmitTableDataOperationCompleted(object arg) {
            if ((this.PatchSubmitTableDataCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Only the completion status is forwarded, because the operation returns nothing.
                this.PatchSubmitTableDataCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("SystemIsConfigRequired", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void SystemIsConfigRequired(int SessionID, out bool appliance, out bool scanmodule, out bool scantask, out bool reload, out bool job, out bool actionmodule, out bool actiontask, out bool discoverymodule, out bool discoveryjob, out bool remoteexecutiontask) {
            // One request returns all the flags at once, so a caller learns every config area
            // needing a refresh from a single call.
            object[] results = this.Invoke("SystemIsConfigRequired", new object[] {
                        SessionID});
            // The ten flags are read from slots 0 to 9 in exactly the order the out parameters are
            // declared. All are bool, so a misordered index would still cast without error but
            // would report the wrong area.
            appliance = ((bool)(results[0]));
            scanmodule = ((bool)(results[1]));
            scantask = ((bool)(results[2]));
            reload = ((bool)(results[3]));
            job = ((bool)(results[4]));
            actionmodule = ((bool)(results[5]));
            actiontask = ((bool)(results[6]));
            discoverymodule = ((bool)(results[7]));
            discoveryjob = ((bool)(results[8]));
            remoteexecutiontask = ((bool)(results[9]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("TaskCount", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void TaskCount(int SessionID, bool changedOnly, out int totalCount) {
            // The session and the changedOnly flag are the only inputs. The total comes back
            // through an out parameter, not the return value.
            object[] results = this.Invoke("TaskCount", new object[] {
                        SessionID, changedOnly});
            // There is no return value, so totalCount sits at slot 0.
            totalCount = ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("TaskListWithThreshold", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void TaskListWithThreshold(int SessionID, int start, int count, bool changedOnly, out int copied, out T_TaskConfig2[] tasks) {
            // start and count are sent unchanged, so any paging loop over tasks is driven entirely
            // by the caller.
            object[] results = this.Invoke("TaskListWithThreshold", new object[] {
                        SessionID, start, count, changedOnly});
            // Both results are outs in declared order: copied at slot 0, then the task array at
            // slot 1.
            copied = ((int)(results[0]));
            tasks = ((T_TaskConfig2[])(results[1]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("DiscoveryJobCount", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("DiscoveryJobCountReturn")]
        public int DiscoveryJobCount(int SessionID, bool changedOnly) {
            // This returns the server's job count directly, taken from slot 0.
            object[] results = this.Invoke("DiscoveryJobCount", new object[] {
                        SessionID, changedOnly});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("DiscoveryJobList", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void DiscoveryJobList(int SessionID, int start, int count, out T_DiscoveryJobConfig[] jobs, out int copied) {
            // Paging arguments are passed through unchanged. There is no changedOnly flag, unlike
            // the task listing.
            object[] results = this.Invoke("DiscoveryJobList", new object[] {
                        SessionID, start, count});
            // The jobs array is declared first here, so it is slot 0 and copied is slot 1. This is
            // the reverse of TaskListWithThreshold.
            jobs = ((T_DiscoveryJobConfig[])(results[0]));
            copied = ((int)(results[1]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("AssetDiscoJobListNew", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("AssetDiscoJobListNewReturn")]
        public T_MMS_AssetJobTask[] AssetDiscoJobListNew(int SessionID, int ApplianceID, bool changedOnly, int start, int count, out int copied) {
            // The argument order puts changedOnly before start and count, differing from the other
            // list calls, so arguments must not be reordered to match them.
            object[] results = this.Invoke("AssetDiscoJobListNew", new object[] {
                        SessionID, ApplianceID, changedOnly, start, count});
            // The returned array is slot 0, so the out value copied is slot 1.
            copied = ((int)(results[1]));
            return ((T_MMS_AssetJobTask[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("DiscoveryJobSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void DiscoveryJobSubmit(int SessionID, bool jobCompleted, T_Data[] data, out string serverMessage, out int[] acceptedIDs, out int[] malformedIDs) {
            // jobCompleted is sent alongside the data, so a final partial batch and the end-of-job
            // signal travel in one request.
            object[] results = this.Invoke("DiscoveryJobSubmit", new object[] {
                        SessionID, jobCompleted, data});
            // The three outs are read in declared order: message, accepted ids, malformed ids.
            serverMessage = ((string)(results[0]));
            acceptedIDs = ((int[])(results[1]));
            malformedIDs = ((int[])(results[2]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("InterfaceJobCount", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("InterfaceJobCountReturn")]
        public int InterfaceJobCount(int SessionID) {
            // This counts interface jobs for the session. It takes no changedOnly or appliance
            // argument.
            object[] results = this.Invoke("InterfaceJobCount", new object[] {
                        SessionID});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("InterfaceJobList", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("InterfaceJobListReturn")]
        public T_InterfaceJob[] InterfaceJobList(int SessionID, int start, int count, out int copied) {
            // This pages interface jobs by start and count as given.
            object[] results = this.Invoke("InterfaceJobList", new object[] {
                        SessionID, start, count});
            // The array is the return value at slot 0, and copied is the out at slot 1.
            copied = ((int)(results[1]));
            return ((T_InterfaceJob[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("TaskSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void TaskSubmit(int SessionID, T_Data[] data, out string serverMessage, out int[] invalidTaskIDs, out int[] malformedTaskIDs) {
            // This overload submits T_Data items under the TaskSubmit operation.
            object[] results = this.Invoke("TaskSubmit", new object[] {
                        SessionID, data});
            // The message is at slot 0, then invalid ids, then malformed ids, following the out
            // parameter order.
            serverMessage = ((string)(results[0]));
            invalidTaskIDs = ((int[])(results[1]));
            malformedTaskIDs = ((int[])(results[2]));
        }
        
        /// <remarks/>
        [System.Web.Services.WebMethodAttribute(MessageName="TaskSubmit1")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("TaskSubmit1", RequestElementName="TaskSubmit1", RequestNamespace="http://www.vendor.example/mickey", ResponseElementName="TaskSubmit1Response", ResponseNamespace="http://www.vendor.example/mickey")]
        public void TaskSubmit(int SessionID, T_DataWithState[] data, out string serverMessage, out int[] invalidTaskIDs, out int[] malformedTaskIDs) {
            // This second TaskSubmit overload is distinguished on the wire by the message name
            // TaskSubmit1. Invoke looks up the method by that name, so passing "TaskSubmit" here
            // would use the other overload's parameter types and fail to serialise
            // T_DataWithState.
            object[] results = this.Invoke("TaskSubmit1", new object[] {
                        SessionID, data});
            // Unpacking matches the first overload: the message, then invalid ids, then malformed
            // ids.
            serverMessage = ((string)(results[0]));
            invalidTaskIDs = ((int[])(results[1]));
            malformedTaskIDs = ((int[])(results[2]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("AssetDiscoJobSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("AssetDiscoJobSubmitReturn")]
        public bool AssetDiscoJobSubmit(int SessionID, int jobID, bool jobCompleted, string errorMessage, T_AssetData[] assets, out T_AssetResendList[] resendList) {
            // The error message string is sent together with the assets and completion flag in one
            // request.
            object[] results = this.Invoke("AssetDiscoJobSubmit", new object[] {
                        SessionID, jobID, jobCompleted, errorMessage, assets});
            // The bool return is at slot 0 and the resend list out at slot 1.
            resendList = ((T_AssetResendList[])(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("InterfaceJobSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("InterfaceJobSubmitReturn")]
        public int[] InterfaceJobSubmit(int SessionID, bool jobCompleted, T_InterfaceData[] interfaceData, out int[] malformedIDs, out string serverMessage) {
            // Interface results are submitted with a completion flag.
            object[] results = this.Invoke("InterfaceJobSubmit", new object[] {
                        SessionID, jobCompleted, interfaceData});
            // The accepted ids come as the return value at slot 0. The outs follow in declared
            // order: malformed ids at slot 1, message at slot 2.
            malformedIDs = ((int[])(results[1]));
            serverMessage = ((string)(results[2]));
            return ((int[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("RemoteExecutionTaskSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("RemoteExecutionTaskSubmitReturn")]
        public string RemoteExecutionTaskSubmit(int SessionID, T_RemoteExecutionTaskResult[] taskResults, out int[] invalidTaskIDs, out int[] malformedTaskIDs) {
            // Remote execution results are sent as one array per request.
            object[] results = this.Invoke("RemoteExecutionTaskSubmit", new object[] {
                        SessionID, taskResults});
            // The string return takes slot 0, so the two id arrays are slots 1 and 2.
            invalidTaskIDs = ((int[])(results[1]));
            malformedTaskIDs = ((int[])(results[2]));
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("RemediationActionList", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("RemediationActionListReturn")]
        public T_Action[] RemediationActionList(int SessionID, int maxCount, out int totalCount) {
            // maxCount is sent as given. The array returned and totalCount are separate values
            // from the response.
            object[] results = this.Invoke("RemediationActionList", new object[] {
                        SessionID, maxCount});
            // totalCount is the out at slot 1, behind the returned action array.
            totalCount = ((int)(results[1]));
            return ((T_Action[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("RemediationActionReport", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("RemediationActionReportReturn")]
        public string RemediationActionReport(int SessionID, T_ActionReport[] reports) {
            // This sends action reports and returns the server's string reply from slot 0.
            object[] results = this.Invoke("RemediationActionReport", new object[] {
                        SessionID, reports});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("RemoteExecutionTaskCount", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("RemoteExecutionTaskCountReturn")]
        public int RemoteExecutionTaskCount(int SessionID, bool isStartup) {
            // isStartup is forwarded unchanged. Any difference it makes is decided by the server.
            object[] results = this.Invoke("RemoteExecutionTaskCount", new object[] {
                        SessionID, isStartup});
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("RemoteExecutionTaskList", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("RemoteExecutionTaskListReturn")]
        public T_RemoteExecutionTask[] RemoteExecutionTaskList(int SessionID, int start, int count, bool isStartup, out int copied) {
            // This pages remote execution tasks with start, count and the isStartup flag, in that
            // order.
            object[] results = this.Invoke("RemoteExecutionTaskList", new object[] {
                        SessionID, start, count, isStartup});
            // The returned task array is slot 0 and copied is slot 1.
            copied = ((int)(results[1]));
            return ((T_RemoteExecutionTask[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ManagementTaskList", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("ManagementTaskListReturn")]
        public T_ManagementTask[] ManagementTaskList(int SessionID, bool isStartup) {
            // This is not paged. The whole list comes back in one response array at slot 0.
            object[] results = this.Invoke("ManagementTaskList", new object[] {
                        SessionID, isStartup});
            return ((T_ManagementTask[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceCheckConfig2", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("ApplianceCheckConfig2Return")]
        public T_CheckConfig[] ApplianceCheckConfig2(int SessionID) {
            // This takes only the session and returns the check list from slot 0.
            object[] results = this.Invoke("ApplianceCheckConfig2", new object[] {
                        SessionID});
            return ((T_CheckConfig[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ComponentStatusUpdate", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("ComponentStatusUpdateReturn")]
        public string ComponentStatusUpdate(int SessionID, int ApplianceID, T_Config[] configUpdate) {
            // This sends config updates for one appliance and returns the server's string reply.
            object[] results = this.Invoke("ComponentStatusUpdate", new object[] {
                        SessionID, ApplianceID, configUpdate});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ModuleListAll", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void ModuleListAll(int SessionID, out T_MMS_Module[] modules) {
            // The module array is delivered through the out parameter, so it is slot 0.
            object[] results = this.Invoke("ModuleListAll", new object[] {
                        SessionID});
            modules = ((T_MMS_Module[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("SessionHello", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void SessionHello(string version, string applianceVersion, int agentOSID, string agentOS, int ApplianceID, string timeZone, out int SessionID) {
            // SessionHello does not take a SessionID. It is the call that yields the id every
            // session-scoped call here expects.
            object[] results = this.Invoke("SessionHello", new object[] {
                        version, applianceVersion, agentOSID, agentOS, ApplianceID, timeZone});
            // The new session id is the only result, read from slot 0.
            SessionID = ((int)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("SessionQuit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void SessionQuit(int SessionID, bool quitAll, out string message) {
            // quitAll is passed through as given. The server's reply message is read from slot 0.
            object[] results = this.Invoke("SessionQuit", new object[] {
                        SessionID, quitAll});
            message = ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("GetTaskStateStatusPriority", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("GetTaskStateStatusPriorityReturn")]
        public T_TasksStateStatusPriority[] GetTaskStateStatusPriority(int SessionID) {
            // This returns the task state, status and priority array from slot 0.
            object[] results = this.Invoke("GetTaskStateStatusPriority", new object[] {
                        SessionID});
            return ((T_TasksStateStatusPriority[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceRestarted", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("ApplianceRestartedReturn")]
        public string ApplianceRestarted(int SessionID, int ApplianceID) {
            // This reports a restart for the appliance within the current session. The server's
            // reply is a string.
            object[] results = this.Invoke("ApplianceRestarted", new object[] {
                        SessionID, ApplianceID});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("QuarantinedItemsSubmit", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("QuarantinedItemsSubmitReturn")]
        public string QuarantinedItemsSubmit(int SessionID, int ApplianceID, T_QuarantinedItem[] items) {
            // This submits quarantined items for one appliance and returns the server's string
            // reply.
            object[] results = this.Invoke("QuarantinedItemsSubmit", new object[] {
                        SessionID, ApplianceID, items});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("CheckAssetJobOrTaskValidity", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        [return: System.Xml.Serialization.SoapElementAttribute("CheckAssetJobOrTaskValidityReturn")]
        public bool CheckAssetJobOrTaskValidity(int SessionID, int ApplianceID, int taskID, string taskType) {
            // This asks the server about one id of the given taskType string. The bool answer is
            // read from slot 0.
            object[] results = this.Invoke("CheckAssetJobOrTaskValidity", new object[] {
                        SessionID, ApplianceID, taskID, taskType});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("ApplianceActionUpdate", RequestNamespace="http://www.vendor.example/mickey", ResponseNamespace="http://www.vendor.example/mickey")]
        public void ApplianceActionUpdate(int SessionID, int ApplianceID, T_ApplianceAction[] actions) {
            // This sends appliance action updates. Success is shown only by Invoke returning
            // without an exception.
            object[] results = this.Invoke("ApplianceActionUpdate", new object[] {
                        SessionID, ApplianceID, actions});
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            // This hides the base method but only forwards to it. Any pending async call that was
            // started with this same userState completes with Cancelled set, and its typed result
            // properties then throw instead of returning data.
            base.CancelAsync(userState);
        }
    }
}
