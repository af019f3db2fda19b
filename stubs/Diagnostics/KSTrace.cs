// Stand-in for the HR system's trace writer (AlriDor.Diagnostics.KSTrace), over System.Diagnostics.Trace.
using System;
using System.Globalization;

namespace AlriDor.Diagnostics
{
    public static class KSTrace
    {
        public static void WriteLine(string message)
        {
            System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message, "KSTrace");
        }
    }
}
