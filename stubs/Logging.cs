// Stand-in for the host SDK's logging: the chained log interface, a log that writes to standard
// error, and the base class that takes a log.

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>
    /// A log whose calls return the log itself, so that <c>_log.Error(..).Debug(..)</c> chains.
    /// </summary>
    public interface IDtpLog
    {
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Info(string message);
        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes each message to standard error with its level and log id.
    /// </summary>
    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        public DtpLog(string logId)
        {
            _logId = logId;
        }

        public IDtpLog Verbose(string message) => Write("VERBOSE", message);

        public IDtpLog Debug(string message) => Write("DEBUG", message);

        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());

        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception}");

        public IDtpLog Info(string message) => Write("INFO", message);

        public IDtpLog Error(string message) => Write("ERROR", message);

        private DtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{level}] {_logId}: {message}");
            return this;
        }
    }

    /// <summary>
    /// Base class for SDK parts that are built with a log.
    /// </summary>
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }
}
