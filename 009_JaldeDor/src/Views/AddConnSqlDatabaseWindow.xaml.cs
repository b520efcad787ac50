using System.Windows;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// The screen of AddConnSqlDatabaseViewModel; the password box hands its secure text to the view model.
    /// </summary>
    public partial class AddConnSqlDatabaseWindow : Window
    {
        public AddConnSqlDatabaseWindow()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is AddConnSqlDatabaseViewModel viewModel)
                viewModel.Password = PasswordInput.SecurePassword.Copy();
        }
    }
}
