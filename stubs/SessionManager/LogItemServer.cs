// Stand-in for the session manager's logging, which is outside RepairPlugins: each entry is one
// line (time, level, text, then the exception) in SessionManager.log in the temp folder and, once
// AdditionalLogFilePath is set, in that file too.
using System;
using System.IO;

namespace torneTec.SessionManager.Logging
{
    public class LogItemServer
    {
        private static readonly LogItemServer instance = new LogItemServer();

        private readonly string logFilePath = Path.Combine(Path.GetTempPath(), "SessionManager.log");

        public static LogItemServer Instance
        {
            get { return LogItemServer.instance; }
        }

        public string AdditionalLogFilePath { get; set; }

        public void LogInfo(string text)
        {
            this.Write("INFO", text);
        }

        public void LogError(string text)
        {
            this.Write("ERROR", text);
        }

        public void LogException(bool isRuleViolation, string text, Exception exception)
        {
            this.Write(isRuleViolation ? "RULEVIOLATION" : "EXCEPTION", text + " " + exception.ToString().Replace(Environment.NewLine, " "));
        }

        private void Write(string level, string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine;
            try
            {
                File.AppendAllText(this.logFilePath, line);
                if (!string.IsNullOrEmpty(this.AdditionalLogFilePath))
                {
                    File.AppendAllText(this.AdditionalLogFilePath, line);
                }
            }
            catch (Exception)
            {
                // Logging never stops the program.
            }
        }
    }
}
