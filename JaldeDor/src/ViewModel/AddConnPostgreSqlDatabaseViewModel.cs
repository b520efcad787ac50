/*
 * Backs a dialog that creates or edits a PostgreSQL connection file, keeping the connection fields
 * as bindable properties. In edit mode the constructor reads the existing file's JSON into those
 * fields through ReadMyStringContent; otherwise it starts from the connector's default metadata
 * query. Editing any connection field resets ConnPossible and re-evaluates TestCommand. TestConn
 * copies the fields into the shared _postgreDatabaseConnector, tests it and fetches metadata. Save
 * rebuilds the JSON through UpdateMyStringContent, writes the file, can write one XML file per
 * metadata entry, then may merge unsupervised metadata into the repository.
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
using OracleConnector;
using PostgreSQLConnector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Utilities;
using Utilities.Logging;
using static Dormetia.Core.Models.SolutionItemType;

namespace JaldeDor.ViewModel
{
    internal class AddConnPostgreSqlDatabaseViewModel : ObservableRecipient
    {
        #region private readonly
        /// <summary>
        /// Writes the connection file and the per-entry metadata files, and deletes the old
        /// metadata folder during Save.
        /// </summary>
        private JaldeDor.Data.SolutionItemDataService _solutionItemDataService = new SolutionItemDataService();
        /// <summary>
        /// One connector instance serves testing and metadata retrieval, so it keeps whatever
        /// server, credentials and query were pushed into it last by SetConnectionInfo and the
        /// MetaDataQuery setter.
        /// </summary>
        private PostgreSQLConnector.PostgreSQLDatabaseConnector _postgreDatabaseConnector = new PostgreSQLConnector.PostgreSQLDatabaseConnector();

        #endregion

        #region private
        /// <summary>
        /// Built at the end of the constructor from the main solution path and used only by
        /// UpdateRepoMetadataAsNeeded.
        /// </summary>
        private DnAMLRepositoryDataService? _repo;
        /// <summary>
        /// True while Save runs; CanTestConn reads it so a connection test cannot start in the
        /// middle of a save.
        /// </summary>
        private bool _saving;
        private string? _myStringContent;
        private Dictionary<string, string>? _myMetadataContent;
        private string? _connName;
        private string? _serverName;
        private string? _databaseName;
        private string _mainSolutionPath;
        private string? _userName;
        private SecureString? _passWord;
        private bool _connPossible;
        private string? _metaDataQuery;

        /// <summary>
        /// Cache for the solution's unsupervised metadata, loaded at most once per instance while
        /// it is still blank.
        /// </summary>
        private string _unsupervisedMetadata = string.Empty;
        /// <summary>
        /// Full path of the connection file written by the most recent Save;
        /// GetUnSupervisedMetadata passes it on.
        /// </summary>
        private string _filepath = string.Empty;
        #endregion
        #region public
        // Commands
        public IAsyncRelayCommand<Window> SaveCommand { get; set; }
        public ICommand CloseCommand { get; set; }
        public IAsyncRelayCommand<Window> TestCommand { get; set; }

        /// <summary>
        /// Raw JSON of the connection file: read from disk in edit mode and rebuilt from the fields
        /// by UpdateMyStringContent before each save.
        /// </summary>
        public string? MyStringContent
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
        /// Result of the connector's metadata query: Save turns each key into a file name and each
        /// value into that file's content, and TestConn reports the entry count.
        /// </summary>
        public Dictionary<string, string>? MyMetadataContent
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
        /// The name becomes the file name, and CanSave depends on it, so each change re-evaluates
        /// SaveCommand.
        /// </summary>
        public string? ConnName
        {
            get { return _connName; }
            set
            {
                if (_connName != value)
                {
                    SetProperty(ref _connName, value);
                    SaveCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Any change to server, database, port, username or password invalidates an earlier
        /// successful test by clearing ConnPossible.
        /// </summary>
        public string? ServerName
        {
            get { return _serverName; }
            set
            {
                if (_serverName != value)
                {
                    SetProperty(ref _serverName, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public string? DatabaseName
        {
            get { return _databaseName; }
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

        /// <summary>
        /// Defaults to 5432. Kept as text and converted with int.Parse in UpdateMyStringContent and
        /// SetConnectionInfo, so non-numeric text throws there; both callers catch it and show the
        /// message in ErrorMsg.
        /// </summary>
        private string? _port = "5432";
        public string? Port
        {
            get { return _port; }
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

        public string? MainSolutionPath
        {
            get { return _mainSolutionPath; }
            set
            {
                // The constructor relies on this setter having filled _mainSolutionPath before it
                // creates the repository.
                if (!Equals(_mainSolutionPath, value))
                {
                    SetProperty(ref _mainSolutionPath, value);
                }
            }
        }

        public string? Username
        {
            get { return _userName; }
            set
            {
                if (!Equals(_userName, value))
                {
                    SetProperty(ref _userName, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }

        }

        /// <summary>
        /// SecureString does not override Equals, so this comparison is by reference: assigning a
        /// new instance holding the same text still resets ConnPossible.
        /// </summary>
        [RequiredSecureString()]
        public SecureString? Password
        {
            get { return _passWord; }
            set
            {
                if (!Equals(_passWord, value))
                {
                    SetProperty(ref _passWord, value);
                    ConnPossible = false;
                    TestCommand.NotifyCanExecuteChanged();
                }
            }

        }

        /// <summary>
        /// When true, Save also fetches the metadata, writes it to disk and updates the repository.
        /// </summary>
        private bool _updateMetadataOnSave = true;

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
        /// Null or empty assignments are ignored, so the folder keeps its last non-empty value.
        /// </summary>
        private string? _folderPath = "C:\\";

        public string? FolderPath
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
        /// Lowercased whenever a file path is built, and passed to GetConnTypeFromFileExtension to
        /// pick the connection type for metadata.
        /// </summary>
        private string? _fileExtension = "conpostgresql";

        public string? FileExtension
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
        /// When false, the username is left out of the JSON, of the test requirements and of the
        /// connector; ShowPassword acts the same way for the password.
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
        /// Set to true only by TestConn after a test that returned at least one metadata entry.
        /// GetMetadata treats true as permission to query without pushing the fields into the
        /// connector again.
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
        /// Cleared in edit mode because the name is tied to the existing file name.
        /// </summary>
        private bool _connNameEnabled = true;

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
        /// Single status line for progress text, exception messages and the metadata count after a
        /// test.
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

        public string? MetaDataQuery
        {
            get { return _metaDataQuery; }
            set
            {
                if (value != _metaDataQuery)
                {
                    SetProperty(ref _metaDataQuery, value);
                    // Keeps the connector's metadata SQL identical to the query shown in the
                    // dialog.
                    _postgreDatabaseConnector.SqlToGetMetadataAsXmlString = _metaDataQuery;
                }
            }
        }
        #endregion
        public AddConnPostgreSqlDatabaseViewModel(SolutionItem SolItem, ItemType IType, bool WantToModify = false)
        {
            // Command
            SaveCommand = new AsyncRelayCommand<Window>(Save, CanSave);
            CloseCommand = new JaldeDor.Commands.RelayCommand(Cancel, CanCancel);
            TestCommand = new AsyncRelayCommand<Window>(TestConn, CanTestConn);
            // The commands are created first because the property setters below call
            // NotifyCanExecuteChanged on them.
            MainSolutionPath = SolItem.MainSolutionPath;
            // For a new connection SolItem.Path is the target folder; in edit mode it is the file
            // path and FolderPath is replaced below.
            FolderPath = SolItem.Path;
            if (WantToModify)
            {
                // If the file is empty, MyStringContent stays null and ReadMyStringContent leaves
                // the defaults in place.
                string myStringContent = FileHelper.ReadFile(SolItem.Path);
                if (!string.IsNullOrEmpty(myStringContent)) MyStringContent = myStringContent;

                // Removes the extension and its dot: Name "Prod.conpostgresql" (18 chars) with
                // FileExtension "conpostgresql" (13) gives Substring(0, 18 - 14) = "Prod".
                ConnName = SolItem.Name.Substring(0, SolItem.Name.Length - (SolItem.FileExtension.Length + 1));
                // Removes the file name and its separator, e.g. "C:\Sol\Prod.conpostgresql"
                // becomes "C:\Sol".
                FolderPath = SolItem.Path.Substring(0, (SolItem.Path.Length - SolItem.Name.Length) - 1);
                ConnNameEnabled = false;
                ReadMyStringContent();

            }
            else
            {
                // The setter writes the same value back into the connector, so dialog and
                // connector start out in step.
                MetaDataQuery = _postgreDatabaseConnector.SqlToGetMetadataAsXmlString;
            }

            // _repo is always null at this point, so the repository is built from the solution
            // path assigned above.
            if (_repo == null) _repo = new DnAMLRepositoryDataService(_mainSolutionPath);
        }


        private bool CanCancel(object obj)
        {
            return true;
        }

        /// <summary>
        /// Expects the dialog window as the command parameter.
        /// </summary>
        private void Cancel(object obj)
        {
            (obj as Window)!.Close();
        }

        /// <summary>
        /// Blocks saving while the name is empty or a file with that name already exists, e.g.
        /// FolderPath "C:\Sol" and ConnName "Prod" check "C:\Sol\Prod.conpostgresql".
        /// </summary>
        private bool CanSave(object? obj)
        {
            if (FolderPath != null)
                if (System.IO.File.Exists(FolderPath + "\\" + ConnName + "." + FileExtension!.ToLower()))
                {
                    MessageBox.Show((string)Application.Current.FindResource("WindowAddConnPostgreSqlDatabase.MsgBox.ConnExists.Text"));
                    return false;
                }
            if (string.IsNullOrEmpty(ConnName)) return false;
            return true;
        }

        /// <summary>
        /// Speichert die Konfiguration der Postgre Datenbank Verbindung in eine Datei.
        /// </summary>
        private async Task Save(object? obj)
        {
            try
            {
                // The flag and TestCommand refresh are undone in the finally block, whether the
                // save succeeds or fails.
                _saving = true;
                TestCommand.NotifyCanExecuteChanged();
                // Rebuilds the JSON so the file reflects the current fields rather than the
                // content loaded at startup.
                UpdateMyStringContent();

                _filepath = Path.Combine(FolderPath, ConnName + "." + FileExtension.ToLower());
                _solutionItemDataService.AddFile(_filepath, MyStringContent, false, MainSolutionPath, "UTF8");

                string metaDataPath = _filepath + ".Meta";

                if (UpdateMetadataOnSave)
                {
                    ErrorMsg = (string)Application.Current.FindResource("WindowAddConnPostgreSqlDatabase.MsgBox.GetMetadata.Text");
                    // Yielding lets the UI show the status text before the synchronous metadata
                    // fetch holds the thread.
                    await Dispatcher.Yield();
                    GetMetadata();
                    // With no metadata nothing is written and the repository is left untouched.
                    if (MyMetadataContent != null && MyMetadataContent.Count() > 0)
                    {
                        ErrorMsg = (string)Application.Current.FindResource("WindowAddConnPostgreSqlDatabase.MsgBox.WriteUnsupervisedMetadata.Text");
                        await Dispatcher.Yield();
                        // Deleting first stops files from an earlier metadata set surviving next
                        // to the new ones.
                        _solutionItemDataService.DeleteFiles(metaDataPath, true); // Metadaten der alten Verbindung löschen, falls sie noch existieren. Diese würden sonst evtl. bleiben.
                        foreach (var item in MyMetadataContent)
                        {
                            var MetaDataName = item.Key;
                            var MetaDataContent = item.Value;
                            _solutionItemDataService.AddFile(metaDataPath + "\\" + MetaDataName + ".xml", MetaDataContent, false, MainSolutionPath, "UTF8");
                        }
                        ErrorMsg = (string)Application.Current.FindResource("WindowAddConnPostgreSqlDatabase.MsgBox.WriteDnaMlModel.Text");
                        await Dispatcher.Yield();
                        // Runs only after the metadata files are written.
                        UpdateRepoMetadataAsNeeded();
                    }
                }

                // The dialog closes with a positive result only after every step above succeeds;
                // an exception leaves it open and shows the message.
                var win = obj as Window;
                win!.DialogResult = true;
                win.Close();
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message;
                LogHelper.Error(e);
                await Dispatcher.Yield();
            }
            finally
            {
                _saving = false;
                TestCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Erstellt die Connection nach den Angegebenen Parametern neu.
        /// </summary>
        private void UpdateMyStringContent()
        {
            // Builds the connection object from the fields; each empty field keeps the object's
            // default value.
            var MyDbConnecktInfo = new PostgreSQLConnectionInfo();
            if (!string.IsNullOrEmpty(ServerName)) MyDbConnecktInfo.Server = ServerName;
            if (!string.IsNullOrEmpty(DatabaseName)) MyDbConnecktInfo.Database = DatabaseName;

            if (!string.IsNullOrEmpty(Port)) { int num = int.Parse(Port); MyDbConnecktInfo.Port = num; }
            if (ShowUsername && !string.IsNullOrEmpty(Username)) MyDbConnecktInfo.Username = Username;
            if (ShowPassword && !string.IsNullOrEmpty(Password.EncryptString())) MyDbConnecktInfo.Password = Password.EncryptString();
            if (!string.IsNullOrEmpty(MetaDataQuery)) MyDbConnecktInfo.MetaDataQuery = MetaDataQuery;
            // Serialized as indented camelCase JSON. ReadMyStringContent deserializes without that
            // resolver, which still works because Newtonsoft matches property names
            // case-insensitively by default.
            var myStringContent = JsonConvert.SerializeObject(MyDbConnecktInfo, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            if (myStringContent != null && !string.IsNullOrEmpty(myStringContent)) MyStringContent = myStringContent;
            if (!string.IsNullOrEmpty(MyDbConnecktInfo.Password.DecryptString().EncryptString())) Password = MyDbConnecktInfo.Password.DecryptString();
        }

        /// <summary>
        /// Konfigurationsdaten der Postgre Datenbank aus Content entnehmen und in GUI laden.
        /// </summary>
        private void ReadMyStringContent()
        {
            // Sets only the fields that have stored values, so a missing or zero port keeps 5432
            // and a missing query falls back to the connector's default. The setters used here
            // clear ConnPossible, so an edited connection starts untested.
            var MyDbConnecktInfo = new PostgreSQLConnectionInfo();
            if (!string.IsNullOrEmpty(MyStringContent))
            {
                MyDbConnecktInfo = JsonConvert.DeserializeObject<PostgreSQLConnectionInfo>(MyStringContent);
                if (MyDbConnecktInfo != null)
                {
                    if (!string.IsNullOrEmpty(MyDbConnecktInfo.Server)) ServerName = MyDbConnecktInfo.Server;
                    if (!string.IsNullOrEmpty(MyDbConnecktInfo.Database)) DatabaseName = MyDbConnecktInfo.Database;

                    if (MyDbConnecktInfo.Port > 0) Port = MyDbConnecktInfo.Port.ToString();
                    if (!string.IsNullOrEmpty(MyDbConnecktInfo.Username)) Username = MyDbConnecktInfo.Username;
                    if (!string.IsNullOrEmpty(MyDbConnecktInfo.Password.DecryptString().EncryptString())) Password = MyDbConnecktInfo.Password.DecryptString();
                    if (!string.IsNullOrEmpty(MyDbConnecktInfo.MetaDataQuery))
                    {
                        MetaDataQuery = MyDbConnecktInfo.MetaDataQuery;
                    }
                    else
                    {
                        MetaDataQuery = _postgreDatabaseConnector.SqlToGetMetadataAsXmlString;
                    }
                }
            }
        }
        /// <summary>
        /// Requires name, server, database and port, plus a username when it is shown; a non-null
        /// password must not be empty when shown. A running save disables the test.
        /// </summary>
        private bool CanTestConn(object obj)
        {
            if (string.IsNullOrEmpty(ConnName)) return false;
            if (string.IsNullOrEmpty(ServerName)) return false;
            if (string.IsNullOrEmpty(DatabaseName)) return false;
            if (string.IsNullOrEmpty(Port)) return false;
            if (ShowUsername && string.IsNullOrEmpty(Username)) return false;
            if (ShowPassword && Password != null && string.IsNullOrEmpty(Password.ToUnsecuredString())) return false;
            if (_saving) return false;
            return true;
        }

        /// <summary>
        /// Pushes the fields into the connector, tests it, then forces a metadata fetch. A result
        /// with at least one entry sets ConnPossible and reports the count; a null result clears
        /// it; an empty dictionary leaves ConnPossible unchanged and the testing message in place.
        /// </summary>
        private async Task TestConn(object obj)
        {
            try
            {
                ErrorMsg = string.Empty;
                await Dispatcher.Yield();
                SetConnectionInfo();
                string error = string.Empty;
                ErrorMsg = (string)Application.Current.FindResource("WindowAddConnPostgreSqlDatabase.MsgBox.TestConn.Text");
                LogHelper.Info(ErrorMsg);
                await Dispatcher.Yield();
                // On failure, TestConnection writes its reason into error through the ref
                // parameter, and that text becomes ErrorMsg.
                if (_postgreDatabaseConnector.TestConnection(ref error))
                {
                    // force is needed because the field changes before a test have cleared
                    // ConnPossible, and SetConnectionInfo has already been called above.
                    GetMetadata(true);
                    if (MyMetadataContent != null)
                    {
                        if (MyMetadataContent.Count() > 0)
                        {
                            ConnPossible = true;
                            ErrorMsg = String.Format((String)Application.Current.FindResource("WindowAddConnCommon.MetadataVolume.Text"), (MyMetadataContent.Count()));
                            await Dispatcher.Yield();
                            // CanSave does not read ConnPossible; this refresh only makes
                            // SaveCommand check the name and file again.
                            SaveCommand.NotifyCanExecuteChanged();
                        }
                    }
                    else
                    {
                        ConnPossible = false;
                        ErrorMsg = (string)Application.Current.FindResource("WindowAddConnCommon.MetadataNotExists.Text"); ;
                        await Dispatcher.Yield();
                        return;
                    }

                }
                else
                {
                    ConnPossible = false;
                    ErrorMsg = error;
                }
            }
            catch (Exception e)
            {
                LogHelper.Error(e);
                ConnPossible = false;
                ErrorMsg = e.Message;
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Server and database are always copied. Port, username and password are copied only when
        /// present and enabled, so otherwise the connector keeps their earlier values. Rethrows any
        /// exception, e.g. from a non-numeric port.
        /// </summary>
        private void SetConnectionInfo()
        {
            try
            {
                _postgreDatabaseConnector.Server = ServerName;
                _postgreDatabaseConnector.Database = DatabaseName;
                if (!string.IsNullOrEmpty(Port)) { int num = int.Parse(Port); _postgreDatabaseConnector.Port = num; }
                if (ShowUsername && !string.IsNullOrEmpty(Username)) _postgreDatabaseConnector.Username = Username;
                if (ShowPassword && Password != null && !string.IsNullOrEmpty(Password.ToUnsecuredString())) _postgreDatabaseConnector.Password = Password.ToUnsecuredString();
                return;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Chooses how to fetch. If the connector is connected or a test succeeded, it fetches
        /// directly. Otherwise, without force, it pushes the fields first, as a save without a
        /// prior test does. With force, it fetches without pushing, relying on the caller having
        /// done that.
        /// </summary>
        private void GetMetadata(bool force = false)
        {
            if (_postgreDatabaseConnector != null)
            {

                // The connection type derived from the file extension is passed with ConnName to
                // label the metadata.
                string connectionType = GetConnTypeFromFileExtension(FileExtension).ToString() ?? "PostgreSql";
                // Makes sure both property and connector have a query before fetching.
                if (string.IsNullOrEmpty(MetaDataQuery)) MetaDataQuery = _postgreDatabaseConnector.SqlToGetMetadataAsXmlString;

                if (_postgreDatabaseConnector.IsConnected || ConnPossible)
                {
                    MyMetadataContent = _postgreDatabaseConnector.GetMetadataAsDictionary(ConnName, connectionType);
                }
                else
                {
                    if (!_postgreDatabaseConnector.IsConnected && !force)
                    {
                        SetConnectionInfo();
                        MyMetadataContent = _postgreDatabaseConnector.GetMetadataAsDictionary(ConnName, connectionType);
                    }
                    else
                    {
                        if (force) MyMetadataContent = _postgreDatabaseConnector.GetMetadataAsDictionary(ConnName, connectionType);
                    }
                }

            }
        }

        private void GetUnSupervisedMetadata()
        {
            if (string.IsNullOrWhiteSpace(_unsupervisedMetadata))
            {
                // Relies on _filepath, so this is meaningful only after Save has set it.
                _unsupervisedMetadata = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(_mainSolutionPath, _filepath);
            }
        }

        /// <summary>
        /// Merges unsupervised metadata into the repository only when the connection folder is not
        /// a deployment folder, i.e. its name does not end in ".deploy" (case-insensitive).
        /// </summary>
        private void UpdateRepoMetadataAsNeeded()
        {
            if (string.IsNullOrWhiteSpace(FolderPath)) return;

            bool isDeploy = false;
            bool comparisonFileExists = false;

            DirectoryInfo currentDirInfo = new DirectoryInfo(FolderPath!);
            if (currentDirInfo.Name.EndsWith(".deploy", StringComparison.OrdinalIgnoreCase))
            {
                isDeploy = true;
            }
            // Potential comparison file that this directory is a deploy dir for
            DirectoryInfo? parentDirInfo = currentDirInfo.Parent;
            // Only a deployment folder names a comparison file: "Target.deploy" becomes "Target"
            // plus the comparison extension.
            if (parentDirInfo != null && isDeploy)
            {
                // Build the expected file name without the ".deploy" suffix
                string comparisonFileName = currentDirInfo.Name.Substring(0, currentDirInfo.Name.Length - ".deploy".Length)
                                            + "." + GetFileExtensionFromItemType(ItemType.DeploymentComparison);
                // For "C:\Sol\Target.deploy" this checks for "C:\Sol\Target.<comparison
                // extension>".
                if (File.Exists(Path.Combine(parentDirInfo.FullName, comparisonFileName)))
                {
                    comparisonFileExists = true;
                }
            }
            // comparisonFileExists can become true only inside a deploy folder, so the merge
            // depends on the folder being a non-deploy one.
            if (!comparisonFileExists && !isDeploy)
            {
                GetUnSupervisedMetadata();
                _repo!.MergeRepoFromPartialUnsupervisedMetadata(_unsupervisedMetadata, false);
            }
        }
    }
}
