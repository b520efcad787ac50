using System.Windows;

namespace JaldeDor.Views
{
    /// <summary>
    /// The main window on MainViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
