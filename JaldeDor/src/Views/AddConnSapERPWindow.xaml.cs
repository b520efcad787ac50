using System.Windows;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// The screen of AddConnSapERPViewModel; the password box hands its secure text to the view model.
    /// </summary>
    public partial class AddConnSapERPWindow : Window
    {
        public AddConnSapERPWindow()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is AddConnSapERPViewModel viewModel)
                viewModel.Password = PasswordInput.SecurePassword.Copy();
        }
    }
}
