using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Diagnostics;

namespace MicroBuild.Signing
{
    /// <summary>
    /// Routes messages to an MSBuild task logger when one is set, otherwise to the console; also
    /// usable as a trace listener.
    /// </summary>
    public class LoggingHelper : TraceListener
    {
        public TaskLoggingHelper Logger { get; set; }

        // Define the different message types we can spit out and their priority
        public enum Verbosity
        {
            Message = 0,//lowest priority
            Warning = 1,
            Error = 2,//highest priority
        }


        public LoggingHelper(IBuildEngine engine = null, TaskLoggingHelper logger = null)
        {
            // The logger is kept only when an engine is also given; otherwise output falls back to
            // the console.
            if (engine != null && logger != null)
            {
                Logger = logger;
            }
        }

        // Deals with messages that are standard messages (information)
        // that should always be outputted
        public void LogMessage(string format, params object[] args)
        {
            Log(Verbosity.Message, format, args);
        }

        // Deals with messages that are warning messages that should always
        // be outputted, is not to be used for error messages
        public void LogWarning(string format, params object[] args)
        {
            Log(Verbosity.Warning, format, args);
        }

        // Deals with messages that are error messages, should
        // always be outputted and will set the return value of the task to false
        public void LogError(string format, params object[] args)
        {
            Log(Verbosity.Error, format, args);
        }

        // A wrapper on the logging functions
        public void Log(Verbosity detail, string format, params object[] args)
        {
            // Text without arguments is taken as it is, as the MSBuild logger does, so braces in it
            // are kept. With arguments, formatting happens up front, so a bad format string throws
            // even when the MSBuild logger is used.
            String msg = args.Length > 0 ? String.Format(format, args) : format;
            if (Logger == null)
            {
                // Write directly to the console
                Console.WriteLine(msg);
            }
            else
            {
                switch (detail)
                {
                    case Verbosity.Warning:
                        Logger.LogWarning(format, args);
                        break;
                    case Verbosity.Error:
                        Logger.LogError(format, args);
                        break;
                    case Verbosity.Message:
                    default:
                        Logger.LogMessage(format, args);
                        break;
                }
            }
        }

        public override void Write(string message)
        {
            LogMessage(message);
        }

        public override void WriteLine(string message)
        {
            LogMessage(message);
        }
    }

    /// <summary>
    /// LogHelper must be assigned before any of these calls, or they throw on the null reference.
    /// </summary>
    public static class Logging
    {

        public static LoggingHelper LogHelper
        {
            get;
            set;
        }

        /// <summary>
        /// Sends a message trace
        /// </summary>
        public static void LogMessage(string format, params object[] args)
        {
            LogHelper.LogMessage(format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            LogHelper.LogWarning(format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            LogHelper.LogError(format, args);
        }

        public static void Log(LoggingHelper.Verbosity verbosity, string format, params object[] args)
        {
            LogHelper.Log(verbosity, format, args);
        }
    }
}
