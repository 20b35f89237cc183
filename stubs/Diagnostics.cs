// Stand-in for the outside core library's log (namespace Pipefish.Diagnostics), which can't be had here.
namespace Pipefish.Diagnostics
{
    using System;

    public static class Log
    {
        public static void Debug(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }

        public static void DebugFormat(string format, params object[] args)
        {
            Debug(string.Format(format, args));
        }

        public static void Error(Exception exception, string message)
        {
            Console.Error.WriteLine(exception == null ? message : message + ": " + exception.Message);
        }
    }
}
