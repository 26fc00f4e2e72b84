/*
 * Limits the app to one running instance through a named mutex, shows MainWindow modally, then
 * releases the mutex and shuts down.
 */
using System;
using System.Threading;
using System.Windows;

namespace WpfDemo
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }

        private static readonly Mutex mutex = new Mutex(true, "{7BB68745-B95B-4B08-B637-AB13C8F4CBDC}");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A second instance cannot take the mutex held by the first, so the zero-timeout wait
            // fails at once and that instance exits with code -1.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                Shutdown(-1);
                return;
            }

            var wnd = new MainWindow();
            // ShowDialog blocks until the window closes, so the mutex is held for the window's
            // whole lifetime.
            wnd.ShowDialog();

            mutex.ReleaseMutex();
            Current.Shutdown();
        }
    }
}
