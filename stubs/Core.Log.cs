// stand-in for the host platform: Kingdee.BOS.Core.Log

namespace Kingdee.BOS.Core.Log
{
    public enum OperatingEnvironment { Client, Web }

    /// <summary>One entry of the operation log.</summary>
    public class LogObject
    {
        public OperatingEnvironment Environment { get; set; }
        public string ObjectTypeId { get; set; }
        public string SubSystemId { get; set; }
        public string OperateName { get; set; }
        public string Description { get; set; }
    }
}
