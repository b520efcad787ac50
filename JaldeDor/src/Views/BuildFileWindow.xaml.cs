using System.ComponentModel;
using System.Windows;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// The screen of BuildFileViewModel: the planned output files to pick from and the build progress.
    /// </summary>
    public partial class BuildFileWindow : Window
    {
        public BuildFileWindow()
        {
            InitializeComponent();
        }

        private void OnClosing(object? sender, CancelEventArgs e) => (DataContext as BuildFileViewModel)?.OnWindowClosing(this, e);
    }
}
