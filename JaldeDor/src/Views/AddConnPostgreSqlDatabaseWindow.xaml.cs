using System.Windows;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// The screen of AddConnPostgreSqlDatabaseViewModel; the password box hands its secure text to the view model.
    /// </summary>
    public partial class AddConnPostgreSqlDatabaseWindow : Window
    {
        public AddConnPostgreSqlDatabaseWindow()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is AddConnPostgreSqlDatabaseViewModel viewModel)
                viewModel.Password = PasswordInput.SecurePassword.Copy();
        }
    }
}
