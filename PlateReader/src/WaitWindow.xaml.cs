/*
 * Holds a window open until a debugger attaches to the process or the user stops waiting. The
 * timer is created stopped and starts once the window has loaded, then checks once a second on a
 * timer thread. When a debugger is found, it stops itself and closes the window through the
 * dispatcher, and any closing stops and disposes the timer.
 */
using System.Diagnostics;
using System.Windows;
using System.Threading;
using System.ComponentModel;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Interaction logic for WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow
    {
        private bool m_isChecking;
        private readonly Timer m_checkDebuggerTimer;

        public WaitWindow()
        {
            InitializeComponent();
            m_checkDebuggerTimer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
           m_checkDebuggerTimer.Change(1000, 1000);
        }

        private void OnTimerTick(object state)
        {
            // Skips a tick that arrives while an earlier check is still running.
            if(m_isChecking)
            {
                return;
            }

            m_isChecking = true;
            if(Debugger.IsAttached)
            {
                Logger.Log.LogInformation("Plate Reader", "*** Debugger attached to the application ***");
                // The debugger is attached to the application. Can close this window now.
                m_checkDebuggerTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The tick runs off the UI thread, so Close has to go through the dispatcher.
                Dispatcher.Invoke(Close);
            }
            m_isChecking = false;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            m_checkDebuggerTimer.Change(Timeout.Infinite, Timeout.Infinite);
            m_checkDebuggerTimer.Dispose();
        }

        private void Stop_OnClick(object sender, RoutedEventArgs e)
        {
            m_checkDebuggerTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Close();
        }
    }
}
