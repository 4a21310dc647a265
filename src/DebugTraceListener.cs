/*
 * Pauses an attached debugger on each complete trace line; partial Write calls are ignored, and
 * without a debugger nothing happens.
 */
using System.Diagnostics;

namespace Kit_Studio_2017
{
    public class DebugTraceListener : TraceListener
    {
        public override void Write(string message)
        {
        }
        public override void WriteLine(string message)
        {
            if (Debugger.IsAttached)
                Debugger.Break();
        }
    }
}
