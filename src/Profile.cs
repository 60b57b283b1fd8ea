using System.Collections.Generic;

namespace QUARENEX
{
    /// <summary>
    /// A profile XML's View: its name, the processes it monitors and the highest rule id of each state.
    /// </summary>
    public class Profile
    {
        public string FullFilename { get; set; }
        public string Name { get; set; }
        public Monitor Monitor { get; set; }
        public int LastStartId { get; set; }
        public int LastCompleteId { get; set; }
        public int LastIncompleteId { get; set; }
    }

    /// <summary>
    /// ProcessNames has no initializer, so it stays null until assigned; callers must not assume an
    /// empty list.
    /// </summary>
    public class Monitor
    {
        public List<string> ProcessNames { get; set; }
    }
}
