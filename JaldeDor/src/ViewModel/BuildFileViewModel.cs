/*
 * Drives a WPF dialog that lists the planned build outputs for a path, lets the user filter and
 * select them, then builds the selected ones in parallel and reports progress.
 * LoadOutputCandidatesAsync fills the candidate collection and its filtered view from
 * BuildService, and every IsSelected change flows back through OnCandidatePropertyChanged into
 * UpdateCounts, which refreshes the counts and the commands' availability. Build uses the
 * supervised metadata composed by the repository service and runs BuildService.BuildSingleItem per
 * selected candidate, capped by the parallelism level from three mutually exclusive mode flags. It
 * may then rewrite the metadata document before closing the window. Compilation errors are written
 * to files that OpenError later opens, and the shared CancellationTokenSource lets Cancel or a
 * failing item stop the work.
 */
using JaldeDor.Data;
using Dormetia.Core.Services;
using Dormetia.Core.Models;
using JaldeDor.Utilities;
using CommunityToolkit.Mvvm.Input;
using MetadataCompiler.Exceptions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Utilities;
using Utilities.Logging;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;


namespace JaldeDor.ViewModel
{
    /// <summary>
    /// Raises PropertyChanged by hand; most setters fire only on a real change, while TotalCount,
    /// SelectedCount and CandidatesView fire on every assignment.
    /// </summary>
    public class BuildFileViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Each command receives the dialog Window as its parameter so the handler can close it.
        /// </summary>
        public IRelayCommand<Window> BuildCommand { get; set; }
        public IRelayCommand<Window> OpenErrorCommand { get; set; }
        public IRelayCommand<Window> CloseCommand { get; set; }
        public IRelayCommand SelectAllFilteredCommand { get; }
        public IRelayCommand DeselectAllFilteredCommand { get; }

        /// <summary>
        /// Built in the constructor from the main solution path; used to compose metadata, detect
        /// an old model, write error files and dispose the index.
        /// </summary>
        private DnAMLRepositoryDataService? _repo;
        private readonly ConfigDataService _configDataService = new();
        /// <summary>
        /// These four error-file fields are filled only in Build's DnamlCompilationException
        /// handler and read by OpenError; until then they stay empty.
        /// </summary>
        private string _errorDnAMLFilePath = string.Empty;
        private string _errorDnAMLFileName = string.Empty;
        private string _errorTxtFilePath = string.Empty;
        private string _errorTxtFileName = string.Empty;
        /// <summary>
        /// Parsed form of _supervisedMetadata, assigned together with it in GetSupervisedMetadata.
        /// </summary>
        private XmlDocument? _supervisedMetadataDoc;
        /// <summary>
        /// Created at field initialization so Cancel and LoadOutputCandidatesAsync have a token
        /// before any build; Build replaces it with a fresh source.
        /// </summary>
        private CancellationTokenSource? _cts = new CancellationTokenSource();
        /// <summary>
        /// Empty means not yet loaded, so GetSupervisedMetadata tries again on each call until a
        /// composition succeeds.
        /// </summary>
        private string _supervisedMetadata = string.Empty;
        private readonly BackgroundWorker worker;
        private readonly ICommand instigateWorkCommand;
        private string _mainSolutionPath = @"C:\";
        private string _path = @"C:\";
        private string _fileName = "MyFolder";
        /// <summary>
        /// Placeholder total; Build replaces it with the selected count plus one.
        /// </summary>
        private int _cntBuildItems = 100;
        private int _cntItemsBuild = 0;
        private string _errorMsg = string.Empty;
        private string _remainingTime;
        private bool _errorBtnVisible;
        /// <summary>
        /// The three mode flags are kept with at most one true by their setters; the constructor
        /// starts with automatic mode.
        /// </summary>
        private bool _isParallelismAutomatic = true;
        private bool _isParallelismSequential = false;
        private bool _isParallelismManual = false;
        /// <summary>
        /// Kept as text because it is edited as free input; UpdateParallelismLevel parses it and
        /// writes back "1" when it is not a number of at least 1.
        /// </summary>
        private string _manualParallelismValue = "4";
        /// <summary>
        /// Initial value only; the constructor overwrites it through UpdateParallelismLevel.
        /// </summary>
        private int _parallelismLevel = Environment.ProcessorCount;

        /// <summary>
        /// Single source for the view, the counts and the build selection; the view only filters it
        /// and never copies it.
        /// </summary>
        private readonly ObservableCollection<BuildOutputCandidate> _outputCandidates = new();
        private int _totalCount;
        private int _selectedCount;
        /// <summary>
        /// Stays null until a load finishes; the select and deselect commands are enabled only once
        /// it is set.
        /// </summary>
        private ICollectionView? _candidatesView;
        private string _filterText = string.Empty;

        public ICommand InstigateWorkCommand => instigateWorkCommand;
        public event PropertyChangedEventHandler? PropertyChanged;

        private bool _isLoading;
 
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public int CntBuildItems
        {
            get
            {
                return _cntBuildItems;
            }
            set
            {
                if (_cntBuildItems != value)
                {
                    _cntBuildItems = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int CntItemsBuild
        {
            get
            {
                return _cntItemsBuild;
            }
            set
            {
                if (_cntItemsBuild != value)
                {
                    _cntItemsBuild = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string RemainingTime
        {
            get
            {
                return _remainingTime;
            }
            set
            {
                if (_remainingTime != value)
                {
                    _remainingTime = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }
            set
            {
                if (_errorMsg != value)
                {
                    _errorMsg = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ErrorBtnVisible
        {
            get
            {
                return _errorBtnVisible;
            }
            set
            {
                if (_errorBtnVisible != value)
                {
                    _errorBtnVisible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Setting true clears the other two modes through their setters, which raise their own
        /// notifications, and then recomputes the level; setting false alone selects no other mode,
        /// so ParallelismLevel keeps its last value.
        /// </summary>
        public bool IsParallelismAutomatic
        {
            get => _isParallelismAutomatic;
            set
            {
                if (_isParallelismAutomatic != value)
                {
                    _isParallelismAutomatic = value;
                    if (value == true)
                    {
                        IsParallelismSequential = false;
                        IsParallelismManual = false;
                    }
                    NotifyPropertyChanged();
                    if (value == true)
                    {
                        UpdateParallelismLevel();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the automatic mode: true clears the others and forces a level of 1.
        /// </summary>
        public bool IsParallelismSequential
        {
            get => _isParallelismSequential;
            set
            {
                if (_isParallelismSequential != value)
                {
                    _isParallelismSequential = value;
                    if (value == true)
                    {
                        IsParallelismAutomatic = false;
                        IsParallelismManual = false;
                    }
                    NotifyPropertyChanged();
                    if (value == true)
                    {
                        UpdateParallelismLevel();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern: true clears the others and takes the level from ManualParallelismValue.
        /// </summary>
        public bool IsParallelismManual
        {
            get => _isParallelismManual;
            set
            {
                if (_isParallelismManual != value)
                {
                    _isParallelismManual = value;
                    if (value == true)
                    {
                        IsParallelismSequential = false;
                        IsParallelismAutomatic = false;
                    }
                    NotifyPropertyChanged();
                    if (value == true)
                    {
                        UpdateParallelismLevel();
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the level only while manual mode is active; in other modes the text is stored
        /// but has no effect until manual mode is chosen.
        /// </summary>
        public string ManualParallelismValue
        {
            get => _manualParallelismValue;
            set
            {
                if (_manualParallelismValue != value)
                {
                    _manualParallelismValue = value;
                    NotifyPropertyChanged();
                    if (_isParallelismManual == true)
                    {
                        UpdateParallelismLevel();
                    }
                }
            }
        }

        public int ParallelismLevel
        {
            get => _parallelismLevel;
            set
            {
                if (_parallelismLevel != value)
                {
                    _parallelismLevel = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public IReadOnlyCollection<BuildOutputCandidate> OutputCandidates => _outputCandidates;

        /// <summary>
        /// Null is stored as empty. The view is refreshed first, then selected items hidden by the
        /// new filter are deselected, each firing UpdateCounts through the candidate handler, and a
        /// final UpdateCounts covers the case where nothing changed.
        /// </summary>
        public string FilterText
        {
            get => _filterText;
            set
            {
                if (_filterText != value)
                {
                    _filterText = value ?? string.Empty;
                    NotifyPropertyChanged();
                    ApplyFilter();
                    DeselectNonMatchingToCurrentFilter();
                    UpdateCounts();
                }
            }
        }

        /// <summary>
        /// Counts every candidate, including those hidden by the filter.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            private set { _totalCount = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Counts only candidates that are both selected and pass the current filter.
        /// </summary>
        public int SelectedCount
        {
            get => _selectedCount;
            private set { _selectedCount = value; NotifyPropertyChanged(); }
        }

        public ICollectionView? CandidatesView
        {
            get => _candidatesView;
            // The select and deselect commands test for a non-null view, so their CanExecute is
            // re-queried whenever the view is assigned.
            private set { _candidatesView = value; NotifyPropertyChanged(); SelectAllFilteredCommand.NotifyCanExecuteChanged(); DeselectAllFilteredCommand.NotifyCanExecuteChanged(); }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    NotifyPropertyChanged();
                    // CanBuild returns false while loading, so the Build button is re-evaluated on
                    // every change.
                    BuildCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The field initializer reads an application resource, so construction needs
        /// Application.Current with this key available.
        /// </summary>
        private string _loadingMessage = (string)Application.Current.FindResource("WindowBuildFile.Msg.loading.Text");
        public string LoadingMessage
        {
            get => _loadingMessage;
            set
            {
                if (_loadingMessage != value)
                {
                    _loadingMessage = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Commands are created first because later setters and UpdateCounts call
        /// NotifyCanExecuteChanged on them. The constructor then loads the supervised metadata
        /// synchronously, blocking until the repository has composed it.
        /// </summary>
        public BuildFileViewModel(string fileName, string path, string mainSolutionPath)
        {
            BuildCommand = new RelayCommand<Window>(Build, CanBuild);
            OpenErrorCommand = new RelayCommand<Window>(OpenError, CanOpenError);
            CloseCommand = new RelayCommand<Window>(Cancel, CanCancel);
            SelectAllFilteredCommand = new RelayCommand(SelectAllFiltered, () => CandidatesView != null);
            DeselectAllFilteredCommand = new RelayCommand(DeselectAllFiltered, () => CandidatesView != null);

            _fileName = fileName;
            _path = path;
            _mainSolutionPath = mainSolutionPath;

            _repo = new DnAMLRepositoryDataService(mainSolutionPath);
            // The backing fields are written directly so the setters' cross-clearing and
            // notifications don't run before the level is computed once.
            _isParallelismAutomatic = true;
            _isParallelismSequential = false;
            _isParallelismManual = false;
            UpdateParallelismLevel();

            GetSupervisedMetadata();
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Bestimmt die gewünschte Parallelitätsstufe basierend auf den aktuellen Einstellungen.
        /// Diese Funktion aktualisiert die ParallelismLevel-Eigenschaft entsprechend den Benutzereinstellungen:
        /// - Wenn automatisch: Verwendet Anzahl Prozessoren minus 2
        /// - Wenn sequentiell: Verwendet 1
        /// - Wenn manuell: Verwendet den Wert aus der ManualParallelismValue-Eigenschaft
        /// </summary>
        private void UpdateParallelismLevel()
        {
            // Worked values: 8 processors give 6; 4 processors give 2, which is not greater than
            // 2, so the level becomes 1; 1 processor gives -1, which also becomes 1.
            if (_isParallelismAutomatic)
            {
                // Automatische Parallelität: Verwendet die Anzahl Prozessoren minus 2
                var automatic = Environment.ProcessorCount - 2;
                ParallelismLevel = (automatic > 2) ? automatic : 1; 
            }
            else if (_isParallelismSequential)
            {
                // Sequentielle Verarbeitung: Nur ein Thread
                ParallelismLevel = 1;
            }
            else if (_isParallelismManual)
            {
                // Manuelle Einstellung: Verwendet den eingegebenen Wert
                if (int.TryParse(_manualParallelismValue, out int manualValue) && manualValue >= 1)
                {
                    // Example: "6" gives 6; "0", "-3" or "abc" fall through to the else branch.
                    ParallelismLevel = manualValue;
                }
                else
                {
                    // Bei ungültiger Eingabe auf den Standardwert 1 zurücksetzen
                    _manualParallelismValue = "1";
                    // The field was written directly, so the notification is raised here to make
                    // the bound input show "1".
                    NotifyPropertyChanged(nameof(ManualParallelismValue));
                    ParallelismLevel = 1;
                }
            }
        }

        /// <summary>
        /// Runs only while the metadata string is empty and a repository exists, and waits
        /// synchronously on the async composition. On reported errors or an empty result nothing is
        /// stored, so the constructor, the load and Build each retry it.
        /// </summary>
        private void GetSupervisedMetadata()
        {
            // Load Supervised Metadata
            if (string.IsNullOrWhiteSpace(_supervisedMetadata) && _repo != null)
            {
                var tuple = _repo.ComposeMetadataXmlAsync().Result;
                if (string.IsNullOrWhiteSpace(tuple.Errors) && !string.IsNullOrWhiteSpace(tuple.Item1))
                {
                    _supervisedMetadata = tuple.Item1;
                    var xmlDoc = new XmlTransformation();
                    _supervisedMetadataDoc = xmlDoc.GetXmlDocument(_supervisedMetadata);
                }
            }
        }

        /// <summary>
        /// Optionaler Event-Handler für Behaviour OnClosing für das Window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnWindowClosing(object sender, CancelEventArgs? e)
        {
        }

        /// <summary>
        /// Signals the current token so a running load stops adding items, then closes the dialog
        /// passed as the command parameter.
        /// </summary>
        private void Cancel(object obj)
        {
            _cts.Cancel();
            (obj as Window).Close();
        }


        /// <summary>
        /// LoadOutputCandidatesAsync
        /// </summary>
        public async Task LoadOutputCandidatesAsync()
        {
            // Loads the planned outputs, fills the collection item by item, then attaches
            // selection handlers, builds the filtered view and shows any warnings. IsLoading stays
            // true throughout, which keeps Build disabled.
            try
            {
                IsLoading = true;
                LoadingMessage = (string)Application.Current.FindResource("WindowBuildFile.Msg.loading.Text");
                //Wartet bis der WPF Dispatcher alle Aufgaben zwischen dem 'ContentRendered' Ereignis und der 'Input'-Priorität bearbeitet hat.
                // ... und bietet die Möglichkeit die Last-Arbeit in einen eigenen Thread auszulagern um das WPF-Fenster nicht zu blockieren.
                await Dispatcher.Yield();

                GetSupervisedMetadata();
                // The token is captured once; if Build later replaces _cts, cancelling the new
                // source does not affect this loop.
                var ct = _cts?.Token ?? CancellationToken.None;

                // --- neue Logik: geplante Ausgaben laden und GUI aufbauen
                var (list, warnings) = await BuildService.GetPlannedOutputsAsync(
                    _path, _supervisedMetadata, ct);

                // UI leeren
                _outputCandidates.Clear();

                // Each item is added through the dispatcher, and Task.Yield lets the UI render
                // between additions; on cancellation the loop stops early and the partial list is
                // kept and shown.
                foreach (var item in list)
                {
                    if (ct.IsCancellationRequested) break;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _outputCandidates.Add(item);
                        UpdateCounts();
                    });

                    await Task.Yield();
                }
                // Events anschliessen
                AttachCandidateHandlers(_outputCandidates);

                // View direkt in ViewModel setzen
                CandidatesView = CollectionViewSource.GetDefaultView(_outputCandidates);
                // The filter is assigned after the view exists, so items added earlier are
                // filtered from this point on.
                CandidatesView.Filter = CandidateFilter;

                // 3) Warnungen / leeres Ergebnis anzeigen
                if (warnings?.Count > 0)
                {
                    // Warnings are joined one per line and the error button is shown.
                    ErrorMsg =  string.Join("\n", warnings);
                    ErrorBtnVisible = true;
                }
                else
                {
                    ErrorMsg = string.Empty;
                    ErrorBtnVisible = false;
                }

                // Recomputed after the filter is attached so SelectedCount reflects only visible
                // items.
                UpdateCounts();

                NotifyPropertyChanged(nameof(CandidatesView));

                LoadingMessage = string.Empty;
            }
            catch (Exception ex)
            {
                // On failure the loading message is left as it was and the exception text is shown
                // with the error button.
                ErrorMsg = ex.Message;
                ErrorBtnVisible = true;
            }
            finally
            {
                // Always cleared, even after an exception, which lets CanBuild enable the Build
                // command again.
                IsLoading = false;
            }
        }

        /// <summary>
        /// A blank filter shows every candidate. Otherwise the trimmed text must occur, ignoring
        /// case, in the FileName or in any root attribute rendered as "key=value"; for example,
        /// filter "type=a" matches an attribute Type with value "Abc", because "Type=Abc" contains
        /// it.
        /// </summary>
        private bool CandidateFilter(object obj)
        {
            if (obj is not BuildOutputCandidate r) return false;
            if (string.IsNullOrWhiteSpace(FilterText)) return true;
            var f = FilterText.Trim();

            if (!string.IsNullOrEmpty(r.FileName) &&
                r.FileName.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            foreach (var kv in r.RootAttributes)
            {
                if ((kv.Key + "=" + kv.Value).IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps selection limited to visible rows, so Build, which only looks at IsSelected, never
        /// includes an item the current filter hides.
        /// </summary>
        private void DeselectNonMatchingToCurrentFilter()
        {
            if (_outputCandidates.Count == 0) return;
            foreach (var r in _outputCandidates)
            {
                if (!CandidateFilter(r) && r.IsSelected) r.IsSelected = false;
            }
        }

        // Hooks auf Reaktionsereignisse  von IsSelected-Änderungen, um Anzahl Selected zu aktualisieren
        private void AttachCandidateHandlers(IEnumerable<BuildOutputCandidate> items)
        {
            foreach (var r in items)
            {
                // Each candidate's PropertyChanged is hooked so that selection changes made in the
                // UI update the counts.
                r.PropertyChanged += OnCandidatePropertyChanged;
            }
        }

        private void OnCandidatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected matters; changes to other candidate properties don't touch the
            // counts.
            if (e.PropertyName == nameof(BuildOutputCandidate.IsSelected))
                UpdateCounts();
        }

        private void ApplyFilter()
        {
            CandidatesView?.Refresh();
        }

        /// <summary>
        /// Example: 10 candidates with 4 selected, one of them hidden by the filter, give
        /// TotalCount 10 and SelectedCount 3. The command refresh at the end makes the buttons
        /// follow every count change.
        /// </summary>
        private void UpdateCounts()
        {
            TotalCount = _outputCandidates.Count;
            SelectedCount = _outputCandidates.Count(x => x.IsSelected && CandidateFilter(x));

            BuildCommand.NotifyCanExecuteChanged();
            SelectAllFilteredCommand.NotifyCanExecuteChanged();
            DeselectAllFilteredCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Affects only candidates passing the filter; each changed item fires UpdateCounts through
        /// its handler, and the final call also covers items whose handlers are not attached yet.
        /// </summary>
        private void SelectAllFiltered()
        {
            foreach (var r in _outputCandidates.Where(x => CandidateFilter(x)))
            {
                r.IsSelected = true;
            }
            UpdateCounts();
        }

        /// <summary>
        /// Mirrors SelectAllFiltered, clearing only the visible candidates.
        /// </summary>
        private void DeselectAllFiltered()
        {
            foreach (var r in _outputCandidates.Where(x => CandidateFilter(x)))
            {
                r.IsSelected = false;
            }
            UpdateCounts();
        }

        /// <summary>
        /// Runs as async void, so every failure must be caught here. Order: check the metadata and
        /// the selection, prepare the build folder, build the items in parallel, optionally rewrite
        /// the metadata, then close the window only on full success.
        /// </summary>
        private async void Build(object obj)
        {
            try
            {
                LogHelper.Info(string.Format((string)Application.Current.FindResource("WindowBuildFile.BuildingTemplate.Text"), _path));

                ErrorMsg = string.Empty;
                ErrorBtnVisible = false;

                GetSupervisedMetadata();
                // Without supervised metadata no item can be built, so the command stops here and
                // leaves the window open.
                if (string.IsNullOrWhiteSpace(_supervisedMetadata))
                {
                    ErrorMsg = (string)Application.Current.FindResource("WindowBuildFile.MsgNoSupervisedMetadata.Text");
                    LogHelper.Debug(ErrorMsg);
                    await Dispatcher.Yield();
                    return;
                }

                // --- filtern: nur selektierte 
                var selected = _outputCandidates.Where(c => c.IsSelected == true).ToList();
                // True only when every candidate is selected; it decides whether the selected
                // names are passed to EnsureBuildFolderExists.
                var isAll = selected.Count == _outputCandidates.Count;

                if (selected == null || selected.Count == 0)
                {
                    ErrorMsg = (string)Application.Current.FindResource("WindowBuildFile.MsgNoBuildFile.Text");
                    LogHelper.Debug(ErrorMsg);
                    await Dispatcher.Yield();
                    return;
                }

                // Lazily enumerated names of the selected candidates, with blank names dropped.
                var excludes = selected
                .Select(s => s.FileName)
                .Where(n => !string.IsNullOrWhiteSpace(n));

                var stopwatch = Stopwatch.StartNew();
                // Example: 5 selected items give a total of 6; the parallel phase reaches at most
                // 5, and the sixth step counts only if the metadata update runs.
                CntBuildItems = selected.Count + 1; //+1 for supervised metadata
                CntItemsBuild = 0;
                // Shows the chosen parallelism level, and the two-second delay below keeps this
                // message on screen before work starts.
                ErrorMsg = string.Format((string)Application.Current.FindResource("WindowBuildFile.MsgBuildFile.Text"), ParallelismLevel);
                LogHelper.Debug(ErrorMsg);
                await Dispatcher.Yield();
                await Task.Delay(2000);   // 2 Sek

                // A fresh source for this run, so both Cancel and a failing item signal this
                // build's token.
                _cts = new CancellationTokenSource();
                var parallelOptions = new ParallelOptions 
                        { MaxDegreeOfParallelism = ParallelismLevel, CancellationToken = _cts.Token };
                var builtCount = 0;

                try
                {
                    _ = Application.Current.Dispatcher;

                    // 1) Solution-Verzeichnis sicherstellen...
                    BuildService.EnsureBuildFolderExists(BuildService.GetBuildFolder(_path), isAll, isAll ? null : excludes);

                    // 2) ...und danach parallel bauen:
                    await Parallel.ForEachAsync(selected, parallelOptions, async (candidate, token) =>
                    {
                        // Items scheduled after a cancel return without building.
                        if (token.IsCancellationRequested) return;

                        string currentErrorName = string.Empty;

                        try
                        {
                            var xmlDoc = new global::Utilities.XmlTransformation();
                            // The item's name is read as the Id attribute of the root Object
                            // element and is kept so that an error can name the failing item.
                            var itemName = xmlDoc.ApplyXPath(candidate.SelectedMetadataXml, "string(/Object/@Id)");
                            currentErrorName = itemName;
                            await Application.Current.Dispatcher.InvokeAsync(() => { ErrorMsg = itemName; LogHelper.Debug(ErrorMsg); });

                            var buildResult = BuildService.BuildSingleItem(_path, _mainSolutionPath, candidate.SelectedMetadataXml,
                                                               _supervisedMetadata, false, _configDataService.GetBuildPyExePath(),
                                                               _configDataService.GetBuildEmptyPyWorkFolder(), _repo!);
                            // A reported error string is turned into an exception so the catch
                            // below handles it like any other failure.
                            if (buildResult.Error != null) throw new InvalidOperationException(buildResult.Error);
                            // Items finish concurrently, so the counter is incremented atomically
                            // and the returned value is captured for the dispatcher call.
                            var done = Interlocked.Increment(ref builtCount);
                            await Application.Current.Dispatcher.InvokeAsync(() => CntItemsBuild = done);

                            // Estimate: 30 s elapsed after 3 items gives 10 s per item; with a
                            // total of 6 the remaining 3 items give 30 s, shown as "00:00:30".
                            var avgPerFile = stopwatch.Elapsed.TotalSeconds / done;
                            var remainingSec = (CntBuildItems - done) * avgPerFile;
                            var remainingTimeStr = TimeSpan.FromSeconds(remainingSec).ToString(@"hh\:mm\:ss");
                            await Application.Current.Dispatcher.InvokeAsync(() => RemainingTime = remainingTimeStr);
                        }
                        catch (Exception ex)
                        {
                            // The first failure cancels the shared token so no further items
                            // start, and the two-second delay keeps its message visible.
                            _cts.Cancel();
                            await Task.Delay(2000);   // 2 Sek

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                ErrorMsg = $"Error at '{currentErrorName}': {ex.Message}";
                                // The error button stays hidden because no error files exist for
                                // this failure.
                                ErrorBtnVisible = false;
                            });
                            LogHelper.Error(ex);
                            throw ex;
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the build here without closing the window, leaving the
                    // last error message on screen.
                    LogHelper.Warn("Build process aborted due to error.");
                    return;
                }

                stopwatch.Stop();
                var elapsedTime = stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
                LogHelper.Info(string.Format((string)Application.Current.FindResource("WindowBuildFile.ElapsedTimeCodeGen.Text"), elapsedTime));

                // Build Supervised Metadata-Dokument
                if (BuildService.BuildNeedsMetadataUpdate(_path)) 
                { 
                    stopwatch = Stopwatch.StartNew();
                    ErrorMsg = (string)Application.Current.FindResource("WindowBuildFile.MsgBuildSupervisedMetadta.Text");
                    LogHelper.Debug(ErrorMsg);
                    await Dispatcher.Yield();
                    // Recreates the repository if it is missing so the composition can still run.
                    _repo ??= new DnAMLRepositoryDataService(_mainSolutionPath);

                    var (xmlFilePath, errorMessage) = await _repo.ComposeAndWriteMetadataXmlAsync();
                    // Composition errors are only logged at debug level; the build still counts as
                    // successful and the window closes.
                    if (xmlFilePath != null || errorMessage != null)
                    {
                        if (!string.IsNullOrWhiteSpace(errorMessage))
                            LogHelper.Debug("There are compilation error: " + errorMessage);
                    }
                    LogHelper.Info(string.Format((string)Application.Current.FindResource("WindowBuildFile.ElapsedTimeSupervisedMetadata.Text"), stopwatch.Elapsed.ToString(@"hh\:mm\:ss")));

                    stopwatch.Stop();
                    CntItemsBuild += 1;
                }

                ErrorMsg = string.Empty;
                ErrorBtnVisible = false;
                // The repository index is disposed before the dialog closes on success.
                _repo.DisposeIndex();

                var window = obj as Window;

                window?.Close();
            }
            catch (DnamlCompilationException ex)
            {
                // The repository writes the failing model and the error text to files; their names
                // are recorded only if the files exist, so OpenError may receive empty names.
                var (errorDnAMLFilePath, errorTxtFilePath) = await _repo.WriteDnAMLCompilationErrorFile(ex);
                _errorDnAMLFilePath = errorDnAMLFilePath;
                _errorTxtFilePath = errorTxtFilePath;

                var dnamlFileInfo = new FileInfo(_errorDnAMLFilePath);
                if (dnamlFileInfo.Exists)
                    _errorDnAMLFileName = dnamlFileInfo.Name;

                var txtFileInfo = new FileInfo(_errorTxtFilePath);
                if (txtFileInfo.Exists)
                    _errorTxtFileName = txtFileInfo.Name;

                ErrorMsg = ex.Message;
                // Only this path shows the error button, which lets OpenError open the two written
                // files.
                ErrorBtnVisible = true;
                LogHelper.Error(new Exception(ex.Message));
                await Dispatcher.Yield();
            }
            catch (Exception ex)
            {
                ErrorMsg = ex.Message;
                // Other failures hide the button because no error files were written.
                ErrorBtnVisible = false;
                LogHelper.Error(ex);
                await Dispatcher.Yield();
            }
        }

        /// <summary>
        /// Opens the recorded model file and the error text file through the main view model's open
        /// command, then closes the dialog.
        /// </summary>
        private async void OpenError(object obj)
        {
            var dnamlfile = new SolutionItem(_errorDnAMLFileName, _errorDnAMLFilePath, SolutionItemType.ItemType.Other, "", "");
            MainViewModel.This.OpenFileCommand.Execute(dnamlfile);
            var txtfile = new SolutionItem(_errorTxtFileName, _errorTxtFilePath, SolutionItemType.ItemType.Other, "", "");
            MainViewModel.This.OpenFileCommand.Execute(txtfile);
            (obj as Window).Close();
        }

        /// <summary>
        /// If an old model exists this sets the error message as a side effect and disables Build;
        /// otherwise Build is disabled only while loading. It is re-evaluated whenever IsLoading or
        /// the counts change, and an empty selection is left for Build itself to report.
        /// </summary>
        private bool CanBuild(object obj)
        {
            if (_repo != null && _repo.OldDnAMLModelExists())
            {
                ErrorMsg = Translation.TryGetResource("WindowBuildFile.MsgOldMonolithDnAMLModelExists.Text");
                return false;
            }
            return !IsLoading;
        }

        /// <summary>
        /// Always enabled, even before any error files have been written.
        /// </summary>
        private bool CanOpenError(object obj)
        {
            return true;
        }

        /// <summary>
        /// Always enabled, so the dialog can be cancelled during loading or building.
        /// </summary>
        private bool CanCancel(object obj)
        {
            return true;
        }
    }
}
