/*
 * Plain data holder for one file's download details, with no change tracking; its name shadows
 * System.IO.FileInfo wherever both namespaces are imported.
 */
namespace Updater
{
    public class FileInfo
    {
        public string file_url { get; set; }
        public string status { get; set; }
        public string local_file_url { get; set; }
        public string only_file_name { get; set; }
        public float file_size { get; set; }

        public string file_type { get; set; }

        public string file_guid { get; set; }
    }
}
