/*
 * Holds the file name, byte size and status of one download.
 */
namespace ValviNex.Services
{
    public class DownloadItem
    {
        public string FileName { get; set; }
        public long Size { get; set; }
        public string Status { get; set; }
    }
}
