// Stand-in for com.sap.nw.nwbc.util.trace (the client's trace library, which can't be had here):
// writes to standard error up to the level that the appSetting "TraceLevel" names (default Error).
using System;
using System.Configuration;

namespace com.sap.nw.nwbc.util.trace
{
    public enum TraceLevel
    {
        Off,
        Error,
        Debug,
        Verbose
    }

    public static class LogInfrastructure
    {
        public static TraceLevel TraceLevel { get; set; } =
            (TraceLevel)Enum.Parse(typeof(TraceLevel), ConfigurationManager.AppSettings["TraceLevel"] ?? "Error");
    }

    public static class Log
    {
        public static void Error(params object[] args)
        {
            Write(TraceLevel.Error, args);
        }

        public static void Debug(params object[] args)
        {
            Write(TraceLevel.Debug, args);
        }

        public static void Verbose(params object[] args)
        {
            Write(TraceLevel.Verbose, args);
        }

        private static void Write(TraceLevel level, object[] args)
        {
            if (LogInfrastructure.TraceLevel >= level)
                Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + string.Concat(args));
        }
    }

    /// <summary>
    ///   Logs entering a scope when created and leaving it when disposed.
    /// </summary>
    public sealed class Footprint : IDisposable
    {
        private readonly string _scope;

        public Footprint(params object[] args)
        {
            _scope = string.Concat(args);
            Log.Verbose("> ", _scope);
        }

        public void Dispose()
        {
            Log.Verbose("< ", _scope);
        }
    }
}
