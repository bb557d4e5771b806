/*
 * Defines the WPF application class, whose constructor loads the markup that opens the main
 * window.
 */
namespace Lantedor.LicensePlateManagement.PlateReader {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// App
        /// </summary>
        public App() {
            this.InitializeComponent();
        }
    }
}
