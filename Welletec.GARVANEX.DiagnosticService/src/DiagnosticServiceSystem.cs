/*
 * Starts and stops the service's remote Akka.NET actor system and holds state shared across the
 * service: the logger, the actor system and the agent id. Start creates the system and its
 * supervisor, whose constructor in turn creates the event watcher; Stop terminates the system.
 */
using Akka.Actor;
using Akka.Configuration;
using Microsoft.Win32;
using NLog;
using System;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.GARVANEX.DiagnosticService
{
    /// <summary>
    /// Система акторов службы: DiagnosticSystem на localhost:7086, к ней обращаются акторы плагина
    /// </summary>
    public static class DiagnosticServiceSystem
    {
        /// <summary>
        /// Null until Start runs; Stop tolerates that.
        /// </summary>
        public static ActorSystem actorSystem;

        public static readonly Logger Logger = LogManager.GetLogger("DiagnosticService");

        /// <summary>
        /// Порт системы акторов плагина, приславшего последний запрос
        /// </summary>
        public static int CurrentClientPort;

        /// <summary>
        /// Идентификатор агента из HKLM SOFTWARE\WELLETEC\GARVANEX3.0\AgentSupervisor; если его нет, создается и сохраняется
        /// </summary>
        public static string AgentId
        {
            get
            {
                // Read from the registry on every access; the first access with no stored value
                // creates a GUID in braces format and saves it, so later reads return the same id.
                string id = RegistryData.GetLocalMachineReadOnly("AgentSupervisor")?.ToString();
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString("B");
                    RegistryData.SetLocalMachine("AgentSupervisor", id, RegistryValueKind.String);
                }
                return id;
            }
        }

        public static void Start()
        {
            // Remote provider listening on localhost port 7086; a single message may be at most
            // 4000000 bytes.
            actorSystem = ActorSystem.Create("DiagnosticSystem", ConfigurationFactory.ParseString(@"
                akka
                {
                    loglevel = WARNING
                    loggers = [""Akka.Logger.NLog.NLogLogger, Akka.Logger.NLog""]
                    actor.provider = remote
                    remote.dot-netty.tcp
                    {
                        maximum-frame-size = 4000000b
                        hostname = localhost
                        port = 7086
                    }
                }"));
            actorSystem.ActorOf(Props.Create(() => new DiagnosticSupervisor()), "DiagnosticSupervisor");
            Logger.Info("Служба диагностики запущена");
        }

        public static void Stop()
        {
            // Waits up to ten seconds for shutdown, then logs the stop whether or not termination
            // finished.
            actorSystem?.Terminate().Wait(TimeSpan.FromSeconds(10));
            Logger.Info("Служба диагностики остановлена");
        }
    }

    /// <summary>
    /// Родитель акторов службы: /user/DiagnosticSupervisor/DiagnosticEventWatcher
    /// </summary>
    public class DiagnosticSupervisor : ReceiveActor
    {
        public DiagnosticSupervisor()
        {
            // Created as a child, so its path is
            // /user/DiagnosticSupervisor/DiagnosticEventWatcher.
            Context.ActorOf(Props.Create(() => new DiagnosticEventWatcher()), "DiagnosticEventWatcher");
        }
    }
}
