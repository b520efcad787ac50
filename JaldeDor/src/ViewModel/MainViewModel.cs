/*
 * Drives the main window. The solution path fills Files, choosing a file sets SelectedFile, and
 * opening a file adds a typed editor tab to Tabs and selects it. Build, clean and synchronize act
 * on SelectedFile and are enabled only while it is set; its setter raises CanExecuteChanged so the
 * buttons follow the selection. Connection, build and clean screens open as modal windows owned by
 * the main window, each with a new view model. The chat keeps one AzureOpenAI session, created on
 * the first send, and streams its answer into ChatOutput.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormetia.Core.Models;
using JaldeDor.LLMService;
using JaldeDor.Views;

namespace JaldeDor.ViewModel
{
    /// <summary>
    /// The main window: the open solution and its files, the editor tabs, the screens opened on a
    /// file (build, clean, synchronize, connections) and the LLM chat.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        private string _mainSolutionPath = string.Empty;
        private string? _selectedFile;
        private TabBase? _selectedTab;
        private string _chatInput = string.Empty;
        private string _chatOutput = string.Empty;
        /// <summary>
        /// Created on the first chat send and reused for every later one.
        /// </summary>
        private AzureOpenAI? _chat;

        public MainViewModel()
        {
            // Set on every construction, so This returns the last MainViewModel built.
            This = this;
            OpenSolutionCommand = new RelayCommand(OpenSolution);
            OpenFileCommand = new RelayCommand<object>(OpenFile);
            // A null parameter does nothing.
            CloseTabCommand = new RelayCommand<TabBase>(tab => { if (tab != null) Close(tab); });
            OpenLogViewerCommand = new RelayCommand(() => AddTab(new LogViewerViewModel { TabName = "Log" }));
            // Each connection screen gets a view model rooted at the solution's Sources folder and
            // blocks until it is closed.
            AddSqlServerConnectionCommand = new RelayCommand(() => ShowWindow(new AddConnSqlDatabaseWindow(), new AddConnSqlDatabaseViewModel(SourcesFolder(), SolutionItemType.ItemType.Connection)));
            AddPostgreSqlConnectionCommand = new RelayCommand(() => ShowWindow(new AddConnPostgreSqlDatabaseWindow(), new AddConnPostgreSqlDatabaseViewModel(SourcesFolder(), SolutionItemType.ItemType.Connection)));
            AddSapConnectionCommand = new RelayCommand(() => ShowWindow(new AddConnSapERPWindow(), new AddConnSapERPViewModel(SourcesFolder(), SolutionItemType.ItemType.Connection)));
            BuildFileCommand = new RelayCommand(BuildFile, () => SelectedFile != null);
            CleanCommand = new RelayCommand(Clean, () => SelectedFile != null);
            // The null-forgiving ! counts on the CanExecute condition, SelectedFile != null.
            SynchronizeCommand = new RelayCommand(() => new SynchronizeSourceWithModel(Path.GetFileName(SelectedFile!), SelectedFile!, MainSolutionPath).ShowDialog(), () => SelectedFile != null);
            SendChatCommand = new AsyncRelayCommand(SendChatAsync);
        }

        /// <summary>The main window's view model, for screens that open tabs or close them.</summary>
        public static MainViewModel This { get; private set; } = null!;

        public RelayCommand OpenSolutionCommand { get; }
        public RelayCommand<object> OpenFileCommand { get; }
        public RelayCommand<TabBase> CloseTabCommand { get; }
        public RelayCommand OpenLogViewerCommand { get; }
        public RelayCommand AddSqlServerConnectionCommand { get; }
        public RelayCommand AddPostgreSqlConnectionCommand { get; }
        public RelayCommand AddSapConnectionCommand { get; }
        public RelayCommand BuildFileCommand { get; }
        public RelayCommand CleanCommand { get; }
        public RelayCommand SynchronizeCommand { get; }
        public IAsyncRelayCommand SendChatCommand { get; }

        public ObservableCollection<string> Files { get; } = new();
        public ObservableCollection<TabBase> Tabs { get; } = new();

        public string MainSolutionPath
        {
            get => _mainSolutionPath;
            set => SetProperty(ref _mainSolutionPath, value);
        }

        public string? SelectedFile
        {
            get => _selectedFile;
            set
            {
                // SetProperty returns true only when the value changed, so reselecting the same
                // file raises no CanExecuteChanged.
                if (SetProperty(ref _selectedFile, value))
                {
                    BuildFileCommand.NotifyCanExecuteChanged();
                    CleanCommand.NotifyCanExecuteChanged();
                    SynchronizeCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public TabBase? SelectedTab
        {
            get => _selectedTab;
            set => SetProperty(ref _selectedTab, value);
        }

        public string ChatInput
        {
            get => _chatInput;
            set => SetProperty(ref _chatInput, value);
        }

        public string ChatOutput
        {
            get => _chatOutput;
            set => SetProperty(ref _chatOutput, value);
        }

        /// <summary>
        /// Removing a tab that is not in Tabs leaves the collection unchanged.
        /// </summary>
        public void Close(TabBase tab) => Tabs.Remove(tab);

        /// <summary>
        /// Lists the solution's files, leaving out the repository's own folder.
        /// </summary>
        private void OpenSolution()
        {
            // Files is cleared first, so a path that does not exist leaves an empty list rather
            // than the previous solution's files.
            Files.Clear();
            if (!Directory.Exists(MainSolutionPath))
                return;
            // Searches all subfolders. A path like C:\Sol\DnAML-Model\a.xml is left out, while
            // C:\Sol\DnAML-ModelX\a.xml stays, because the name must sit between two separators.
            // The remaining paths are sorted with the default string comparer.
            foreach (var file in Directory.EnumerateFiles(MainSolutionPath, "*", SearchOption.AllDirectories)
                         .Where(f => !f.Contains(Path.DirectorySeparatorChar + "DnAML-Model" + Path.DirectorySeparatorChar))
                         .Order())
                Files.Add(file);
        }

        /// <summary>
        /// Opens a file (a path or a SolutionItem) in the editor tab its type calls for.
        /// </summary>
        private void OpenFile(object? item)
        {
            // A SolutionItem gives its Path and a string is the path itself; anything else,
            // including null, falls back to SelectedFile.
            var path = item is SolutionItem solutionItem ? solutionItem.Path : item as string ?? SelectedFile;
            // An empty or missing path is ignored without a message.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            var content = global::Utilities.FileHelper.ReadFile(path);
            // The extension is passed without its dot, so notes.py looks up py.
            var type = SolutionItemType.GetItemTypeFromFileExtension(Path.GetExtension(path).TrimStart('.'));
            TabBase tab = type switch
            {
                // The provider comes first, so the text is parsed into the tab's tree document.
                SolutionItemType.ItemType.XML or SolutionItemType.ItemType.Metadata => new TabBaseXmlEditor { MyXmlContent = new System.Windows.Data.XmlDataProvider(), MyStringContent = content, MyFiletype = type },
                SolutionItemType.ItemType.Python => new TabBasePyEditor { MyStringContent = content, MyFiletype = type },
                _ => new TabBaseEditor { MyStringContent = content, MyFiletype = type }
            };
            // Every call creates a new tab, even for a file that already has one open.
            tab.TabName = Path.GetFileName(path);
            tab.FilePath = path;
            tab.MainSolutionPath = MainSolutionPath;
            AddTab(tab);
        }

        private void AddTab(TabBase tab)
        {
            Tabs.Add(tab);
            // Selecting the tab right after adding it brings the new editor to the front.
            SelectedTab = tab;
        }

        /// <summary>
        /// For a solution at C:\Sol this is the folder C:\Sol\Sources, with Sol and C:\Sol as the
        /// last two arguments.
        /// </summary>
        private SolutionItem SourcesFolder() =>
            new("Sources", Path.Combine(MainSolutionPath, "Sources"), SolutionItemType.ItemType.Folder, Path.GetFileName(MainSolutionPath), MainSolutionPath);

        private void BuildFile()
        {
            var vm = new BuildFileViewModel(Path.GetFileName(SelectedFile!), SelectedFile!, MainSolutionPath);
            // The candidates load without being awaited, so the window opens at once while they
            // load.
            _ = vm.LoadOutputCandidatesAsync();
            ShowWindow(new BuildFileWindow(), vm);
        }

        /// <summary>
        /// A connection file (.consql, .conpostgresql, .consap, ...) cleans its metadata folder,
        /// any other file its build folder.
        /// </summary>
        private void Clean()
        {
            var extension = Path.GetExtension(SelectedFile!).TrimStart('.');
            // A connection extension takes precedence over the general lookup. For example, consql
            // maps to Connection, while py, whose connection type is Other, takes its item type
            // from the extension.
            var type = SolutionItemType.GetConnTypeFromFileExtension(extension) != SolutionItemType.ConnType.Other
                ? SolutionItemType.ItemType.Connection
                : SolutionItemType.GetItemTypeFromFileExtension(extension);
            ShowWindow(new CleanWindow(), new CleanViewModel(Path.GetFileName(SelectedFile!), SelectedFile!, type, MainSolutionPath));
        }

        private static void ShowWindow(Window window, object viewModel)
        {
            window.DataContext = viewModel;
            // Without a running Application the window has no owner; ShowDialog blocks until the
            // user closes the window.
            window.Owner = Application.Current?.MainWindow;
            window.ShowDialog();
        }

        /// <summary>
        /// Streams the answer of the Azure OpenAI deployment named in the application settings; the
        /// session lasts as long as the window. A failure (e.g. no endpoint set) is shown in the
        /// chat output.
        /// </summary>
        private async Task SendChatAsync()
        {
            // The prompt is echoed with a > prefix before the request is sent, so it stays visible
            // even if the call fails.
            ChatOutput += $"> {ChatInput}{Environment.NewLine}";
            try
            {
                var settings = System.Configuration.ConfigurationManager.AppSettings;
                // The settings are read only when the session is first created. A missing key
                // becomes an empty string, and later changes to the settings are not picked up.
                var chat = _chat ??= new AzureOpenAI(settings["AzureOpenAIKey"] ?? string.Empty, settings["AzureOpenAIUrl"] ?? string.Empty,
                    settings["AzureOpenAIModel"] ?? string.Empty, settings["AzureOpenAIDeployment"] ?? string.Empty);
                // Each streamed part is appended as it arrives, which raises one change
                // notification per part.
                await foreach (var part in chat.ChatAsync(ChatInput))
                    ChatOutput += part;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the echoed prompt and any partial answer
                // already appended stay in the output.
                ChatOutput += "Fehler: " + ex.Message;
            }
            // Runs after success and failure alike: it ends the exchange with a line break and
            // clears the input.
            ChatOutput += Environment.NewLine;
            ChatInput = string.Empty;
        }
    }
}
