using System.Windows;
using System.Windows.Controls;

namespace FennoVex {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {

        /// <summary>
        /// Startup window comes from StartupUri in App.xaml.
        /// </summary>
        public App() {
        }
    }
}
