namespace Updater
{
    /// <summary>
    /// One file of the update server's list; size and modified are numbers in the answer.
    /// </summary>
    public class File
    {
        public string name { get; set; }
        public string guid { get; set; }
        public string url_path { get; set; }
        public string local_path { get; set; }
        public string operation { get; set; }
        public float? size { get; set; }
        public float? modified { get; set; }
    }
}
