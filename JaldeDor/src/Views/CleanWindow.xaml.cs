using System.ComponentModel;
using System.Windows;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// The screen of CleanViewModel: cleans the build or metadata folder of the selected item.
    /// </summary>
    public partial class CleanWindow : Window
    {
        public CleanWindow()
        {
            InitializeComponent();
        }

        private void OnClosing(object? sender, CancelEventArgs e) => (DataContext as CleanViewModel)?.OnWindowClosing(this, e);
    }
}
