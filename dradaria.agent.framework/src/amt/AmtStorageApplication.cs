namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// Identifies one application in the management engine's protected storage by handle together
    /// with its enterprise, vendor and application strings.
    /// </summary>
    public class AmtStorageApplication
    {
        public string Enterprise;
        public string Vendor;
        public string Application;

        public uint Handle;
        /// <summary>
        /// Instantiate an amtStorageApplication object
        /// </summary>
        /// <param name="handle">The handle of the application</param>
        /// <param name="enterprise">The enterprise of the application</param>
        /// <param name="vendor">The vendor of the application</param>
        /// <param name="application">The application name</param>
        public AmtStorageApplication(uint handle, string enterprise, string vendor, string application)
        {
            this.Handle = handle;
            this.Enterprise = enterprise;
            this.Vendor = vendor;
            this.Application = application;
        }
    }
}
