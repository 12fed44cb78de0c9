// Stand-in for Obrotro.Diagnostics, the native CDF trace facility that Log's CDF sink writes to.
// That facility is not on this machine; this plain replacement writes each line to
// System.Diagnostics.Trace, tagged with the trace module's name.
using System;

namespace Obrotro.Diagnostics
{
    /// <summary>Base of a component's trace-module definition.</summary>
    public abstract class TraceModule
    {
    }

    /// <summary>Writes trace lines for one trace module.</summary>
    public class Trace
    {
        private readonly string module;

        public Trace(Type traceModule)
        {
            this.module = traceModule.Name;
        }

        public void TraceEntryExit(string message)
        {
            Write("EntryExit", message);
        }

        public void TraceMsg(string message)
        {
            Write("Msg", message);
        }

        public void TraceErr(string message)
        {
            Write("Err", message);
        }

        private void Write(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine(module + " " + level + ": " + message);
        }
    }
}
