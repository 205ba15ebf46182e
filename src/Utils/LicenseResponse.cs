namespace PipingManager.Utils
{
    /// <summary>
    /// Answer of the licence server's check and activate calls; names match the JSON fields.
    /// </summary>
    public class LicenseResponse
    {
        public bool valid { get; set; }
        public int? days_left { get; set; }
    }
}
