/*
 * Writes log messages through log4net to two sinks set up once in the static constructor: the
 * Windows event log at Info and above, and a file under %ProgramData% whose threshold follows the
 * Debug registry value. Every log call goes through Instance, which rereads that value and adjusts
 * the file threshold first, so a registry change applies on the next message without a restart. If
 * setup fails, logging stays disabled and every Log method does nothing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;

namespace Nordalix.Ladi
{
    /// <summary>
    /// A utility class that provides logging via log4net. Samples of usage are
    /// available at http://logging.apache.org/log4net/release/manual/
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public sealed class Logger
    {
        /// <summary>
        /// The logger instance.
        /// </summary>
        private static readonly ILog _log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Indicates whether logging is enabled.
        /// </summary>
        private static bool _logEnabled;
        /// <summary>
        /// These are the event source and event log names, used both to register the source and by
        /// the event log appender.
        /// </summary>
        private static string AppName;
        private static string LogName;

        //enable logging with dynamic threshold for FileAppender
        //register event log
        #region ctor

        static Logger()
        {
            // Starts disabled and is set true only after both appenders are attached, so a failure
            // anywhere in setup leaves every Log method a no-op.
            _logEnabled = false;
            AppName = "Nordalix Active Directory Integration";
            LogName = "Nordalix";

            try
            {
                // Creating an event source needs rights the process may lack; an exception here is
                // swallowed by the empty catch and disables logging.
                if (!EventLog.SourceExists(AppName))
                {
                    EventLog.CreateEventSource(AppName, LogName);
                }


                PatternLayout layout = new PatternLayout();
                // One layout is shared by both appenders, so event log entries and file lines have
                // the same format.
                layout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
                layout.ActivateOptions();


            
                EventLogAppender eventLoggerAppender = new EventLogAppender();
                eventLoggerAppender.LogName = LogName;
                eventLoggerAppender.ApplicationName = AppName;
                eventLoggerAppender.Name = "EventLogAppender";
                eventLoggerAppender.Threshold = log4net.Core.Level.Info;
                eventLoggerAppender.Layout = layout;
                eventLoggerAppender.ActivateOptions();

                FileAppender fileAppender = new FileAppender();
                fileAppender.Name = "FileAppender";
                // The file threshold starts at Debug, but SetFileLogLevel resets it from the
                // registry before the first message is written.
                fileAppender.File = System.Environment.ExpandEnvironmentVariables("%ProgramData%") + @"\Nordalix\ladi.log";
                fileAppender.Threshold = log4net.Core.Level.Debug;
                fileAppender.Layout = layout;
                fileAppender.ActivateOptions();

                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.AddAppender(eventLoggerAppender);
                hierarchy.Root.AddAppender(fileAppender);
                // The root passes everything through; each appender's own threshold decides what
                // it keeps.
                hierarchy.Root.Level = log4net.Core.Level.All;
                hierarchy.Configured = true;


                _logEnabled = true;

            }
            catch { }

        }

        #endregion ctor

        public static void SetDebugInRegistry(bool enabled)
        {
            // Writes 1 or 0, so enabling through this method limits the file to errors; debug
            // lines reach the file only when the value is 2.
            Registry.SetValue(Global.REG_KEYPATH, Global.REG_VALUE_DEBUG, enabled ? 1 : 0);
        }

        public static int LogLevel()
        {
            //LogLevel = 0 => Don't log anything
            //LogLevel = 1 => Log only Errors
            //LogLevel = 2 => Log Debug messages
            string keyPath = Global.REG_KEYPATH;
            string valueName = Global.REG_VALUE_DEBUG;
            // Registry.GetValue returns the default 0 for a missing value and null for a missing
            // key, which ?? maps to 0. A value that Convert cannot turn into an int also gives 0.
            Object registryObj = Registry.GetValue(keyPath, valueName, 0) ?? 0;
            int result = 0;
            try
            {
                result = Convert.ToInt32(registryObj);
            }
            catch { }

            return result;


        }

        //If the file log is enabled or not
        public static bool Debug()
        {
            // True for any nonzero value, including values other than 1 and 2, for which
            // SetFileLogLevel turns the file log off.
            return !(LogLevel() == 0);
        }

        #region Instance

        private static ILog Instance
        {
            get
            {
                // Runs on every log call, so each message costs one or two registry reads.
                SetFileLogLevel();
                return _log;
            }
        }

        /// <summary>
        /// Logs the specified MSG as a Debug message.
        /// </summary>
        /// <param name="sMsg">The S MSG.</param>
        public static void LogDebug(string sMsg)
        {
            if (_logEnabled)
            {
                Instance.Debug(sMsg);
            }
        }

        /// <summary>
        /// Logs the specified MSG as a Error message.
        /// </summary>
        /// <param name="sMsg">The S MSG.</param>
        public static void LogError(string sMsg)
        {
            if (_logEnabled)
            {
                Instance.Error(sMsg);
            }
        }

        public static void LogError(string sMsg, Exception ex)
        {
            if (_logEnabled)
            {
                Instance.Error(sMsg, ex);
            }
        }

        /// <summary>
        /// Logs the specified MSG as a Information.
        /// </summary>
        /// <param name="sMsg">The S MSG.</param>
        public static void LogInfo(string sMsg)
        {
            if (_logEnabled)
            {
                Instance.Info(sMsg);
            }
        }

        /// <summary>
        /// Maps the registry level to the file threshold: 1 to Error, 2 to Debug and anything else
        /// to Off. ActivateOptions runs only when the threshold actually changes. The event log
        /// appender is untouched, so errors and info still reach it when the file log is off.
        /// </summary>
        private static void SetFileLogLevel()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            // The cast and lookup rely on the appender named FileAppender being registered;
            // Instance is reached only after setup succeeded.
            FileAppender fileAppender = (FileAppender)hierarchy.Root.GetAppender("FileAppender");

            if (LogLevel() == 1)
            {
                if (fileAppender.Threshold != log4net.Core.Level.Error)
                {
                    fileAppender.Threshold = log4net.Core.Level.Error;
                    fileAppender.ActivateOptions();
                    return;
                }
            }
            else if (LogLevel() == 2)
            {
                if (fileAppender.Threshold != log4net.Core.Level.Debug)
                {
                    fileAppender.Threshold = log4net.Core.Level.Debug;
                    fileAppender.ActivateOptions();
                    return;
                }
            }
            else if (fileAppender.Threshold != log4net.Core.Level.Off)
            {
                fileAppender.Threshold = log4net.Core.Level.Off;
                fileAppender.ActivateOptions();
            }
        }

        #endregion Instance
    }
}
