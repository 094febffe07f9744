namespace Updater
{
    /// <summary>
    /// The update server's answer to get_update.
    /// </summary>
    public class GetUpdateModel
    {
        public AppContent app { get; set; }
    }
}
