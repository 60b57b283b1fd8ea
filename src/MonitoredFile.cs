namespace QUARENEX
{
    /// <summary>
    /// A log file of a recording and how far it has been read.
    /// </summary>
    public class MonitoredFile
    {
        public string FullPath { get; set; }
        public string Filename { get; set; }
        public int LastLineRead { get; set; }
        public long Position { get; set; }
        public string Content { get; set; }
    }
}
