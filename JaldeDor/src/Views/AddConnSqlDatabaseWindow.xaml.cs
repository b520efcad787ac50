using System.Windows;
using System.Windows.Controls;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// The screen of AddConnSqlDatabaseViewModel; the password box hands its secure text to the view
    /// model, the authentication choice its selection change.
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

        private void OnAuthMethodSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is AddConnSqlDatabaseViewModel viewModel && viewModel.AuthMethodSelectionChangeCommand.CanExecute(e))
                viewModel.AuthMethodSelectionChangeCommand.Execute(e);
        }
    }
}
