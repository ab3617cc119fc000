using log4net;
using System;
using log4net.Util;
using System.Xml;
using System.IO;

namespace Log
{
    public enum Level
    { DEBUG, INFO, WARN, ERROR, FATAL }

    public static class LogConfig
    {
        private static readonly string xmldefaultdata = "<log4net>\r\n    <root>\r\n      <level value='{2}'/>\r\n      <appender-ref ref='LogFileAppender'/>\r\n    </root>\r\n    <appender name='Console' type='log4net.Appender.ConsoleAppender'>\r\n      <layout type='log4net.Layout.PatternLayout'>\r\n        <conversionPattern value='%date %-5level: %message%newline'/>\r\n      </layout>\r\n    </appender>\r\n    <appender name='LogFileAppender' type='log4net.Appender.RollingFileAppender'>\r\n      <param name='File' value='{0}{1}'/>\r\n      <param name='AppendToFile' value='true'/>\r\n      <rollingStyle value='Size'/>\r\n      <maxSizeRollBackups value='10'/>\r\n      <maximumFileSize value='10MB'/>\r\n      <staticLogFileName value='true'/>\r\n      <layout type='log4net.Layout.PatternLayout'>\r\n        <param name='ConversionPattern' value='%date [%thread] %-5level %logger [%property{NDC}] - %message%newline'/>\r\n      </layout>\r\n    </appender>\r\n  </log4net>";

        public static XmlElement getDefaultConfig(string appName, string basePath = "%WINDIR%\\TEMP\\SI\\{0}", Level level = Level.DEBUG)
        {
            // Replace is used instead of string.Format because the layout's "%property{NDC}"
            // braces would make Format throw. For "Tool.exe", {0} becomes "%WINDIR%\TEMP\SI\Tool",
            // e.g. expanded to "C:\Windows\TEMP\SI\Tool", and the file is "...\Tool.log".
            string xml = xmldefaultdata.Replace("{0}", System.Security.SecurityElement.Escape(Environment.ExpandEnvironmentVariables(string.Format(basePath, Path.GetFileNameWithoutExtension(appName)))));
            xml = xml.Replace("{1}", ".log");
            // The enum member names are also log4net level names, so ToString yields a valid level
            // value.
            xml = xml.Replace("{2}", level.ToString());
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
    }
}
