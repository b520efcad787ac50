/*
 * Plain holder of four nullable strings: version, url and their dev counterparts.
 */
namespace IxsaNex.Core
{
    public class UpdateInfo
    {
        public string? version { get; set; }
        public string? url { get; set; }
        public string? devversion { get; set; }
        public string? devurl { get; set; }
    }
}
