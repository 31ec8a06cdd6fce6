/*
 * Static logging facade over NLog that builds its configuration in code. The first call to any
 * logging method goes through the lazy log property, which runs InitNLog. InitNLog sends every
 * level both to a daily file under logs in the current directory and to the console. It uses a
 * private LogFactory and one logger named MELLARIAMonitor. Each logging method puts processId and
 * a space in front of the message when processId is not empty.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.IO;
using System.Text;

namespace ZALVIRIO.SCADC.MonitorCommon.Helper
{
    /// <summary>
    /// 日志帮助方法
    /// </summary>
    public static class NLogHelper
    {


        /// <summary>
        /// Null until InitNLog succeeds; it stays null if initialization fails.
        /// </summary>
        private static ILogger _log;

        /// <summary>
        /// When _log is null the getter runs InitNLog, so a failed initialization is retried on the
        /// next call and the current call gets null back.
        /// </summary>
        private static ILogger log {
            get {
                if (_log == null) {
                    InitNLog();
                }
                return _log;
            }

        }


        /// <summary>
        /// 初始化nLog
        /// </summary>
        public static void InitNLog() {
            try {
                // ${shortdate} gives one .slog file per day; archiving keeps at most 100 files and
                // 30 days.
                var fileTarget = new FileTarget {
                    Name = "file",
                    FileName = Path.Combine(Environment.CurrentDirectory, "logs", "${shortdate}.slog"),
                    Layout = Layout.FromString(@"${longdate}|${logger}|${level:upperCase=true}|${machinename}|${ProcessName}|${ThreadId}|${callsite:skipFrames=2:IncludeNamespace=false}|${message}"),
                    Encoding = Encoding.UTF8,
                    MaxArchiveFiles = 100,
                    MaxArchiveDays = 30


                };
                var fileRule = new LoggingRule {
                    LoggerNamePattern = "*"
                };
                fileRule.Targets.Add(fileTarget);

                // The six levels are enabled one by one, which amounts to every level from Trace
                // upward.
                fileRule.EnableLoggingForLevel(LogLevel.Info);
                fileRule.EnableLoggingForLevel(LogLevel.Warn);

                fileRule.EnableLoggingForLevel(LogLevel.Error);
                fileRule.EnableLoggingForLevel(LogLevel.Fatal);
                fileRule.EnableLoggingForLevel(LogLevel.Debug);
                fileRule.EnableLoggingForLevel(LogLevel.Trace);

                LoggingConfiguration config = new LoggingConfiguration {
                    LoggingRules = { fileRule },
                };



                var consoleTarget = new ConsoleTarget {
                    Name = "console",
                    Layout = Layout.FromString(@"${longdate}|${logger}|${level:upperCase=true}|${machinename}|${ProcessName}|${ThreadId}|${callsite:skipFrames=2:IncludeNamespace=false}|${message}"),
                    Encoding = Encoding.UTF8
                };
                config.AddTarget(consoleTarget);
                // Trace as the minimum level lets every level reach the console.
                var consoleRule = new LoggingRule("*", LogLevel.Trace, consoleTarget);
                config.LoggingRules.Add(consoleRule);

                // A private LogFactory is used, so NLog's global LogManager configuration is left
                // untouched.
                LogFactory logFactory = new LogFactory(config);

                _log = logFactory.GetLogger("MELLARIAMonitor");




            } catch (Exception e) {

                // Initialization errors go to InternalLog.txt relative to the current directory
                // and are then swallowed.
                File.AppendAllText("InternalLog.txt", e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine);
            }





        }


        /// <summary>
        /// 记录提示日志
        /// </summary>
        public static void Info(string content, string processId = null) {
            // A null or empty processId logs the content as is; otherwise the message reads
            // "processId content".
            if (string.IsNullOrEmpty(processId)) {
                log.Info(content);
            } else {
                var msg = processId + " " + content;

                log.Info(msg);
            }
            return;
        }

        /// <summary>
        /// 记录警告日志
        /// </summary>
        public static void Warn(string content, string processId = null) {
            if (string.IsNullOrEmpty(processId)) {
                log.Warn(content);
            } else {

                log.Warn(processId + " " + content);
            }
            return;
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        public static void Error(string content, string processId = null, Exception ex = null) {
            if (string.IsNullOrEmpty(processId)) {
                // ex is passed to NLog together with the message; the processId rule is the same
                // as in Info.
                log.Error(content, ex);
            } else {
                log.Error(processId + " " + content, ex);
            }
            return;
        }

        /// <summary>
        /// 记录debug日志
        /// </summary>
        public static void Debug(string content, string processId = null, Exception ex = null) {
            if (string.IsNullOrEmpty(processId)) {
                log.Debug(content, ex);
            } else {
                log.Debug(processId + " " + content, ex);

            }
            return;

        }



    }



}
