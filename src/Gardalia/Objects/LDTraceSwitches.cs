/*
 * Keeps a process-wide table of named TraceSwitch objects behind one lock; GetSwitch creates a
 * missing switch at level Off, so tracing stays silent until its level is raised or it is
 * replaced.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Gardalia.Objects
{
    public static class LDTraceSwitches
    {
        static Dictionary<string, TraceSwitch> _switches = new Dictionary<string, TraceSwitch>();
        static object _globalLock = new object();

        public static TraceSwitch GlobalSwitch
        {
            get { return GetSwitch("global"); }
            set { SetSwitch("global", value); }
        }
        public static TraceSwitch GetSwitch(string name)
        {
            // A null or empty name maps to "global", so GetSwitch(null) returns the same switch as
            // GlobalSwitch.
            if (string.IsNullOrEmpty(name)) name = "global";
            lock (_globalLock)
            {
                if (!_switches.ContainsKey(name))
                    _switches[name] = new TraceSwitch(name, "")
                        {
                            Level = TraceLevel.Off
                        };
                return _switches[name];
            }
        }
        public static void SetSwitch(string name, TraceSwitch value)
        {
            lock (_globalLock)
            {
                // Replacing an entry does not change switches that callers already hold.
                _switches[name] = value;
            }
        }
    }
}
