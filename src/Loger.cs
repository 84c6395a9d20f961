/*
 * Sets up log4net once per process with a date-rolling file appender and hands out a shared
 * logger. The first read of Ins, or an explicit init call, configures the root of the default
 * repository. Later init calls do nothing, so a custom level or path must be passed to init before
 * Ins is first read.
 */
using log4net;
using log4net.Layout;
using System;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using static log4net.Appender.RollingFileAppender;
using static log4net.Appender.FileAppender;
using log4net.Appender;

namespace UpdateLCDFW
{
    public static class Loger
    {
        private static bool hasInit = false;
        /// <summary>
        /// Named after the Loger type and created before any configuration, it writes through the
        /// root appender once init has added it.
        /// </summary>
        private static ILog _ins = LogManager.GetLogger(typeof(Loger));
        public static ILog Ins
        {
            get
            {
                if(!hasInit)
                {
                    init("", "");
                }
                return _ins;
            }
        }

        public static void init(string levelStr = "", string logPath = "")
        {
            if (!hasInit)
            {
                // Set before the try block, so a configuration that throws is never attempted
                // again.
                hasInit = true;

                if (string.IsNullOrEmpty(levelStr))
                {
                    levelStr = "INFO";
                }

                if (string.IsNullOrEmpty(logPath))
                {
                    logPath = AppDomain.CurrentDomain.BaseDirectory;
                }

                try
                {
                    // A level name such as "INFO" or "DEBUG" is looked up in the repository's
                    // level map.
                    log4net.Core.Level level =LogManager.GetRepository(Assembly.GetCallingAssembly()).LevelMap[levelStr];
                    log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
                    RollingFileAppender ap = new RollingFileAppender();
                    ap.Name = "RollingFileAppender";
                    ap.File = Path.Combine(logPath, "Slv3.log");
                    ap.AppendToFile = true;
                    ap.RollingStyle = RollingMode.Date;
                    ap.MaxSizeRollBackups = 10; //备份文件最大个数
                    ap.MaximumFileSize = "10MB";//每日文件大小
                    //indicates whether the filename can change
                    ap.StaticLogFileName = true;
                    // Opens the file only around each write, so other processes can reach it
                    // between writes.
                    ap.LockingModel = new MinimalLock();
                    ap.Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                    ap.ActivateOptions();
                    // Messages below this level are dropped.
                    hierarchy.Root.Level = level;
                    hierarchy.Root.AddAppender(ap);
                    hierarchy.Configured = true;
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
