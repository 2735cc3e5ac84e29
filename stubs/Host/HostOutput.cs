// stand-in for the host platform: everything the host shows is recorded here, in order, one line an event
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Host
{
    public static class HostOutput
    {
        private static readonly List<string> _lines = new List<string>();

        /// <summary>Raised for each recorded line (the start prints it).</summary>
        public static event Action<string> Written;

        public static IList<string> Lines
        {
            get { return _lines; }
        }

        public static void Write(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
            }
            Action<string> written = Written;
            if (written != null) written(line);
        }

        public static void Clear()
        {
            lock (_lines)
            {
                _lines.Clear();
            }
        }
    }
}
