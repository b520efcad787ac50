/*
 * Opens a screen-centred window and binds its XAML controls to a view model built from the three
 * constructor strings, which are passed through unchanged.
 */
using System.Xml.Serialization;
using CsvFileConnector;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using JaldeDor.ViewModel;

namespace JaldeDor.Views
{
    /// <summary>
    /// Interaction logic for SynchronizeSourceWithModel.xaml
    /// </summary>
    public partial class SynchronizeSourceWithModel : Window
    {
        public SynchronizeSourceWithModel(string FileName, string filePath, string MainSolutionPath)
        {
            InitializeComponent();
            var viewModel = new SynchronizeSourceWithModelViewModel(FileName, filePath, MainSolutionPath);            
            // Bindings declared in the XAML resolve against this view model once it is set as the
            // data context.
            this.DataContext = viewModel;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
