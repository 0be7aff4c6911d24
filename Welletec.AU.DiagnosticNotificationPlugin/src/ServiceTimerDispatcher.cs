/*
 * Starts or stops the model's shared diagnostic timer in response to ServiceTimerData messages.
 * Each start takes a work mutex from PluginMutex and stores the handle in the model's onwork
 * field, and each stop removes that handle. Failures are logged, not rethrown, so the actor keeps
 * running.
 */
using System;
using Akka.Actor;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.AU.PluginConnector;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Конкурентный таймер
    /// </summary>
    public class ServiceTimerDispatcher : ReceiveActor
    {
        public ServiceTimerDispatcher()
        {
            Receive<ServiceTimerData>(std =>
            {
                if (!std.HasTimerStarted)
                {
                    try
                    {
                        // The mutex is removed before the timer is stopped, so if the removal
                        // throws, Stop is skipped and the timer keeps running.
                        PluginMutex.RemoveWorkMutex(DiagnosticNotificationControl.Model.onwork);
                        DiagnosticNotificationControl.Model.Timer.Stop();
                        DiagnosticNotificationControl.Model.Logger.Info("Таймер диагностики остановлен");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(ex.Message + ex.StackTrace);
                    }
                }
                else
                {
                    try
                    {
                        // The new handle overwrites onwork, so after two starts in a row only the
                        // second handle is removed by the next stop.
                        DiagnosticNotificationControl.Model.onwork = PluginMutex.AddWorkMutex();
                        DiagnosticNotificationControl.Model.Timer.Start();
                        DiagnosticNotificationControl.Model.Logger.Info("Таймер диагностики запущен");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(ex.Message + ex.StackTrace);
                    }
                }
            });
        }
    }
}
