namespace Smev.Server
{
    /// <summary>
    /// Log folders from Configuration:SmevConfig; empty values give Logs and Errors.
    /// </summary>
    public class SmevConfig
    {
        public string LogPath { get; set; }

        public string ErrorsPath { get; set; }
    }
}
