/*
 * Routes warning messages to System.Diagnostics tracing as TraceWarning entries.
 */
using System.Diagnostics;

namespace Core
{
  public static class Log
  {
    public static void Warn(string message)
    {
      Trace.TraceWarning(message);
    }
  }
}
