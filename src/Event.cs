namespace QUARENEX
{
    /// <summary>
    /// An event as the agent logs it in JSON after "StateMachineManager: [Debug] ".
    /// The property names are the JSON's, so that deserialization and bindings find them.
    /// </summary>
    public class Event
    {
        public string type { get; set; }
        public string role { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public string eventClass { get; set; }
        public string firstNonChildWindowTitle { get; set; }
        public string firstNonChildWindowClass { get; set; }
        public string parentFormTitle { get; set; }
        public string parentFormClass { get; set; }
        public string vkey { get; set; }
        public string keyCode { get; set; }
        public string processName { get; set; }
        public string parentRole { get; set; }
        public string parentName { get; set; }
        public string parentValue { get; set; }
    }
}
