// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// The licence text an update carries.
    /// </summary>
    public class LicenseAgreement
    {
        internal LicenseAgreement(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
