// Stand-in for MinoTia.Tracing, the maker's tracing library: writes each method's entry and exit through
// System.Diagnostics.Trace while the configuration's "IWTrace" switch is on.
using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    public static class IWTrace
    {
        private static readonly BooleanSwitch traceSwitch = new BooleanSwitch("IWTrace", "Method entry and exit");

        public static bool IsEntryEnabled => traceSwitch.Enabled;
        public static bool IsExitEnabled => traceSwitch.Enabled;

        public static void Entry(MethodBase method, DateTime start)
        {
            Trace.WriteLine(start.ToString("o") + " Entry " + method.DeclaringType + "." + method.Name);
        }

        public static void Exit(MethodBase method, DateTime end, DateTime start)
        {
            Trace.WriteLine(end.ToString("o") + " Exit " + method.DeclaringType + "." + method.Name + " after " + (end - start).TotalMilliseconds + " ms");
        }
    }
}
