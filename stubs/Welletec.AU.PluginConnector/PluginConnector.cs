// Заглушка (stand-in): контракт плагинов настольной оболочки Welletec.AU, которого нет в этом
// репозитории. Содержит только то, что вызывают плагины и оболочка.
using System;
using System.Threading;
using System.Windows.Controls;

namespace Welletec.AU.PluginConnector
{
    /// <summary>
    /// Тип всплывающего уведомления; значения 1–3 совпадают с кодами значков сервиса диагностики
    /// </summary>
    public enum ToastNotificationType
    {
        Success = 0,
        Information = 1,
        Warning = 2,
        Error = 3
    }

    /// <summary>
    /// Данные всплывающего уведомления плагина
    /// </summary>
    public class ToastNotificationEventArgs : EventArgs
    {
        public ToastNotificationEventArgs(string pluginId, string title, string message, TimeSpan expirationTime, ToastNotificationType type)
        {
            PluginId = pluginId;
            Title = title;
            Message = message;
            ExpirationTime = expirationTime;
            Type = type;
        }

        public string PluginId { get; }
        public string Title { get; }
        public string Message { get; }
        public TimeSpan ExpirationTime { get; }
        public ToastNotificationType Type { get; }
    }

    /// <summary>
    /// Плагин оболочки
    /// </summary>
    public interface IPlugin
    {
        UserControl GetPlugin();
        void Initialize();
        void Terminate();
        string DisplayName { get; set; }
        string Description { get; set; }
        string PluginID { get; set; }
        int DisplayIconCode { get; set; }
        string HelpLink { get; set; }
        string UpdateCommandDescription { get; set; }
        string ExpressPanelCommandDescription { get; set; }
        string Command1Description { get; set; }
        string Command2Description { get; set; }
        string Command3Description { get; set; }
        string Command4Description { get; set; }
        string Command5Description { get; set; }
        void UpdateCommand();
        void ExpressPanelCommand();
        void Command1();
        void Command2();
        void Command3();
        void Command4();
        void Command5();
        event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;
    }

    /// <summary>
    /// Именованный мьютекс занятости: пока он взят, оболочка считает плагин занятым.
    /// Взятие и освобождение идут через отдельный поток-владелец, поэтому освободить мьютекс
    /// можно из любого потока, а не только из того, который его взял.
    /// </summary>
    public static class PluginMutex
    {
        public const string WorkMutexName = "Welletec.AU.PluginWork";

        public static Mutex AddWorkMutex()
        {
            var mutex = new Mutex(false, WorkMutexName);
            RunOnOwner(() => mutex.WaitOne());
            return mutex;
        }

        public static void RemoveWorkMutex(Mutex mutex)
        {
            if (mutex == null)
                return;
            RunOnOwner(() => { mutex.ReleaseMutex(); mutex.Dispose(); });
        }

        private static readonly BlockingQueue Owner = new BlockingQueue();

        private static void RunOnOwner(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Owner.Add(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw error;
        }

        private class BlockingQueue
        {
            private readonly System.Collections.Concurrent.BlockingCollection<Action> actions =
                new System.Collections.Concurrent.BlockingCollection<Action>();

            public BlockingQueue()
            {
                new Thread(() => { foreach (var a in actions.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "PluginMutex" }.Start();
            }

            public void Add(Action action) => actions.Add(action);
        }
    }
}
