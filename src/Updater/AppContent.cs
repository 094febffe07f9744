using System.Collections.Generic;

namespace Updater
{
    /// <summary>
    /// The launcher's current version and its files, as the update server lists them.
    /// </summary>
    public class AppContent
    {
        public int version { get; set; }
        public List<File> files { get; set; }
    }
}
