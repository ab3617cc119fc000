using log4net;
using System;
using log4net.Util;
using System.Xml;
using System.Diagnostics;
using System.IO;

namespace Log
{
    public class Log
    {
        private readonly ILog logger;

        public Log(Type t, XmlElement config = null)
        {
            this.logger = LogManager.GetLogger(t);

            try
            {
                // Set only when absent, so the first Log created in the process fixes
                // ApplicationName for every later logger.
                if (GlobalContext.Properties["ApplicationName"] == null)
                {
                    string name = AppDomain.CurrentDomain.FriendlyName;
                    // Stripping twice removes two extensions, e.g. "App.vshost.exe" becomes "App".
                    // It also turns "My.Tool.exe" into "My".
                    GlobalContext.Properties["ApplicationName"] = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(name));
                }
            }
            catch (Exception)
            {
            }

            if (config == null)
            {
                // Reads the log4net section of the application's configuration file.
                log4net.Config.XmlConfigurator.Configure();
            }
            else
            {
                log4net.Config.XmlConfigurator.Configure(config);
            }

            // Without a usable configuration, the built-in rolling log file under the temp folder
            // is used.
            if (!LogManager.GetRepository().Configured)
            {
                log4net.Config.XmlConfigurator.Configure(LogConfig.getDefaultConfig(AppDomain.CurrentDomain.FriendlyName));
            }
        }

        public void Debug(String msg, params object[] par)
        {
            // The level check comes first so String.Format is skipped for messages that would be
            // dropped.
            if (logger.IsDebugEnabled)
                logger.Debug(String.Format(msg, par));
        }

        public void Debug(String msg, System.Exception e)
        {
            if (logger.IsDebugEnabled)
                logger.Debug(msg, e);
        }

        public void Info(String msg, params object[] par)
        {
            if (logger.IsInfoEnabled)
                logger.Info(String.Format(msg, par));
        }

        public void Info(string msg, System.Exception e)
        {
            if (logger.IsInfoEnabled)
                logger.Info(msg, e);
        }

        public void Warn(String msg, params object[] par)
        {
            if (logger.IsWarnEnabled)
                logger.Warn(String.Format(msg, par));
        }

        public void Warn(string msg, System.Exception e)
        {
            if (logger.IsWarnEnabled)
                logger.Warn(msg, e);
        }

        public void Error(String msg, params object[] par)
        {
            if (logger.IsErrorEnabled)
                logger.Error(String.Format(msg, par));
        }

        public void Error(string msg, System.Exception e)
        {
            if (logger.IsErrorEnabled)
                logger.Error(msg, e);
        }

        public void Fatal(String msg, params object[] par)
        {
            if (logger.IsFatalEnabled)
                logger.Fatal(String.Format(msg, par));
        }

        public void Fatal(String msg, System.Exception e)
        {
            if (logger.IsFatalEnabled)
                logger.Fatal(msg, e);
        }

        public bool isLevel(Level l)
        {
            if (l.Equals(Level.DEBUG)) return logger.IsDebugEnabled;
            if (l.Equals(Level.INFO)) return logger.IsInfoEnabled;
            if (l.Equals(Level.WARN)) return logger.IsWarnEnabled;
            if (l.Equals(Level.ERROR)) return logger.IsErrorEnabled;
            if (l.Equals(Level.FATAL)) return logger.IsFatalEnabled;
            // Any value outside the five members reports as disabled.
            return false;
        }

        public void SetLevel(string level)
        {
            log4net.Core.Level log4NetLevel = null;
            switch (level)
            {
                case "DEBUG":
                    log4NetLevel = log4net.Core.Level.Debug;
                    break;
                case "INFO":
                    log4NetLevel = log4net.Core.Level.Info;
                    break;
                case "WARN":
                    log4NetLevel = log4net.Core.Level.Warn;
                    break;
                case "ERROR":
                    log4NetLevel = log4net.Core.Level.Error;
                    break;
                case "FATAL":
                    log4NetLevel = log4net.Core.Level.Fatal;
                    break;
                // The match is case-sensitive. Unknown names such as "debug" leave the level
                // unchanged.
                default:
                    return;
            }
            // Raising the root level affects every logger without its own level. The cast requires
            // the repository to be a log4net Hierarchy.
            log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)logger.Logger.Repository;
            hierarchy.Root.Level = log4NetLevel;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }
    }
}
