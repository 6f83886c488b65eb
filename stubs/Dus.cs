// Stand-in for the maker's Ixvera.Proglibs.Dus library (tracing and fatal error handling),
// which is not available here. Level 1 traces go to standard error, levels 2 and 3 to the
// System.Diagnostics trace listeners; a fatal error throws, so it ends the call that met it.
using System;

namespace Ixvera.Proglibs.Dus
{
    /// <summary>
    /// Thrown by Dus.Fatal and Dus.FatalException.
    /// </summary>
    public class DusFatalError : Exception
    {
        public DusFatalError(string message, Exception inner = null) : base(message, inner) { }
    }

    public static class Dus
    {
        public static void Trace1(string message)
        {
            Console.Error.WriteLine("[1] " + message);
        }

        public static void Trace2(string message)
        {
            System.Diagnostics.Trace.WriteLine("[2] " + message);
        }

        public static void Trace3(string message)
        {
            System.Diagnostics.Trace.WriteLine("[3] " + message);
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition)
                Fatal(message);
        }

        public static void Fatal(string message)
        {
            Trace1("FATAL: " + message);
            throw new DusFatalError(message);
        }

        public static void FatalException(Exception e)
        {
            Trace1("FATAL: " + e);
            throw new DusFatalError(e.Message, e);
        }

        public static void NonFatalException(Exception e)
        {
            Trace1("Non fatal exception: " + e);
        }
    }
}
