/*
 * Keeps one launcher running per data mode, then opens the main window. A later launch finds the
 * named mutex taken, signals a named event and quits. The first copy's listener thread turns each
 * signal into a dispatcher call that raises its window. UI-thread and unobserved task errors go to
 * a logger that never throws, and OnExit shuts the backend down before releasing the mutex.
 */
using System.Threading;
using System.Windows.Threading;
using System;
using System.Threading.Tasks;
using ZentaNo.Services.Backend;
using VELTAVIO.Services;
using ZentaNo.Helpers;
using System.Windows;
using QuaraTia.Hub;
using RenviNia.Services;

namespace QuaraTia
{
    public partial class App : System.Windows.Application
    {
        const string MutexName = @"QuaraTia.Launcher.SingleInstance";
        /// <summary>
        /// Static and writable because OnStartup may append the test suffix, and
        /// ListenForActivation must read the suffixed value afterwards.
        /// </summary>
        static string ActivateEventName = @"QuaraTia.Launcher.Activate";

        Mutex _instanceMutex;
        EventWaitHandle _activateEvent;

        static App()
        {
            // библиотека встроена в лаунчер; нужно только разрешить её загрузку
            EmbeddedAssemblies.Install();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool firstInstance;
            string mutexName = MutexName;
            // When QUARATIA_DATA is set, the suffix keeps test and normal copies from blocking
            // each other.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("QUARATIA_DATA")))
            {
                mutexName += ".Test";
                ActivateEventName += ".Test";
            }
            // Initial ownership is granted only when this call creates the mutex, so firstInstance
            // is true only for the copy that got there first.
            _instanceMutex = new Mutex(true, mutexName, out firstInstance);
            // После самообновления предыдущий лаунчер может ещё держать мьютекс несколько секунд:
            // ждём освобождения.
            if (!firstInstance && Array.IndexOf(e.Args, "--updated") >= 0)
            {
                // Waits at most 15 seconds. An abandoned mutex means the old owner exited without
                // releasing it, and ownership still passes to this thread.
                try { firstInstance = _instanceMutex.WaitOne(15000); }
                catch (AbandonedMutexException) { firstInstance = true; }
            }
            if (!firstInstance)
            {
                // уже запущен: просим первый экземпляр показать своё окно и выходим
                try { using (EventWaitHandle handle = EventWaitHandle.OpenExisting(ActivateEventName)) handle.Set(); }
                catch (Exception) { }
                // This copy never owned the mutex, so it is disposed without ReleaseMutex. The
                // null keeps OnExit from touching it again.
                _instanceMutex.Dispose();
                _instanceMutex = null;
                Shutdown();
                return;
            }

            DispatcherUnhandledException += OnUnhandledException;

            TaskScheduler.UnobservedTaskException += delegate(object s, UnobservedTaskExceptionEventArgs args)
            {
                Log("Ошибка в фоновой задаче: " + (args.Exception == null ? null : args.Exception.ToString()));
                args.SetObserved();
            };

            UiLang.Init();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            ListenForActivation(window);
        }

        void ListenForActivation(MainWindow window)
        {
            // AutoReset + фоновый поток: второй запуск поднимает уже открытое окно
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            Thread listener = new Thread(delegate()
            {
                while (true)
                {
                    try { _activateEvent.WaitOne(); }
                    catch (Exception) { break; }
                    // The listener is not the UI thread, so the window call is queued on the
                    // dispatcher rather than made directly.
                    Dispatcher.BeginInvoke(new Action(window.BringToFront));
                }
            });
            listener.IsBackground = true;
            listener.Name = "SingleInstanceListener";
            listener.Start();
        }

        void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marks the exception handled so WPF keeps the application running instead of
            // terminating it.
            e.Handled = true;
            Log("Непредвиденная ошибка: " + (e.Exception == null ? null : e.Exception.ToString()));
            MainWindow window = MainWindow as MainWindow;
            if (window != null) window.ShowError("Непредвиденная ошибка", e.Exception.Message);
        }

        static void Log(string text)
        {
            try { VELTAVIO.Services.Log.Write(text); }
            catch (Exception) { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { BackendFactory.Shutdown(); }
            catch (Exception) { }
            // This is null for a copy that quit at startup. The mutex is released before disposal
            // so the next launch can take it at once.
            if (_instanceMutex != null)
            {
                try { _instanceMutex.ReleaseMutex(); }
                catch (Exception) { }
                _instanceMutex.Dispose();
            }
            base.OnExit(e);
        }
    }
}
