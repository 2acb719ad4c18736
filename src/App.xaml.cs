/*
 * Keeps one instance running at a time. Startup tries to create and own a machine-wide named mutex
 * and shuts down if it already exists. Exit releases the mutex.
 */
using System;
using System.Threading;
using System.Windows;

namespace BIOSChecker
{
    public partial class App : Application
    {
        const string MutexName = @"Global\TalbeVio.BIOSChecker.AppMutex";
        static Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            _mutex = new Mutex(true, MutexName, out bool createdNew);

            // createdNew is false when another process already created the mutex, so this instance
            // shuts down without running the base startup.
            if (!createdNew)
            {
                Current.Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_mutex != null)
            {
                // ReleaseMutex throws ApplicationException when this thread does not own the
                // mutex, as in an instance that found it already existing.
                try
                {
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                }
                catch (ApplicationException)
                {
                }
            }

            base.OnExit(e);
        }
    }
}
