using System.Windows;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Interaction logic for WaitApp.xaml
    /// </summary>
    public partial class WaitApp
    {
        public WaitApp()
        {
            InitializeComponent();
        }
    }
}
