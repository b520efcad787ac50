/*
 * Backs a WPF dialog that creates or edits a SAP ERP connection file. Each connection property
 * setter copies its value into a shared SAPConnectionInfo and clears ConnPossible, so any edit
 * invalidates the last test and re-evaluates TestCommand. TestConn builds a SAPTableReader from
 * that info, tests the logon and loads table metadata. Save serializes the info to camelCase JSON,
 * writes the connection file, then can write one XML file per table under a sibling .Meta path and
 * merge unsupervised metadata into the repository. ErrorMsg doubles as the status line, and
 * Dispatcher.Yield calls between steps let the UI draw each status before the next blocking call.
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
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Utilities;
using Utilities.Logging;
using System.Windows.Controls;
using System.Windows.Threading;
using SapConnector;

namespace JaldeDor.ViewModel
{
    /// <summary>
    /// Holds the dialog state for one connection. _sapERPConnection is the single object that the
    /// setters, TestConn, GetMetadata and the JSON serialization all read and write, so its
    /// contents always reflect the most recent setter call or deserialization.
    /// </summary>
    internal class AddConnSapERPViewModel : ObservableRecipient
    {

        #region public properties
        /// <summary>
        /// Command for the save button
        /// </summary>
        public IAsyncRelayCommand<System.Windows.Window> SaveCommand { get; set; }
        /// <summary>
        /// Command for the close button
        /// </summary>
        public System.Windows.Input.ICommand CloseCommand { get; set; }
        /// <summary>
        /// Command for the test button
        /// </summary>
        public IAsyncRelayCommand<System.Windows.Window> TestCommand { get; set; }
        /// <summary>
        /// Repository service for the main solution, created at the end of the constructor from
        /// _mainSolutionPath and used only by UpdateRepoMetadataAsNeeded.
        /// </summary>
        private DnAMLRepositoryDataService _repo;

        /// <summary>
        /// True while Save runs; CanTestConn returns false during that time so a test cannot start
        /// in the middle of a save.
        /// </summary>
        private bool _saving = false;
        /// <summary>
        /// The content of the file
        /// </summary>
        private string _myStringContent;
        /// <summary>
        /// Holds the JSON text of the connection: it is read from disk when editing and rebuilt by
        /// UpdateMyStringContent before saving.
        /// </summary>
        public string MyStringContent
        {
            get { return _myStringContent; }
            set
            {
                if (value != _myStringContent)
                {
                    SetProperty(ref _myStringContent, value);
                }
            }
        }
        /// <summary>
        /// The metadata of other tables
        /// </summary>
        private Dictionary<string, string> _myMetadataContent;
        /// <summary>
        /// Maps each table name to its metadata text, filled by GetMetadata. Null means "not
        /// fetched yet", and Save fetches again only in that case, which is why the Tables and
        /// FilterExpression setters reset it.
        /// </summary>
        public Dictionary<string, string> MyMetadataContent
        {
            get { return _myMetadataContent; }
            set
            {
                if (value != _myMetadataContent)
                {
                    SetProperty(ref _myMetadataContent, value);
                }
            }
        }
        /// <summary>
        /// The name of the connection
        /// </summary>
        private string _connName;
        public string ConnName
        {
            get { return _connName; }
            set
            {
                if (_connName != value)
                {
                    SetProperty(ref _connName, value);
                    // CanSave depends on ConnName, so the save button state must be recomputed on
                    // every name change.
                    SaveCommand.NotifyCanExecuteChanged();
                }
            }
        }


        /// <summary>
        /// The server name AppServerHost
        /// </summary>
        private string _serverName;
        public string ServerName
        {
            get { return _serverName; }
            set
            {
                if (_serverName != value)
                {
                    SetProperty(ref _serverName, value);
                    // Copies the value into the shared connection info and marks the previous test
                    // as stale, so ConnPossible becomes true again only after a new successful
                    // TestConn.
                    _sapERPConnection.AppServerHost = value;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The system number of the SAP server
        /// </summary>
        private string _systemNumber;
        public string SystemNumber
        {
            get { return _systemNumber; }
            set
            {
                if (_systemNumber != value)
                {
                    SetProperty(ref _systemNumber, value);
                    _sapERPConnection.SystemNumber = value;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The client of the SAP server
        /// </summary>
        private string _client;
        public string Client
        {
            get { return _client; }
            set
            {
                if (_client != value)
                {
                    SetProperty(ref _client, value);
                    _sapERPConnection.Client = value;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The logon language
        /// </summary>
        private string _language;
        public string Language
        {
            get { return _language; }
            set
            {
                if (_language != value)
                {
                    SetProperty(ref _language, value);
                    _sapERPConnection.Language = value;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// A comma-separated list of tables
        /// </summary>
        private string _tables;
        public string Tables
        {
            get { return _tables; }
            set
            {
                if (_tables != value)
                {
                    SetProperty(ref _tables, value);
                    // Empty segments are dropped, but entries are not trimmed: "MARA,,T001" gives
                    // ["MARA","T001"], while "MARA, T001" gives ["MARA"," T001"].
                    _sapERPConnection.Tables = value.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                    // Changing the table list makes any fetched metadata outdated, so it is
                    // cleared and Save will fetch it again.
                    MyMetadataContent = null;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// A filter expression used when retrieving data from SAP tables
        /// </summary>
        private string _filterExpression;
        public string FilterExpression
        {
            get { return _filterExpression; }
            set
            {
                if (_filterExpression != value)
                {
                    SetProperty(ref _filterExpression, value);
                    _sapERPConnection.FilterExpression = value;
                    // The filter affects what is read from the tables, so cached metadata is
                    // dropped here as well.
                    MyMetadataContent = null;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The path of the main (Meta) solution
        /// </summary>
        private string _mainSolutionPath;
        public string MainSolutionPath
        {
            get { return _mainSolutionPath; }
            set
            {
                // object.Equals also handles a null on either side without throwing.
                if (!object.Equals(_mainSolutionPath, value))
                {
                    SetProperty(ref _mainSolutionPath, value);
                }
            }
        }

        /// <summary>
        /// The username
        /// </summary>
        private string _userName;
        public string Username
        {
            get { return _userName; }
            set
            {
                if (!object.Equals(_userName, value))
                {
                    SetProperty(ref _userName, value);
                    _sapERPConnection.User = value;
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The password
        /// </summary>
        private SecureString _passWord;

        [RequiredSecureString]
        public SecureString Password
        {
            get { return _passWord; }
            set
            {
                if (!object.Equals(_passWord, value))
                {
                    SetProperty(ref _passWord, value);
                    // The connection info receives the plain text, so the reader built in TestConn
                    // can log on with it. UpdateMyStringContent later replaces it with an
                    // encrypted form before serializing.
                    _sapERPConnection.Password = value.ToUnsecuredString();
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Reads/writes unsupervised metadata of the SAP tables
        /// </summary>
        private bool _updateMetadataOnSave = true;
        /// <summary>
        /// When false, Save writes only the connection file and skips metadata files and the
        /// repository merge.
        /// </summary>
        public bool UpdateMetadataOnSave
        {
            get { return _updateMetadataOnSave; }
            set
            {
                if (_updateMetadataOnSave != value)
                {
                    SetProperty(ref _updateMetadataOnSave, value);
                }
            }
        }

        /// <summary>
        /// The folder path of the new connection
        /// </summary>
        private string _folderPath = "C:\\";
        /// <summary>
        /// Null or empty values are ignored, so the "C:\\" default stays in place when a solution
        /// item has no path.
        /// </summary>
        public string FolderPath
        {
            get { return _folderPath; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (_folderPath != value)
                    {
                        SetProperty(ref _folderPath, value);
                    }
                }
            }
        }
        /// <summary>
        /// The file extension of the new connection
        /// </summary>
        private string _fileExtension = "consap";
        /// <summary>
        /// Lower-cased when building the file name, and also used by GetMetadata to derive the
        /// source category name.
        /// </summary>
        public string FileExtension
        {
            get { return _fileExtension; }
            set
            {
                if (_fileExtension != value)
                {
                    SetProperty(ref _fileExtension, value);
                }
            }
        }

        /// <summary>
        /// If true username is visible
        /// </summary>
        private bool _showUsername = true;
        public bool ShowUsername
        {
            get { return _showUsername; }
            set
            {
                if (_showUsername != value)
                {
                    SetProperty(ref _showUsername, value);
                }
            }
        }

        /// <summary>
        /// If true password is visible
        /// </summary>
        private bool _showPassword = true;
        public bool ShowPassword
        {
            get { return _showPassword; }
            set
            {
                if (_showPassword != value)
                {
                    SetProperty(ref _showPassword, value);
                }
            }
        }

        /// <summary>
        /// Indicates if a connection is possible with given parameters
        /// </summary>
        private bool _connPossible = false;
        /// <summary>
        /// True only after TestConn received a non-empty metadata dictionary. Any connection setter
        /// resets it to false, and GetMetadata calls without force fetch nothing while it is false.
        /// </summary>
        public bool ConnPossible
        {
            get { return _connPossible; }
            set
            {
                if (_connPossible != value)
                {
                    SetProperty(ref _connPossible, value);
                }
            }
        }
        /// <summary>
        /// If true, the ConnName textbox is enabled
        /// </summary>
        private bool _connNameEnabled = true;
        /// <summary>
        /// Set to false when editing, because the name is part of the existing file name and must
        /// stay the same.
        /// </summary>
        public bool ConnNameEnabled
        {
            get { return _connNameEnabled; }
            set
            {
                if (_connNameEnabled != value)
                {
                    SetProperty(ref _connNameEnabled, value);
                }
            }
        }

        /// <summary>
        /// Shows both progress steps and error text to the user; the resource lookups below replace
        /// it with localized status messages.
        /// </summary>
        private string _errorMsg = string.Empty;
        public string ErrorMsg
        {
            get { return _errorMsg; }
            set
            {
                if (_errorMsg != value)
                {
                    SetProperty(ref _errorMsg, value);
                }
            }
        }



        /// <summary>
        /// Provides access to solution item services.
        /// </summary>
        private SolutionItemDataService _solutionItemDataService = new SolutionItemDataService();

        /// <summary>
        /// Reads tables and metadata from a SAP ERP server
        /// </summary>
        SAPTableReader _sapERPConnector = new SAPTableReader();

        /// <summary>
        /// Contains information about a connection to a SAP ERP server
        /// </summary>
        SAPConnectionInfo _sapERPConnection = new SAPConnectionInfo();

        /// <summary>
        /// Unsupervised metadata if user wants to keep this metadata
        /// </summary>
        private string _unsupervisedMetadata = string.Empty;

        /// <summary>
        /// The file path
        /// </summary>
        private string _filepath = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Commands are created first because the property setters called below invoke TestCommand
        /// and SaveCommand. Without them those calls would hit null references. The connection info
        /// field is already initialized at this point, so the setters can write into it.
        /// </summary>
        public AddConnSapERPViewModel(Dormetia.Core.Models.SolutionItem SolItem, Dormetia.Core.Models.SolutionItemType.ItemType IType, bool WantToModify = false)
        {
            SaveCommand = new AsyncRelayCommand<System.Windows.Window>(Save, CanSave);
            CloseCommand = new JaldeDor.Commands.RelayCommand(Cancel, CanCancel);
            TestCommand = new AsyncRelayCommand<System.Windows.Window>(TestConn, CanTestConn);

            // Set before _repo is created at the end, since the repository is built from
            // _mainSolutionPath.
            MainSolutionPath = SolItem.MainSolutionPath;
            FolderPath = SolItem.Path;

            if (WantToModify)
            {
                string sResult = global::Utilities.FileHelper.ReadFile(SolItem.Path);
                if (!string.IsNullOrEmpty(sResult))
                {
                    MyStringContent = sResult;
                }

                // Strips the extension and its dot from the item name: for Name "Prod.consap" and
                // FileExtension "consap", 11 - (6 + 1) = 4 characters, giving "Prod".
                ConnName = SolItem.Name.Substring(0, SolItem.Name.Length - (SolItem.FileExtension.Length + 1));
                // Strips the file name and its separator from the full path: "C:\Sol\Prod.consap"
                // minus 11 + 1 characters gives "C:\Sol".
                FolderPath = SolItem.Path.Substring(0, SolItem.Path.Length - SolItem.Name.Length - 1);
                ConnNameEnabled = false;

                // Runs after MyStringContent is loaded; each setter it triggers writes back into
                // the freshly deserialized connection info.
                ReadMyStringContent();
            }
            else
            {
                // Starting values for a new connection, applied through the setters so they also
                // reach the connection info.
                SystemNumber = "00";
                Client = "100";
                Language = "DE";

            }

            if (_repo == null)
            {
                _repo = new DnAMLRepositoryDataService(_mainSolutionPath);
            }
        }



        /// <summary>
        /// Closing is allowed in every state, including during a save.
        /// </summary>
        private bool CanCancel(object obj)
        {
            return true;
        }

        private void Cancel(object obj)
        {
            (obj as System.Windows.Window).Close();
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Checks if the connection can be saved
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>True if the connection should be saved</returns>
        private bool CanSave(object obj)
        {
            // Builds the target path the same way Save does: FolderPath "C:\Sol", ConnName "Prod"
            // and extension "consap" give "C:\Sol\Prod.consap".
            if (FolderPath != null)
            {
                if (System.IO.File.Exists(FolderPath + "\\" + ConnName + "." + FileExtension.ToLower())) //check if the connection exists in select path
                {
                    // The message box appears each time this check runs and finds the file, for
                    // example after each ConnName change that raises NotifyCanExecuteChanged.
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("WindowAddConnSapERP.MsgBox.ConnExists.Text") as string);
                    return false;
                }
            }

            if (string.IsNullOrEmpty(ConnName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Executed when save button is pressed.  Retrieves metadata from the SAP ERP connection and saves the configuration as a file.
        /// </summary>
        /// <param name="obj">SAP ERP connection window</param>
        private async Task Save(object obj)
        {


            try
            {
                // Disables TestCommand for the duration of the save; the finally block clears this
                // flag again on every exit path.
                _saving = true;

                TestCommand.NotifyCanExecuteChanged();

                //Retrieve properties and save to MyStringContent
                UpdateMyStringContent();

                //add file item to solution
                _filepath = System.IO.Path.Combine(FolderPath, ConnName + "." + FileExtension.ToLower());
                // The connection file is written before any metadata step, so it exists even if
                // metadata retrieval fails later.
                _solutionItemDataService.AddFile(_filepath, MyStringContent, false, MainSolutionPath);

                // Metadata files live under the connection path plus ".Meta", e.g.
                // "C:\Sol\Prod.consap.Meta".
                string metaDataPath = _filepath + ".Meta";

                if (UpdateMetadataOnSave)
                {
                    ErrorMsg = System.Windows.Application.Current.FindResource("WindowAddConnSapERP.MsgBox.GetMetadata.Text") as string;

                    // Yields to the dispatcher so the status text is drawn before the synchronous
                    // metadata call blocks the UI thread.
                    await Dispatcher.Yield();

                    //Retrieve metadata from the SAP tables
                    if (MyMetadataContent == null)
                    {
                        // Called without force, so it fetches only when ConnPossible is true.
                        // Metadata already loaded by a successful TestConn is reused as is.
                        GetMetadata();
                    }
                    if (MyMetadataContent != null)
                    {
                        // An empty dictionary writes nothing and skips the repository merge, but
                        // the dialog still closes as saved.
                        if (MyMetadataContent.Count() > 0)
                        {
                            ErrorMsg = System.Windows.Application.Current.FindResource("WindowAddConnSapERP.MsgBox.WriteUnsupervisedMetadata.Text") as string;

                            await Dispatcher.Yield();

                            // Clears what is stored under metaDataPath before the current tables
                            // are written.
                            _solutionItemDataService.DeleteFiles(metaDataPath, true);
                            foreach (KeyValuePair<string, string> p in MyMetadataContent)
                            {
                                string table = p.Key;
                                string metadata = p.Value;

                                //add the unsupervised metadata for the current table
                                _solutionItemDataService.AddFile(metaDataPath, table + ".xml", metadata, false, MainSolutionPath);

                            }

                            ErrorMsg = System.Windows.Application.Current.FindResource("WindowAddConnSapERP.MsgBox.WriteDnaMlModel.Text") as string;

                            await Dispatcher.Yield();

                            // Must run after _filepath is set and the metadata files are written,
                            // because the unsupervised metadata is loaded from the solution using
                            // _filepath.
                            UpdateRepoMetadataAsNeeded();
                        }
                    }
                }

                //Return true for saving the connection
                (obj as System.Windows.Window).DialogResult = true;
                (obj as System.Windows.Window).Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the error text, so the user can correct
                // the input and save again.
                ErrorMsg = ex.Message;
                LogHelper.Error(ex);

                await Dispatcher.Yield();
            }
            finally
            {
                _saving = false;
                TestCommand.NotifyCanExecuteChanged();
            }
        }

        #endregion



        #region Private Methods


        /// <summary>
        /// Marshals UI properties into MyStringContent.
        /// </summary>
        private void UpdateMyStringContent()
        {
            // Only non-empty fields overwrite the connection info, so values already present in it
            // are kept when a field is blank.
            if (!string.IsNullOrEmpty(_serverName))
            {
                _sapERPConnection.AppServerHost = ServerName;
            }

            if (!string.IsNullOrEmpty(_systemNumber))
            {
                _sapERPConnection.SystemNumber = SystemNumber;
            }

            if (!string.IsNullOrEmpty(_client))
            {
                _sapERPConnection.Client = Client;
            }

            if (!string.IsNullOrEmpty(_language))
            {
                _sapERPConnection.Language = Language;
            }

            if (ShowUsername && !string.IsNullOrEmpty(Username))
            {
                _sapERPConnection.User = Username;
            }

            // Stores the encrypted form, so the serialized JSON does not hold the password in
            // plain text.
            if (ShowPassword && !string.IsNullOrEmpty(Password.EncryptString()))
            {
                _sapERPConnection.Password = Password.EncryptString();
            }

            if (!string.IsNullOrEmpty(Tables))
            {
                _sapERPConnection.Tables = Tables.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            if (!string.IsNullOrEmpty(FilterExpression))
            {
                _sapERPConnection.FilterExpression = FilterExpression;
            }

            // Camel-case names are used in the file. Newtonsoft matches property names
            // case-insensitively when reading, so ReadMyStringContent can map them back.
            string json = JsonConvert.SerializeObject(_sapERPConnection, Formatting.Indented, new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });

            if (json != null && json.Length > 0)
            {
                MyStringContent = json;
            }

            // Assigning Password runs its setter, which puts the plain text back into the
            // connection info for further use in memory. When the setter sees a different object,
            // it also clears ConnPossible.
            if (!string.IsNullOrEmpty(_sapERPConnection.Password.DecryptString().EncryptString()))
            {
                Password = _sapERPConnection.Password.DecryptString();
            }

        }

        /// <summary>
        /// Unmarshals MyStringContent into UI properties.
        /// </summary>
        private void ReadMyStringContent()
        {
            if (!string.IsNullOrEmpty(MyStringContent))
            {
                // Replaces the shared connection info with the saved one; the setters below then
                // write each value back into this new object.
                _sapERPConnection = JsonConvert.DeserializeObject<SAPConnectionInfo>(MyStringContent);

                if (_sapERPConnection != null)
                {
                    if (!string.IsNullOrEmpty(_sapERPConnection.AppServerHost))
                    {
                        ServerName = _sapERPConnection.AppServerHost;
                    }

                    if (!string.IsNullOrEmpty(_sapERPConnection.SystemNumber))
                    {
                        SystemNumber = _sapERPConnection.SystemNumber;
                    }

                    if (!string.IsNullOrEmpty(_sapERPConnection.Client))
                    {
                        Client = _sapERPConnection.Client;
                    }
                    if (!string.IsNullOrEmpty(_sapERPConnection.Language))
                    {
                        Language = _sapERPConnection.Language;
                    }

                    if (!string.IsNullOrEmpty(_sapERPConnection.User))
                    {
                        Username = _sapERPConnection.User;
                    }

                    // A stored password is decrypted and passed through the Password setter, which
                    // also refreshes the plain text in the connection info.
                    if (!string.IsNullOrEmpty(_sapERPConnection.Password.DecryptString().EncryptString()))
                    {
                        Password = _sapERPConnection.Password.DecryptString();
                    }

                    if (_sapERPConnection.Tables != null)
                    {
                        if (_sapERPConnection.Tables.Count > 0)
                        {
                            // Blank entries are dropped, the rest trimmed, and each one not
                            // already enclosed in single quotes gets quotes: [" MARA ", "'T001'"]
                            // becomes "'MARA','T001'". The Tables setter then splits this back
                            // into the list.
                            Tables = string.Join(",", _sapERPConnection.Tables.Where(x => !string.IsNullOrWhiteSpace(x))
                                             .Select(x => x.Trim())
                                             .Select(x => (!x.StartsWith("'") || !x.EndsWith("'")) ? $"'{x}'" : x));
                        }
                    }
                    else
                    {
                        // A missing table list becomes an empty string, which the setter turns
                        // into an empty list.
                        Tables = string.Empty;
                    }

                    if (!string.IsNullOrEmpty(_sapERPConnection.FilterExpression))
                    {
                        FilterExpression = _sapERPConnection.FilterExpression;
                    }

                }
            }

        }
        /// <summary>
        /// Checks if the connection can be tested
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>True if all required connection parameters are set</returns>
        private bool CanTestConn(object obj)
        {
            // Requires a name, host and system number. Username is required only when it is shown,
            // and the password only when it is shown and not null.
            if (string.IsNullOrEmpty(ConnName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(ServerName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(SystemNumber))
            {
                return false;
            }
            if (ShowUsername)
            {
                if (string.IsNullOrEmpty(Username))
                {
                    return false;
                }
            }
            if (ShowPassword)
            {
                if (Password != null)
                {
                    if (string.IsNullOrEmpty(Password.ToUnsecuredString()))
                    {
                        return false;
                    }
                }
            }
            // Checked last, so a running save blocks testing whatever the field values are.
            if (_saving)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Executed when test button was pressed.  Tests the SAP ERP connection and reads metadata.
        /// </summary>
        /// <param name="obj"></param>
        private async Task TestConn(object obj)
        {
            try
            {
                // Clears the previous result before the test starts, and the yield lets the UI
                // draw the cleared state.
                ErrorMsg = string.Empty;

                await Dispatcher.Yield();

                // A new reader is built from the current connection info, so the test always uses
                // the latest field values. GetMetadata in Save later uses this same reader.
                _sapERPConnector = new SAPTableReader(_sapERPConnection);

                string errorMsg = string.Empty;

                ErrorMsg = System.Windows.Application.Current.FindResource("WindowAddConnSapERP.MsgBox.TestConn.Text") as string;

                LogHelper.Debug(ErrorMsg);

                await Dispatcher.Yield();

                // The reader reports failure details through errorMsg, which is shown when the
                // test fails.
                if (_sapERPConnector.TestConnection(ref errorMsg))
                {
                    ErrorMsg = System.Windows.Application.Current.FindResource("WindowAddConnSapERP.MsgBox.GetMetadata.Text") as string;

                    LogHelper.Debug(ErrorMsg);

                    await Dispatcher.Yield();

                    // Forced, because ConnPossible is still false at this point and a normal call
                    // would fetch nothing.
                    GetMetadata(true);

                    if (MyMetadataContent != null)
                    {
                        LogHelper.Debug("MyMetadataContent != null");

                        // Only a non-empty result marks the connection as possible. An empty
                        // dictionary leaves ConnPossible and the status text unchanged.
                        if (MyMetadataContent.Count() > 0)
                        {
                            LogHelper.Debug($"MyMetadataContent.Count:{MyMetadataContent.Count()}");

                            ConnPossible = true;
                            ErrorMsg = string.Format(System.Windows.Application.Current.FindResource("WindowAddConnCommon.MetadataVolume.Text") as string, MyMetadataContent.Count());

                            LogHelper.Debug(ErrorMsg);

                            await Dispatcher.Yield();

                            // Re-evaluates the save button now that a test has succeeded.
                            SaveCommand.NotifyCanExecuteChanged();
                        }
                    }
                    else
                    {
                        ConnPossible = false;
                        ErrorMsg = System.Windows.Application.Current.FindResource("WindowAddConnCommon.MetadataNotExists.Text") as string;

                        LogHelper.Debug(ErrorMsg);

                        await Dispatcher.Yield();
                    }
                }
                else
                {
                    ConnPossible = false;
                    ErrorMsg = errorMsg;

                    LogHelper.Debug(ErrorMsg);
                }
            }
            catch (Exception ex)
            {
                ConnPossible = false;
                ErrorMsg = ex.Message;
                LogHelper.Error(ex);

                // Lets the save button state update after a failed test.
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Retrieves metadata from the SAP ERP tables.
        /// </summary>
        /// <param name="force">If true metadata will retrieved although connection test was not successful.</param>
        private void GetMetadata(bool force = false)
        {
            try
            {
                //retrieve the metadata
                if (_sapERPConnector != null)
                {
                    // Uses the connection type derived from FileExtension as the source category,
                    // with "SAPERP" as the fallback when that name is null.
                    string sourceCategoryName = SolutionItemType.GetConnTypeFromFileExtension(FileExtension).ToString()!=null ? SolutionItemType.GetConnTypeFromFileExtension(FileExtension).ToString() : "SAPERP";

                    if (ConnPossible)
                    {
                        LogHelper.Debug($"ConnPossbile:{ConnPossible}, ConnName:{ConnName}");

                        MyMetadataContent = _sapERPConnector.GetMetadataAsDictionary(ConnName, sourceCategoryName);
                    }
                    else
                    {
                        // Without force, nothing is fetched while ConnPossible is false, and
                        // MyMetadataContent keeps its previous value.
                        if (force)
                        {
                            LogHelper.Debug($"force:{force}, ConnName:{ConnName}");

                            MyMetadataContent = _sapERPConnector.GetMetadataAsDictionary(ConnName, sourceCategoryName);
                        }
                    }
                }
                else
                {
                    throw new Exception("_sapERPConnector is null");
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the state as "not tested, no metadata", and the message is
                // shown to the user without being rethrown.
                ConnPossible = false;
                MyMetadataContent = null;
                ErrorMsg = ex.Message;

                LogHelper.Error(ex);
            }


        }

        /// <summary>
        /// Gets this solution unsupervised metadata
        /// </summary>
        private void GetUnSupervisedMetadata()
        {
            // Loaded once and then cached in the field; later calls reuse it as long as it is not
            // blank.
            if (string.IsNullOrWhiteSpace(_unsupervisedMetadata))
            {
                _unsupervisedMetadata = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(_mainSolutionPath, _filepath);
            }
        }


        /// <summary>
        /// Update the Repo if this is a new connections, do not add deployment fragments, which will lead to a undefined repo
        /// </summary>
        private void UpdateRepoMetadataAsNeeded()
        {
            // Without a folder there is nothing to classify, so no merge happens.
            if (string.IsNullOrWhiteSpace(FolderPath))
            {
                return;
            }

            var isFolderADeploymentFragment = false;
            var isParentADeploymentComparison = false;

            DirectoryInfo di = new DirectoryInfo(FolderPath);

            // A folder name ending in ".deploy", in any case, marks a deployment fragment.
            if (di.Name.EndsWith(".deploy", StringComparison.OrdinalIgnoreCase))
            {
                isFolderADeploymentFragment = true;
            }

            var parent = di.Parent;

            // Only a deployment fragment folder names a comparison file.
            if (parent != null && isFolderADeploymentFragment)
            {
                // Builds the comparison file name from the folder stem: "Release.deploy" becomes
                // "Release" plus "." plus the comparison file extension, looked up in the parent
                // folder.
                var docName = di.Name.Substring(0, di.Name.Length - ".deploy".Length) + "." + Dormetia.Core.Models.SolutionItemType.GetFileExtensionFromItemType(Dormetia.Core.Models.SolutionItemType.ItemType.DeploymentComparison);

                if (System.IO.File.Exists(System.IO.Path.Combine(parent.FullName, docName)))
                {
                    isParentADeploymentComparison = true;
                }
            }

            // Because the comparison check runs only for .deploy folders, the merge happens
            // exactly when the folder name does not end in ".deploy".
            if (!isParentADeploymentComparison && !isFolderADeploymentFragment)
            {
                GetUnSupervisedMetadata();

                _repo.MergeRepoFromPartialUnsupervisedMetadata(_unsupervisedMetadata, false);
            }
        }
        #endregion
    }
}
