namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// Region of the cloud bucket that file copies go to.
    /// </summary>
    public class BucketRegion
    {
        string m_bucket_Region;

        [ProfileKey("BucketRegion")]
        public string Bucket_Region
        {
            get { return m_bucket_Region; }
            set { m_bucket_Region = value; }
        }
    }
}
