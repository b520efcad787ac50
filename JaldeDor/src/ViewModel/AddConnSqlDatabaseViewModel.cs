/*
 * Backs a dialog that creates a new SQL database connection file or edits an existing one, and can
 * fetch the database's metadata and store it beside the file. The constructor fills the list of
 * authentication methods. In edit mode it reads the existing file and turns its JSON back into
 * properties through ReadMyStringContent. Each property that affects the connection clears
 * ConnPossible and asks TestCommand to re-evaluate. TestConn and GetMetadata copy the properties
 * onto one shared connector through SetConnectionInfo. Save turns the properties into JSON with
 * UpdateMyStringContent, writes the file, and can write metadata XML files and merge them into the
 * solution repository.
 */
using JaldeDor.Commands;
using JaldeDor.Data;
using Dormetia.Core.Services;
using Dormetia.Core.Extensions;
using Dormetia.Core.Models;
using JaldeDor.Validator;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SqlDatabaseConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Utilities;
using Utilities.Logging;

namespace JaldeDor.ViewModel
{
    internal class AddConnSqlDatabaseViewModel : ObservableRecipient
    {
        /// <summary>
        /// Built in the constructor from the main solution path and used only when Save merges
        /// unsupervised metadata into the repository.
        /// </summary>
        private DnAMLRepositoryDataService? _repo;
        private SolutionItemDataService _solutionItemDataService = new SolutionItemDataService();
        private bool _saving;
        /// <summary>
        /// JSON text of the connection file. In edit mode it is filled from disk in the
        /// constructor, and it is rebuilt from the current properties by UpdateMyStringContent
        /// before each write.
        /// </summary>
        private string _myStringContent = null!;
        /// <summary>
        /// Metadata returned by the connector. Save writes each entry to its own "&lt;key&gt;.xml"
        /// file, and TestConn reports how many entries there are.
        /// </summary>
        private Dictionary<string, string> _myMetadataContent = null!;
        /// <summary>
        /// The single connector shared by TestConn, GetMetadata, SetConnectionInfo and the
        /// MetaDataQuery setter, so settings copied onto it stay there between calls.
        /// </summary>
        private SqlDatabaseConnector.SqlDatabaseConnector _sqlDatabaseConnector = new SqlDatabaseConnector.SqlDatabaseConnector();
        private string _connName = null!;
        private string _serverName = null!;
        private string _databaseName = null!;
        /// <summary>
        /// Kept as text for binding. UpdateMyStringContent and SetConnectionInfo parse it with
        /// Int32.Parse, so a non-numeric entry throws a FormatException there.
        /// </summary>
        private string _port = "1433";
        private string _mainSolutionPath = null!;
        /// <summary>
        /// Cached after the first load. GetUnSupervisedMetadata fetches it only while it is blank.
        /// </summary>
        private string _unsupervisedMetadata = string.Empty;
        /// <summary>
        /// Set by Save to the full path of the written connection file, and then passed to the
        /// unsupervised metadata service.
        /// </summary>
        private string _filepath = string.Empty;
        private List<string> _authMethods = new List<string>();
        private string _selectedAuthMethod = null!;
        private string _userName = null!;
        private SecureString _passWord = null!;
        private bool _encryptConn;
        private bool _trustServerCertificate;
        private bool _updateMetadataOnSave = true;
        /// <summary>
        /// Only a starting value. The constructor replaces it with the solution item's path, and in
        /// edit mode with the folder that holds the file.
        /// </summary>
        private string _folderPath = "C:\\";
        /// <summary>
        /// Lower-cased when file paths are built, and also mapped to a connection type name in
        /// GetMetadata.
        /// </summary>
        private string _fileExtension = "consql";
        private bool _showUsername;
        private bool _showPassword;
        /// <summary>
        /// Becomes true only in TestConn, after a successful test that returned metadata. Every
        /// setter for a connection setting resets it to false, so an edit made after a test
        /// discards the earlier success.
        /// </summary>
        private bool _connPossible;
        /// <summary>
        /// Set to false in edit mode so the connection name, and with it the file name, cannot be
        /// changed.
        /// </summary>
        private bool _connNameEnabled = true;
        private string _errorMsg = string.Empty;
        private string _metaDataQuery = null!;
        public IAsyncRelayCommand<Window> SaveCommand { get; set; } = null!;
        public ICommand CloseCommand { get; set; } = null!;
        public IAsyncRelayCommand<Window> TestCommand { get; set; } = null!;
        public ICommand AuthMethodSelectionChangeCommand { get; set; } = null!;
        public string MyStringContent
        {
            get => _myStringContent!;
            set
            {
                if (value != _myStringContent)
                {
                    SetProperty(ref _myStringContent, value);
                }
            }
        }
        public Dictionary<string, string> MyMetadataContent
        {
            get => _myMetadataContent!;
            set
            {
                if (value != _myMetadataContent)
                    SetProperty(ref _myMetadataContent, value);
            }
        }
        /// <summary>
        /// CanSave depends on the name, so the setter asks SaveCommand to re-evaluate. The commands
        /// must already exist before this setter first runs.
        /// </summary>
        public string ConnName
        {
            get => _connName!;
            set
            {
                if (_connName != value)
                {
                    SetProperty(ref _connName, value);
                    SaveCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public string ServerName
        {
            get => _serverName!;
            set
            {
                if (_serverName != value)
                {
                    // Once a different server is entered, an earlier successful test no longer
                    // applies. The same pattern is repeated in the other connection setters below.
                    SetProperty(ref _serverName, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public string DatabaseName
        {
            get => _databaseName!;
            set
            {
                if (_databaseName != value)
                {
                    SetProperty(ref _databaseName, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public string Port
        {
            get => _port!;
            set
            {
                if (_port != value)
                {
                    SetProperty(ref _port, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// Root of the solution. It is passed to each file the solution item service adds and to
        /// the repository service.
        /// </summary>
        public string? MainSolutionPath
        {
            get => _mainSolutionPath;
            set
            {
                if (!Object.Equals(_mainSolutionPath, value))
                    SetProperty(ref _mainSolutionPath, value);
            }
        }
        public List<string> AuthMethods
        {
            get => _authMethods!;
            set
            {
                // Compared by reference, so adding items to the same list raises no change
                // notification.
                if (!Object.Equals(_authMethods, value))
                {
                    SetProperty(ref _authMethods, value);
                }
            }
        }
        public string SelectedAuthMethod
        {
            get => _selectedAuthMethod!;
            set
            {
                if (!Object.Equals(_selectedAuthMethod, value))
                {
                    SetProperty(ref _selectedAuthMethod, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public string Username
        {
            get => _userName!;
            set
            {
                if (!Object.Equals(_userName, value))
                {
                    SetProperty(ref _userName, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        [RequiredSecureString]
        public SecureString Password
        {
            get => _passWord!;
            set
            {
                if (!Object.Equals(_passWord, value))
                {
                    SetProperty(ref _passWord, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public bool EncryptConn
        {
            get => _encryptConn;
            set
            {
                if (_encryptConn != value)
                {
                    SetProperty(ref _encryptConn, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public bool TrustServerCertificate
        {
            get => _trustServerCertificate;
            set
            {
                if (_trustServerCertificate != value)
                {
                    SetProperty(ref _trustServerCertificate, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        public bool UpdateMetadataOnSave
        {
            get => _updateMetadataOnSave;
            set
            {
                if (_updateMetadataOnSave != value)
                    SetProperty(ref _updateMetadataOnSave, value);
            }
        }
        /// <summary>
        /// Null or empty values are ignored and the previous folder stays. Because of this, a
        /// solution item without a path leaves the default in place.
        /// </summary>
        public string FolderPath
        {
            get => _folderPath;
            set
            {
                if (!string.IsNullOrEmpty(value))
                 if (_folderPath != value)
                    SetProperty(ref _folderPath, value);
            }
        }
        public string FileExtension
        {
            get => _fileExtension;
            set
            {
                if (_fileExtension != value)
                    SetProperty(ref _fileExtension, value);
            }
        }
        public bool ShowUsername
        {
            get => _showUsername;
            set
            {
                if (_showUsername != value)
                    SetProperty(ref _showUsername, value);
            }
        }
        public bool ShowPassword
        {
            get => _showPassword;
            set
            {
                if (_showPassword != value)
                    SetProperty(ref _showPassword, value);
            }
        }
        public bool ConnPossible
        {
            get => _connPossible;
            set
            {
                if (_connPossible != value)
                    SetProperty(ref _connPossible, value);
            }
        }
        public bool ConnNameEnabled
        {
            get => _connNameEnabled;
            set
            {
                if (_connNameEnabled != value)
                    SetProperty(ref _connNameEnabled, value);
            }
        }
        public string ErrorMsg
        {
            get => _errorMsg;
            set
            {
                if (_errorMsg != value)
                    SetProperty(ref _errorMsg, value);
            }
        }

        /// <summary>
        /// Copies each new query onto the shared connector, so the connector's metadata query
        /// property always holds this property's current value.
        /// </summary>
        public string MetaDataQuery
        {
            get => _metaDataQuery!;
            set
            {
                if (value != _metaDataQuery)
                {
                    SetProperty(ref _metaDataQuery, value);
                    _sqlDatabaseConnector.SqlToGetMetadataAsXmlString = _metaDataQuery;
                }
            }
        }

        /// <summary>
        /// WantToModify selects edit mode: SolItem then points at an existing connection file
        /// instead of a target folder.
        /// </summary>
        public AddConnSqlDatabaseViewModel(SolutionItem SolItem, SolutionItemType.ItemType IType, bool WantToModify = false)
        {
            // The commands are created first because the property setters called below, such as
            // SelectedAuthMethod, call NotifyCanExecuteChanged on them.
            SaveCommand = new AsyncRelayCommand<Window>(Save, CanSave);
            CloseCommand = new Commands.RelayCommand(Cancel, CanCancel);
            TestCommand = new AsyncRelayCommand<Window>(TestConn, CanTestConn);
            MainSolutionPath = SolItem.MainSolutionPath;
            FolderPath = SolItem.Path;
            AuthMethodSelectionChangeCommand = new RelayChangeSelectionCommand<SelectionChangedEventArgs>(OnAuthMethodSelectionChange, null);

            // Fill the AuthMethods List with display names of the SqlDatabaseConnectionInfo.AuthenticationMethodType, default set the first element
            foreach (var authMethod in (SqlDatabaseConnectionInfo.AuthenticationMethodType[])Enum.GetValues(typeof(SqlDatabaseConnectionInfo.AuthenticationMethodType)))
            {
                var displayName = SqlDatabaseConnectionInfo.GetDisplayNameFromAuthenticationMethodType(authMethod);
                AuthMethods.Add(displayName);
                if (string.IsNullOrEmpty(SelectedAuthMethod))
                {
                    SelectedAuthMethod = displayName;
                }
            }

            if (WantToModify)
            {
                // In edit mode SolItem.Path is the file itself, not a folder. An empty or missing
                // result leaves MyStringContent unset.
                string? mydandstring = FileHelper.ReadFile(SolItem.Path);
                if (!string.IsNullOrEmpty(mydandstring))
                {
                    MyStringContent = mydandstring;
                }
                // Removes the dot and the extension from the file name, and the separator and the
                // file name from the path. Example: Name "Sales.consql" gives 12-6-1 = 5
                // characters, so "Sales"; Path "C:\Data\Sales.consql" gives 20-12-1 = 7
                // characters, so "C:\Data".
                ConnName = SolItem.Name.Substring(0, SolItem.Name.Length - SolItem.FileExtension.Length - 1);
                FolderPath = SolItem.Path.Substring(0, SolItem.Path.Length - SolItem.Name.Length - 1);
                ConnNameEnabled = false;
                // read MyStringContent and setze the property values
                ReadMyStringContent();
            }
            else
            {
                // A new connection starts with the connector's built-in metadata query. Edit mode
                // takes the query from the file instead.
                MetaDataQuery = _sqlDatabaseConnector.SqlToGetMetadataAsXmlString;
            }
            // Sets the visibility of the username and password fields for the method chosen above,
            // using the same rule as OnAuthMethodSelectionChange.
            if(!string.IsNullOrEmpty(SelectedAuthMethod)) 
            {
                SqlDatabaseConnectionInfo sqlDatabaseConnectionInfo = new SqlDatabaseConnectionInfo();
                ShowUsername = sqlDatabaseConnectionInfo.AuthMethodNeedsUsername(SqlDatabaseConnectionInfo.GetAuthenticationMethodTypeFromDisplayName(SelectedAuthMethod));
                ShowPassword = sqlDatabaseConnectionInfo.AuthMethodNeedsPassword(SqlDatabaseConnectionInfo.GetAuthenticationMethodTypeFromDisplayName(SelectedAuthMethod));
            }

            if (_repo == null)
            {
                _repo = new DnAMLRepositoryDataService(_mainSolutionPath);
            }
        }
        private bool CanCancel(object obj)
        {
            return true;
        }

        /// <summary>
        /// Expects the bound command parameter to be the dialog window.
        /// </summary>
        private void Cancel(object obj)
        {
            (obj as Window)!.Close();
        }

        /// <summary>
        /// Rejects a name whose file already exists in FolderPath. Example: "C:\Data" + "\" +
        /// "Sales" + "." + "consql" checks "C:\Data\Sales.consql". An empty name is rejected as
        /// well.
        /// </summary>
        private bool CanSave(object obj)
        {
            // test if the target connection file already exists, if so return false and give feedback.
            if (FolderPath != null && System.IO.File.Exists(FolderPath + @"\" + ConnName + "." + FileExtension.ToLower()))
            {
                // the target file (incl. path) already exists, return false and give feedback.
                MessageBox.Show((string)Application.Current.FindResource("WindowAddConnSqlDatabase.MsgBox.ConnExists.Text"));
                return false;
            }
            if (string.IsNullOrEmpty(ConnName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs in this order: save the connection JSON, optionally fetch and write metadata, merge
        /// the repository, then close the dialog with a positive result. Any exception leaves the
        /// dialog open and shows the exception's message.
        /// </summary>
        private async Task Save(object obj)
        {
            try
            {
                // CanTestConn returns false while this flag is set. The notify call makes the test
                // button re-query its state at once, and the finally block undoes both steps.
                _saving = true;
                TestCommand.NotifyCanExecuteChanged();
                // The file content must reflect the current fields before it is written, because
                // MyStringContent only holds what was last loaded or built.
                UpdateMyStringContent();
                _filepath = Path.Combine(FolderPath, ConnName + "." + FileExtension.ToLower());
                _solutionItemDataService.AddFile(_filepath, MyStringContent, false, MainSolutionPath!);
                // The metadata folder is named after the connection file, for example
                // "C:\Data\Sales.consql.Meta".
                string metaDataPath = _filepath + ".Meta";
                if (UpdateMetadataOnSave)
                {
                    ErrorMsg = (string)Application.Current.FindResource("WindowAddConnSqlDatabase.MsgBox.GetMetadata.Text");
                    // Gives the dispatcher a chance to render the status text before the metadata
                    // call blocks the UI thread. The same pattern follows each status update
                    // below.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    // Called without force. If the connector is neither connected nor marked
                    // tested, GetMetadata copies the current fields onto it first.
                    GetMetadata();
                    if (MyMetadataContent != null)
                    {
                        if (MyMetadataContent.Count() > 0)
                        {
                            ErrorMsg = (string)Application.Current.FindResource("WindowAddConnSqlDatabase.MsgBox.WriteUnsupervisedMetadata.Text");
                            await Dispatcher.Yield(DispatcherPriority.Background);
                            // Runs only when new metadata exists, so an empty or failed fetch
                            // leaves the previous metadata files in place.
                            _solutionItemDataService.DeleteFiles(metaDataPath, true);
                            foreach (var metadata in MyMetadataContent)
                            {
                                string itemKey = metadata.Key;
                                string content = metadata.Value;
                                // Each key becomes a file name inside the metadata folder, for
                                // example "...consql.Meta\Customers.xml" for the key "Customers".
                                _solutionItemDataService.AddFile(metaDataPath + @"\" + itemKey + ".xml", content, false, MainSolutionPath!);
                            }
                            ErrorMsg = (string)Application.Current.FindResource("WindowAddConnSqlDatabase.MsgBox.WriteDnaMlModel.Text");
                            await Dispatcher.Yield(DispatcherPriority.Background);
                            // The repository merge runs only after all XML files are written.
                            UpdateRepoMetadataAsNeeded();
                        }
                    }
                }
                Window window = obj as Window;
                // Setting DialogResult ends a window shown with ShowDialog and reports success to
                // its caller.
                window!.DialogResult = true;
                window?.Close();
            }
            catch (Exception ex)
            {
                // Reaches here for failures in parsing, writing or fetching metadata. Files
                // written before the failure stay on disk.
                ErrorMsg = ex.Message;
                LogHelper.Error(ex);
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
            finally
            {
                _saving = false;
                TestCommand.NotifyCanExecuteChanged();
            }
        }
        /// <summary>
        /// Builds a fresh connection-info object from the properties and serializes it to indented
        /// JSON with camel-case property names. Empty properties leave the object's own defaults.
        /// </summary>
        private void UpdateMyStringContent()
        {
            SqlDatabaseConnectionInfo sqlcon = new SqlDatabaseConnectionInfo();
            if (!string.IsNullOrEmpty(ServerName))
            {
                sqlcon.Server = ServerName;
            }
            if (!string.IsNullOrEmpty(DatabaseName))
            {
                sqlcon.Database = DatabaseName;
            }
            if (!string.IsNullOrEmpty(Port))
            {
                // Int32.Parse throws on input such as "14a3". Save's catch then shows the message.
                int port = Int32.Parse(Port);
                sqlcon.Port = port;
            }
            if(!string.IsNullOrEmpty(SelectedAuthMethod))
            {
                sqlcon.AuthenticationMethod = SqlDatabaseConnectionInfo.GetAuthenticationMethodTypeFromDisplayName(SelectedAuthMethod);
                // Only Windows authentication switches integrated security on. Every other method
                // turns it off.
                if (sqlcon.AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.WindowsAuthentication)
                {
                    sqlcon.UseIntegratedSecurity = true;
                }
                else
                {
                    sqlcon.UseIntegratedSecurity = false;
                }
            }

            sqlcon.Encrypt = EncryptConn;
            sqlcon.TrustServerCertificate = TrustServerCertificate;
            // A username or password whose field is hidden for the chosen method is not written,
            // even if one was typed earlier.
            if (ShowUsername && !string.IsNullOrEmpty(Username))
            {
                sqlcon.Username = Username;
            }
            if (ShowPassword && !string.IsNullOrEmpty(Password.EncryptString()))
            {
                sqlcon.Password = Password.EncryptString();
            }
            if (!string.IsNullOrEmpty(MetaDataQuery))
            {
                sqlcon.MetaDataQuery = MetaDataQuery;
            }
            // Json.NET matches property names case-insensitively by default, so
            // ReadMyStringContent can read these camel-case names back without the same resolver.
            string jsonString = JsonConvert.SerializeObject(sqlcon, Formatting.Indented, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            if (jsonString != null)
            {
                // An empty serialization result leaves the previous content unchanged.
                if(!string.IsNullOrEmpty(jsonString))
                {
                    MyStringContent = jsonString;
                }
            }
            // IMPORTANT: for the getMetadata() the sqlCon has to contain the decrypted / readable password!
            if(!string.IsNullOrEmpty(sqlcon.Password.DecryptString().EncryptString()))
            {
                Password = sqlcon.Password.DecryptString();
            }

        }
        /// <summary>
        /// The reverse of UpdateMyStringContent. Each property is overwritten only when the file
        /// holds a value for it, so a missing or zero port keeps "1433". Each setter used here also
        /// clears ConnPossible.
        /// </summary>
        private void ReadMyStringContent()
        {
            // Ensure SecureString is correctly decrypted after initialization
            SqlDatabaseConnectionInfo sqlDatabaseConnectionInfo = new SqlDatabaseConnectionInfo();
            if (!string.IsNullOrEmpty(MyStringContent))
            {
                // The parse result can be null, for example for the JSON text "null", so it is
                // checked before use.
                sqlDatabaseConnectionInfo = JsonConvert.DeserializeObject<SqlDatabaseConnectionInfo>(MyStringContent);
                if (sqlDatabaseConnectionInfo != null)
                {
                    if (!string.IsNullOrEmpty(sqlDatabaseConnectionInfo.Server)) 
                    {
                        ServerName = sqlDatabaseConnectionInfo.Server;
                    }
                    if(!string.IsNullOrEmpty(sqlDatabaseConnectionInfo.Database))
                    {
                        DatabaseName = sqlDatabaseConnectionInfo.Database;
                    }
                    if(sqlDatabaseConnectionInfo.Port > 0)
                    {
                        Port = sqlDatabaseConnectionInfo.Port.ToString();
                    }
                    // Always taken from the file, so it replaces the default chosen in the
                    // constructor. The username and password visibility is then recomputed by the
                    // constructor.
                    SelectedAuthMethod = SqlDatabaseConnectionInfo.GetDisplayNameFromAuthenticationMethodType(sqlDatabaseConnectionInfo.AuthenticationMethod);
                    EncryptConn = sqlDatabaseConnectionInfo.Encrypt;
                    TrustServerCertificate = sqlDatabaseConnectionInfo.TrustServerCertificate;
                    if(!string.IsNullOrEmpty(sqlDatabaseConnectionInfo.Username))
                    {
                        Username = sqlDatabaseConnectionInfo.Username;
                    }
                    if(!string.IsNullOrEmpty(sqlDatabaseConnectionInfo.Password.DecryptString().EncryptString()))
                    {
                        Password = sqlDatabaseConnectionInfo.Password.DecryptString();
                    }
                    // A file without a stored query falls back to the connector's built-in query.
                    if (!string.IsNullOrEmpty(sqlDatabaseConnectionInfo.MetaDataQuery))
                    {
                        MetaDataQuery = sqlDatabaseConnectionInfo.MetaDataQuery;
                    }
                    else
                    {
                        MetaDataQuery = _sqlDatabaseConnector.SqlToGetMetadataAsXmlString;
                    }
                }
            }

        }
        /// <summary>
        /// Recomputes which credential fields are shown. CanTestConn and UpdateMyStringContent use
        /// these flags to decide whether a username and password are required and stored.
        /// </summary>
        private void OnAuthMethodSelectionChange(SelectionChangedEventArgs obj)
        {
            if(!string.IsNullOrEmpty(SelectedAuthMethod)) 
            {
                SqlDatabaseConnectionInfo sqlDatabaseConnectionInfo = new SqlDatabaseConnectionInfo();
                ShowUsername = sqlDatabaseConnectionInfo.AuthMethodNeedsUsername(SqlDatabaseConnectionInfo.GetAuthenticationMethodTypeFromDisplayName(SelectedAuthMethod));
                ShowPassword = sqlDatabaseConnectionInfo.AuthMethodNeedsPassword(SqlDatabaseConnectionInfo.GetAuthenticationMethodTypeFromDisplayName(SelectedAuthMethod));
            }
        }
        /// <summary>
        /// The test is allowed only when the name, server, database, port and method are filled,
        /// the shown credential fields are filled, and no save is running. A null Password passes
        /// the password check.
        /// </summary>
        private bool CanTestConn(object obj)
        {
            if(string.IsNullOrEmpty(ConnName))
            {
                return false;
            }
            if(string.IsNullOrEmpty(ServerName))
            {
                return false;
            }
            if(string.IsNullOrEmpty(DatabaseName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(Port))
            {
                return false;
            }
            if (string.IsNullOrEmpty(SelectedAuthMethod))
            {
                return false;
            }
            if (ShowUsername && string.IsNullOrEmpty(Username))
            {
                return false;
            }
            if (ShowPassword && Password != null && string.IsNullOrEmpty(Password.ToUnsecuredString()))
            {
                return false;
            }
            if (_saving)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies the fields to the connector, tests the connection and then fetches metadata.
        /// ConnPossible becomes true only when metadata comes back non-empty.
        /// </summary>
        private async Task TestConn(object obj)
        {
            try
            {
                ErrorMsg = string.Empty;
                // The connector must hold the current fields before TestConnection, because it
                // keeps whatever an earlier call set.
                SetConnectionInfo();
                string errorMsg = string.Empty;
                ErrorMsg = (string)Application.Current.FindResource("WindowAddConnSqlDatabase.MsgBox.TestConn.Text");
                await Dispatcher.Yield(DispatcherPriority.Background);
                // On failure the connector's message is returned through the ref argument and
                // shown as the status.
                if (_sqlDatabaseConnector.TestConnection(ref errorMsg))
                {
                    // Forced because ConnPossible is still false here. If the connector is not yet
                    // connected, force skips a second SetConnectionInfo call, which already ran
                    // above.
                    GetMetadata(true);
                    if (MyMetadataContent != null)
                    {
                        // A non-null but empty dictionary falls through both branches, leaving
                        // ConnPossible false and the testing status text in place.
                        if (MyMetadataContent.Count() > 0)
                        {
                            ConnPossible = true;
                            // The resource text is a format string that receives the entry count,
                            // for example 42 tables or views.
                            ErrorMsg = string.Format((string)Application.Current.FindResource("WindowAddConnCommon.MetadataVolume.Text"), MyMetadataContent.Count());
                            await Dispatcher.Yield(DispatcherPriority.Background);
                            SaveCommand.NotifyCanExecuteChanged();
                        }
                    }
                    else
                    {
                        ConnPossible = false;
                        ErrorMsg = (string)Application.Current.FindResource("WindowAddConnCommon.MetadataNotExists.Text");
                        await Dispatcher.Yield(DispatcherPriority.Background);
                        return;
                    }
                }
                else
                {
                    ConnPossible = false;
                    ErrorMsg = errorMsg;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing the port or from the connector end here, and Save is
                // re-evaluated so the button reflects the failed state.
                ConnPossible = false;
                ErrorMsg = ex.Message;
                SaveCommand.NotifyCanExecuteChanged();
            }
        }
        /// <summary>
        /// Copies the fields onto the shared connector. Username and password are copied only when
        /// shown and filled, so otherwise a value set by an earlier call stays on the connector.
        /// </summary>
        private void SetConnectionInfo()
        {
            try
            {
                _sqlDatabaseConnector.Server = ServerName;
                _sqlDatabaseConnector.Database = DatabaseName;
                if (!string.IsNullOrEmpty(Port))
                {
                    int port = Int32.Parse(Port);
                    _sqlDatabaseConnector.Port = port;
                }
                _sqlDatabaseConnector.Encrypt = EncryptConn;
                _sqlDatabaseConnector.TrustServerCertificate = TrustServerCertificate;
                if(ShowUsername && !string.IsNullOrEmpty(Username)) 
                {
                    _sqlDatabaseConnector.Username = Username;
                }
                if (ShowPassword && Password != null && !string.IsNullOrEmpty(Password.ToUnsecuredString()))
                {
                    _sqlDatabaseConnector.Password = Password.ToUnsecuredString();
                }
                if(!string.IsNullOrEmpty(SelectedAuthMethod))
                {
                    _sqlDatabaseConnector.AuthenticationMethod = SqlDatabaseConnectionInfo.GetAuthenticationMethodTypeFromDisplayName(SelectedAuthMethod);
                    // Uses the same rule as UpdateMyStringContent: integrated security only for
                    // Windows authentication.
                    if (_sqlDatabaseConnector.AuthenticationMethod == SqlDatabaseConnectionInfo.AuthenticationMethodType.WindowsAuthentication)
                    {
                        _sqlDatabaseConnector.UseIntegratedSecurity = true;
                    }
                    else
                    {
                        _sqlDatabaseConnector.UseIntegratedSecurity = false;
                    }
                }
            }
            catch (Exception ex)
            { 
                throw ex;
            }
        }
        /// <summary>
        /// Chooses how to fetch. If the connector is connected or a test succeeded, it fetches
        /// directly. If the connector is not connected and not forced, it copies the fields first
        /// and then fetches. If forced and not connected, it fetches with the settings already on
        /// the connector.
        /// </summary>
        private void GetMetadata(bool force = false)
        {
            if (_sqlDatabaseConnector != null)
            {
                // The connection type name is taken from the file extension and passed, together
                // with ConnName, to the connector.
                string connType = (SolutionItemType.GetConnTypeFromFileExtension(FileExtension)).ToString() ?? "SqlDatabase";
                // Guarantees a query before fetching. Through the MetaDataQuery setter this also
                // writes the default back onto the connector.
                if (string.IsNullOrEmpty(MetaDataQuery))
                {
                    MetaDataQuery = _sqlDatabaseConnector.SqlToGetMetadataAsXmlString;
                }
                if (_sqlDatabaseConnector.IsConnected || ConnPossible)
                {
                    MyMetadataContent = _sqlDatabaseConnector.GetMetadataAsDictionary(ConnName, connType);
                }
                else if (!_sqlDatabaseConnector.IsConnected && !force)
                {
                    SetConnectionInfo();
                    MyMetadataContent = _sqlDatabaseConnector.GetMetadataAsDictionary(ConnName, connType);
                }
                else if (force)
                {
                    MyMetadataContent = _sqlDatabaseConnector.GetMetadataAsDictionary(ConnName, connType);
                }
            }
        }
        /// <summary>
        /// Loads the solution's unsupervised metadata for the saved file at most once per dialog,
        /// because later calls see the cached text.
        /// </summary>
        private void GetUnSupervisedMetadata()
        {
            if (string.IsNullOrWhiteSpace(_unsupervisedMetadata))
            {
                _unsupervisedMetadata = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(_mainSolutionPath!,_filepath);
            }
        }
        /// <summary>
        /// Merges the unsupervised metadata into the repository only for ordinary folders. It skips
        /// folders whose name ends in ".deploy" and folders that have a deployment comparison file
        /// beside them. A blank FolderPath skips everything.
        /// </summary>
        private void UpdateRepoMetadataAsNeeded()
        {
            if (string.IsNullOrWhiteSpace(FolderPath))
            {
                return;
            }

            bool isDeploymentFolder = false;
            bool isDeploymentComparison = false;

            DirectoryInfo connFolderInfo = new DirectoryInfo(FolderPath);
            // The comparison ignores case, so "Sales.deploy" and "SALES.DEPLOY" both count.
            if (connFolderInfo.Name.EndsWith(".deploy", StringComparison.OrdinalIgnoreCase))
            {
                isDeploymentFolder = true;
            }
            var parentFolder = connFolderInfo.Parent;
            // Strips a trailing ".deploy" from the folder name and appends the deployment
            // comparison extension, so folder "Sales.deploy" looks for a sibling file
            // "Sales.<ext>" in the parent folder. Only a deployment folder has such a name, and
            // a drive root such as the default "C:\" has no parent to look in.
            if (isDeploymentFolder && parentFolder != null)
            {
                var deploymentComparisonPath = connFolderInfo.Name.Substring(0, connFolderInfo.Name.Length - ".deploy".Length)
                    + "." + SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.DeploymentComparison);

                if (File.Exists(Path.Combine(parentFolder.FullName, deploymentComparisonPath)))
                {
                    isDeploymentComparison = true;
                }
            }

            // isDeploymentComparison can only be set inside the deployment-folder branch, so this
            // test passes exactly when the folder name does not end in ".deploy".
            if (!isDeploymentComparison && !isDeploymentFolder)
            {
                // Must run before the merge, because the merge reads the cached text.
                GetUnSupervisedMetadata();
                _repo!.MergeRepoFromPartialUnsupervisedMetadata(_unsupervisedMetadata,false);
            }
        }
    }
}
