// Заглушка (stand-in): регистратор Akka.NET, пишущий в NLog, вместо пакета Akka.Logger.NLog,
// которого нет в реестре пакетов. Отвечает на InitializeLogger и передает события Akka в NLog.
using Akka.Actor;
using Akka.Event;
using NLog;
using LogLevel = NLog.LogLevel;

namespace Akka.Logger.NLog
{
    public class NLogLogger : ReceiveActor
    {
        public NLogLogger()
        {
            Receive<Error>(e => Write(e, LogLevel.Error));
            Receive<Warning>(e => Write(e, LogLevel.Warn));
            Receive<Info>(e => Write(e, LogLevel.Info));
            Receive<Debug>(e => Write(e, LogLevel.Debug));
            Receive<InitializeLogger>(_ => Sender.Tell(new LoggerInitialized()));
        }

        private static void Write(LogEvent e, LogLevel level)
        {
            var logger = LogManager.GetLogger(e.LogClass?.FullName ?? e.LogSource ?? "Akka");
            var cause = (e as Error)?.Cause;
            logger.Log(new LogEventInfo(level, logger.Name, e.Message?.ToString()) { Exception = cause });
        }
    }
}
