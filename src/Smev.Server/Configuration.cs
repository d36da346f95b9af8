namespace Smev.Server
{
    /// <summary>
    /// Settings of the Configuration section for Starter and GetRequest; keys under
    /// Configuration:GetRequest are bound over them.
    /// </summary>
    public class Configuration
    {
        public string Host { get; set; }

        public int Port { get; set; }

        // Folder of the objects sent to SMEV; a relative path is anchored at the executable's folder.
        public string OutPath { get; set; }

        // Folder of the requests received from SMEV, anchored the same way.
        public string InPath { get; set; }

        // Pause between passes, in ms; without it empty settings would spin.
        public int Interval { get; set; } = 5000;

        public SmevConfig SmevConfig { get; set; }
    }
}
