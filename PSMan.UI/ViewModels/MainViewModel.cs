/*
 * Main window view model that owns one request pipe client, a push-notification listener and a
 * service manager, builds the child view models that share them, and switches the shown page
 * through CurrentView. Navigation commands set CurrentView and then start that page's load.
 * ConnectAsync connects the pipe, asks for service status and loads the script list. Push events
 * are sent to the UI dispatcher and passed on to the log viewer, with ActiveRunCount going up on
 * each run start and down on each completion. A new script editor is created each time one opens,
 * and it reports back through OnEditorSaved.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Ipc.Commands;
using PSMan.UI.Ipc;
using PSMan.UI.Services;

namespace PSMan.UI.ViewModels;

public class MainViewModel : ObservableObject
{
    /// <summary>
    /// Request/response channel handed to every child view model and to each editor, so they all
    /// share one connection.
    /// </summary>
    private readonly PipeClient _pipe;
    /// <summary>
    /// Receives notifications that the service pushes; it is started in the constructor,
    /// independently of ConnectCommand.
    /// </summary>
    private readonly PushPipeListener _pushListener;
    /// <summary>
    /// Only Settings and Diagnostics receive this.
    /// </summary>
    private readonly ServiceManager _serviceManager;

    private bool _isConnected;
    private string _serviceStatus = "Not connected";
    /// <summary>
    /// Counted locally from push events, not taken from the service status reply.
    /// </summary>
    private int _activeRunCount;
    private ObservableObject _currentView;
    public ObservableCollection<string> ConnectionLog { get; } = new();

    public bool IsConnected
    {
        get => _isConnected;
        set => SetProperty(ref _isConnected, value);
    }

    public int ActiveRunCount
    {
        get => _activeRunCount;
        set => SetProperty(ref _activeRunCount, value);
    }

    public string ServiceStatus
    {
        get => _serviceStatus;
        set => SetProperty(ref _serviceStatus, value);
    }

    /// <summary>
    /// Appends a timestamped line to ConnectionLog on the UI thread; when Application.Current is
    /// null the message is dropped. Adding a 101st entry removes index 0, so the list never exceeds
    /// 100 lines.
    /// </summary>
    private void Log(string message)
    {
        var entry = $"[{System.DateTime.Now:HH:mm:ss.fff}] {message}";
        // UI thread may not exist yet during early init — guard
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ConnectionLog.Add(entry);
            if (ConnectionLog.Count > 100)
            {
                ConnectionLog.RemoveAt(0); // keep last 100 entries
            }
        });
    }
    /// <summary>
    /// The active page; navigation commands, the editor paths and OnEditorSaved all change it by
    /// plain assignment.
    /// </summary>
    public ObservableObject CurrentView
    {
        get => _currentView;
        set => SetProperty(ref _currentView, value);
    }

    public ScriptListViewModel ScriptList { get; }
    public LogViewerViewModel LogViewer { get; }
    public CredentialsViewModel Credentials { get; }
    public VariablesViewModel Variables { get; }
    public SettingsViewModel Settings { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public ServiceLogViewModel ServiceLog { get; }

    public IAsyncRelayCommand ConnectCommand { get; }
    public IRelayCommand ShowScriptsCommand { get; }
    public IRelayCommand ShowLogsCommand { get; }
    public IRelayCommand ShowCredentialsCommand { get; }
    public IRelayCommand ShowVariablesCommand { get; }
    public IRelayCommand ShowSettingsCommand { get; }
    public IRelayCommand ShowDiagnosticsCommand { get; }
    public IRelayCommand ShowServiceLogCommand { get; }
    public IRelayCommand NewScriptCommand { get; }
    public IRelayCommand EditScriptCommand { get; }
    public IRelayCommand ShowScriptLogsCommand { get; }

    public MainViewModel()
    {
        // Both pipe objects are given the same pipe name.
        _pipe = new PipeClient("PSManPipe");
        _pushListener = new PushPipeListener("PSManPipe");
        _serviceManager = new ServiceManager();

        ScriptList = new ScriptListViewModel(_pipe);
        LogViewer = new LogViewerViewModel(_pipe);
        Credentials = new CredentialsViewModel(_pipe);
        Variables = new VariablesViewModel(_pipe);
        Settings = new SettingsViewModel(_pipe, _serviceManager);
        Diagnostics = new DiagnosticsViewModel(_pipe, _serviceManager);
        ServiceLog = new ServiceLogViewModel(_pipe);

        // Wire push notifications → update UI live
        _pushListener.RunStarted += p => Application.Current.Dispatcher.Invoke(() =>
        {
            ActiveRunCount++;
            LogViewer.OnRunStarted(p);
        });

        _pushListener.RunCompleted += p => Application.Current.Dispatcher.Invoke(async () =>
        {
            // Guarded so a completion with no counted start leaves the count at 0 rather than -1.
            if (ActiveRunCount > 0) ActiveRunCount--;
            // The script list is refreshed before the log viewer is told of the completion.
            await ScriptList.RefreshAsync();
            LogViewer.OnRunCompleted(p);
        });

        _pushListener.LogLine += p => Application.Current.Dispatcher.Invoke(() =>
        {
            LogViewer.AppendLogLine(p);
        });

        _pushListener.RestartScheduled += p => Application.Current.Dispatcher.Invoke(() =>
        {
            LogViewer.OnRestartScheduled(p);
        });

        // Started before any connection attempt is made.
        _pushListener.Start();

        ConnectCommand = new AsyncRelayCommand(ConnectAsync);
        ShowScriptsCommand = new RelayCommand(() => CurrentView = ScriptList);
        ShowLogsCommand = new AsyncRelayCommand(async () =>
        {
            CurrentView = LogViewer;
            // Both loads stay on the UI thread, and the command observes them; run history is
            // loaded only after the script list has finished loading.
            await LogViewer.LoadScriptsAsync();
            await LogViewer.LoadRunHistoryAsync();
        });
        ShowCredentialsCommand = new RelayCommand(() =>
        {
            CurrentView = Credentials;
            // The returned task is not awaited, so the command returns as soon as the load starts.
            Credentials.RefreshAsync();
        });
        ShowVariablesCommand = new RelayCommand(() =>
        {
            CurrentView = Variables;
            Variables.RefreshAsync();
        });
        ShowSettingsCommand = new RelayCommand(() =>
        {
            CurrentView = Settings;
            Settings.LoadAsync();
        });
        ShowDiagnosticsCommand = new RelayCommand(() => CurrentView = Diagnostics);
        ShowServiceLogCommand = new RelayCommand(() =>
        {
            CurrentView = ServiceLog;
            ServiceLog.RefreshAsync();
        });
        // A null id opens a blank editor for a new script; EditScriptCommand with nothing selected
        // also passes null and so opens a blank editor too.
        NewScriptCommand = new RelayCommand(() => OpenScriptEditor(null));
        EditScriptCommand = new RelayCommand(() =>
            OpenScriptEditor(ScriptList.SelectedScript?.Id));

        // CanExecute is read from the current selection; a change of ScriptList's selection raises
        // CanExecuteChanged on this command, so the button follows it.
        ShowScriptLogsCommand = new RelayCommand(ShowScriptLogs, () => ScriptList.SelectedScript != null);
        ScriptList.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ScriptListViewModel.SelectedScript))
                ShowScriptLogsCommand.NotifyCanExecuteChanged();
        };

        // The script list is the initial page.
        CurrentView = ScriptList;
    }

    /// <summary>
    /// Status text moves from Connecting... to either Service not running, or Connected —
    /// loading... and then Connected or the no-status variant.
    /// </summary>
    private async Task ConnectAsync()
    {
        ServiceStatus = "Connecting...";
        Log("Attempting pipe connection to service...");

        // On false the method stops here, so the script list is not loaded.
        IsConnected = await _pipe.ConnectAsync(2000);

        if (!IsConnected)
        {
            ServiceStatus = "Service not running";
            Log("Connection failed — pipe not available. Is the service running?");
            return;
        }

        Log("Pipe connected. Sending service status request...");
        ServiceStatus = "Connected — loading...";

        // Immediately fetch service status so UI shows live info
        var status = await _pipe.SendAsync<ServiceStatusResponse>("service.status", null);
        // A null status is only logged; the script list is still loaded below.
        if (status == null)
        {
            ServiceStatus = "Connected (no status response)";
            Log("WARNING: pipe connected but service.status returned null. Service may still be starting.");
        }
        else
        {
            Log($"Service OK — v{status.Version}, up since {status.StartedAt:HH:mm:ss}, {status.ActiveRunCount} active run(s)");
            ServiceStatus = "Connected";
        }

        Log("Loading script list...");
        await ScriptList.RefreshAsync();
        // The count is read after the refresh has finished.
        Log($"Ready — {ScriptList.Scripts.Count} script(s) loaded.");
    }

    private void OpenScriptEditor(System.Guid? scriptId)
    {
        if (scriptId == null)
        {
            // New script: the editor is shown at once while its credentials load in the
            // background.
            var vm = new ScriptEditorViewModel(_pipe, OnEditorSaved, null);
            _ = vm.LoadCredentialsAsync();
            CurrentView = vm;
            return;
        }

        // Existing script: it is fetched first, so the editor appears only after both the script
        // and its credentials have loaded.
        _ = LoadAndOpenEditorAsync(scriptId.Value);
    }

    private async Task LoadAndOpenEditorAsync(System.Guid scriptId)
    {
        var response = await _pipe.SendAsync<GetScriptResponse>("script.get",
            new GetScriptRequest { ScriptId = scriptId });

        // If nothing comes back or the response holds no script, the current view stays as it is.
        if (response?.Script == null) return;

        var vm = new ScriptEditorViewModel(_pipe, OnEditorSaved, response.Script);
        await vm.LoadCredentialsAsync();
        CurrentView = vm;
    }

    private void ShowScriptLogs()
    {
        // Captured now, so the filter uses the script selected at click time even if the selection
        // changes during the load.
        var script = ScriptList.SelectedScript;
        if (script == null) return;

        CurrentView = LogViewer;
        // The continuation runs once the load ends, whether or not it faulted, and goes back
        // through the dispatcher before reading LogViewer.Scripts. A script missing from the
        // reloaded list leaves the filter unchanged.
        LogViewer.LoadScriptsAsync().ContinueWith(_ =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var match = LogViewer.Scripts.FirstOrDefault(s => s.Id == script.Id);
                if (match != null)
                    LogViewer.ScriptFilter = match;
            });
        });
    }

    /// <summary>
    /// Callback given to every editor. Each call returns to the script list, and only a non-null
    /// saved script triggers a refresh.
    /// </summary>
    private void OnEditorSaved(Core.Ipc.Dtos.ScriptDto? saved)
    {
        CurrentView = ScriptList;
        if (saved != null)
            _ = ScriptList.RefreshAsync();
    }
}
