/*
 * Shows buttons that drive an emulated hardware client: two toggles for auxiliary inputs and a
 * reset button. The toggles are hidden when there is no such client. SetInputs is static and works
 * through the first window constructed. It creates the client that the click handlers use, so it
 * must run before those buttons are clicked.
 */
using System;
using Lantedor.Sharp.Hal.Factory;
using Sharp.Hal.Emulator;
using System.Windows;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Set only by the first MainWindow constructed, because the constructor assigns it with
        /// ??=; later windows leave it unchanged.
        /// </summary>
        private static MainWindow Instance
        {
            get;
            set;
        }

        private static SharpEvoEmulatedHalClient s_halClient;

        public MainWindow()
        {
            InitializeComponent();
            Instance ??= this;
        }

        /// <summary>
        /// Returns without effect if no window exists yet. Otherwise the work runs on the UI
        /// thread, sent through the Dispatcher when called from another thread, since WPF controls
        /// may only be touched by their owning thread.
        /// </summary>
        public static void SetInputs(string[] inputNames)
        {
            if (Instance == null)
            {
                return;
            }

            Action action = () =>
            {
                s_halClient = HalClientFactory.Create() as SharpEvoEmulatedHalClient;

                if (s_halClient != null)
                {
                    Instance.m_toggleResetButton.Visibility = Visibility.Visible;
                }

                // Both toggles are hidden unless there are at least two names and an emulated
                // client; with names X and Y the buttons read "Toggle Input X" and "Toggle Input
                // Y".
                if (inputNames.Length < 2 || s_halClient == null)
                {
                    Instance.m_toggleInputAbutton.Visibility = Visibility.Hidden;
                    Instance.m_toggleInputBbutton.Visibility = Visibility.Hidden;

                    return;
                }

                Instance.m_toggleInputAbutton.Content = $"Toggle Input {inputNames[0]}";
                Instance.m_toggleInputBbutton.Content = $"Toggle Input {inputNames[1]}";

                Instance.m_toggleInputAbutton.Visibility = Visibility.Visible;
                Instance.m_toggleInputBbutton.Visibility = Visibility.Visible;
            };

            if (!Instance.Dispatcher.CheckAccess())
            {
                Instance.Dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            string scheme = "https";
            string url = $"{scheme}://127.0.0.1/Portal";
            System.Diagnostics.Process.Start(url);
        }

        private void m_toggleInputAbutton_Click(object sender, RoutedEventArgs e)
        {
            bool[] values = s_halClient.GetAuxInputStates();

            if (values is { Length: > 0 })
            {
                // Flips input A from its current state values[0], passing the helper's number for
                // A minus one as the pin index; nothing is written when no states come back.
                s_halClient.SetInputState((uint)InputPinHelper.InputNameToNumber(nameof(InputPinHelper.AuxInputs.A)) - 1, !values[0]);
            }
        }

        private void m_toggleInputBbutton_Click(object sender, RoutedEventArgs e)
        {
            bool[] values = s_halClient.GetAuxInputStates();

            if (values is { Length: > 1 })
            {
                s_halClient.SetInputState((uint)InputPinHelper.InputNameToNumber(nameof(InputPinHelper.AuxInputs.B)) - 1, !values[1]);
            }
        }

        /// <summary>
        /// Down sets the reset state and Up clears it, so the emulated button counts as pressed
        /// while the control is held.
        /// </summary>
        private void m_toggleResetButton_Down(object sender, RoutedEventArgs e)
        {
            s_halClient.SetResetButtonState(true);
        }

        private void m_toggleResetButton_Up(object sender, RoutedEventArgs e)
        {
            s_halClient.SetResetButtonState(false);
        }

        private void Stop_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
