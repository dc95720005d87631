/*
 * Holds the script list and drives three async commands over a PipeClient: refresh sends
 * "script.list" and refills Scripts, run sends "script.run" for the selected script and reports in
 * StatusMessage, and delete sends "script.delete" and then refreshes. Run and delete do nothing
 * while SelectedScript is null. A DispatcherTimer started in the constructor rewrites CurrentTime
 * every second on the thread that built the view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Ipc.Dtos;
using PSMan.UI.Ipc;

namespace PSMan.UI.ViewModels
{
    public class ScriptListViewModel : ObservableObject
    {
        private readonly PipeClient _pipe;

        private ObservableCollection<ScriptSummaryDto> _scripts = new();
        public ObservableCollection<ScriptSummaryDto> Scripts
        {
            get => _scripts;
            set => SetProperty(ref _scripts, value);
        }

        private ScriptSummaryDto? _selectedScript;
        public ScriptSummaryDto? SelectedScript
        {
            get => _selectedScript;
            set => SetProperty(ref _selectedScript, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private string _statusMessage = null!;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private string _currentTime = string.Empty;
        public string CurrentTime
        {
            get => _currentTime;
            private set => SetProperty(ref _currentTime, value);
        }

        public IAsyncRelayCommand RefreshCommand { get; }
        public IAsyncRelayCommand RunNowCommand { get; }
        public IAsyncRelayCommand DeleteCommand { get; }

        public ScriptListViewModel(PipeClient pipe)
        {
            _pipe = pipe;
            // Each command wraps one of the async methods below.
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            RunNowCommand = new AsyncRelayCommand(RunNowAsync);
            DeleteCommand = new AsyncRelayCommand(DeleteAsync);

            // Live clock — refreshes every second
            UpdateClock();
            // A DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so
            // CurrentTime is set on that thread.
            var clockTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            clockTimer.Tick += (_, _) => UpdateClock();
            clockTimer.Start();
        }

        private void UpdateClock()
        {
            var now    = DateTime.Now;
            var offset = TimeZoneInfo.Local.GetUtcOffset(now);
            var sign   = offset < TimeSpan.Zero ? "-" : "+";
            // The sign is worked out separately because a custom TimeSpan format prints only the
            // magnitude; for an offset of -05:30 the format gives "05:30" and the sign gives
            // "UTC-05:30".
            CurrentTime = $"{now:yyyy-MM-dd  HH:mm:ss}  (UTC{sign}{offset:hh\\:mm})";
        }

        public async Task RefreshAsync()
        {
            IsLoading = true;
            try
            {
                var response = await _pipe.SendAsync<GetScriptsResponse>("script.list");
                // The same collection is cleared and refilled rather than replaced, so bindings
                // keep the same instance. Clearing comes before the null check, so a null response
                // leaves the list empty rather than stale.
                Scripts.Clear();
                if (response != null)
                    foreach (var s in response.Scripts)
                        Scripts.Add(s);
            }
            finally { IsLoading = false; }
        }

        private async Task RunNowAsync()
        {
            // With no selection the command does nothing. The script is kept, since a refresh or a
            // new selection during the request changes SelectedScript.
            var script = SelectedScript;
            if (script == null) return;
            StatusMessage = $"Starting {script.Name}...";
            var result = await _pipe.SendAsync<RunScriptNowResponse>("script.run",
                new RunScriptNowRequest { ScriptId = script.Id, StreamLogs = true });
            // A null result is taken as a failed start; any non-null response counts as started.
            StatusMessage = result != null ? $"{script.Name} — started" : $"{script.Name} — failed to start";
        }

        private async Task DeleteAsync()
        {
            if (SelectedScript == null) return;
            await _pipe.SendRawAsync("script.delete", new DeleteScriptRequest { ScriptId = SelectedScript.Id });
            // Refreshing refills Scripts from the service, so the deleted entry disappears from
            // the list.
            await RefreshAsync();
        }
    }
}
