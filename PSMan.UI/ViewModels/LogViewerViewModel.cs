/*
 * Holds the state behind the log viewer and loads it over PipeClient with requests such as
 * run.history, run.get and wlog.list. Selection drives a loading chain. Setting ScriptFilter
 * reloads Runs and WatchedFiles. Setting SelectedRun clears LiveLines and reloads Streams, and
 * loading Streams selects the first stream, which loads its Lines. The setters start these loads
 * without awaiting them. The On... methods and AppendLogLine take pushes from the service and
 * change bound collections directly, so they are called on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Enums;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Ipc.Dtos;
using PSMan.UI.Ipc;

namespace PSMan.UI.ViewModels
{
    /// <summary>
    /// View model for the log viewer: the run history of one script or of all of them, the streams
    /// and lines of the chosen run, the lines a running run pushes, and the chosen script's watched
    /// log files.
    /// </summary>
    public class LogViewerViewModel : ObservableObject
    {
        // ── Fields ────────────────────────────────────────────────────────────
        private readonly PipeClient  _pipe;
        /// <summary>
        /// A null _scriptFilter and the entry with Guid.Empty both mean all scripts in
        /// LoadRunHistoryAsync and Shows; LoadWatchedFilesAsync treats both as no script and lists
        /// nothing.
        /// </summary>
        private ScriptSummaryDto?    _scriptFilter;
        private ScriptRunSummaryDto? _selectedRun;
        private RunLogStreamDto?     _selectedStream;
        private WatchedLogFileDto?   _selectedWatchedFile;
        private string               _statusMessage = string.Empty;

        // ── Collections ───────────────────────────────────────────────────────
        /// <summary>Index 0 is always the "(All scripts)" entry with Guid.Empty.</summary>
        public ObservableCollection<ScriptSummaryDto>    Scripts      { get; } = new();
        /// <summary>
        /// Runs pushed as started are inserted at index 0, above the loaded history.
        /// </summary>
        public ObservableCollection<ScriptRunSummaryDto> Runs         { get; } = new();
        public ObservableCollection<RunLogStreamDto>     Streams      { get; } = new();
        /// <summary>
        /// LoadStreamContentAsync clears and refills only Lines, so the pushed lines in LiveLines
        /// survive a change of stream.
        /// </summary>
        public ObservableCollection<string>              Lines        { get; } = new();
        /// <summary>Lines pushed for the selected run while it runs.</summary>
        public ObservableCollection<string>              LiveLines    { get; } = new();
        /// <summary>
        /// WatchedFiles is filled only when a single script is chosen; WatchedLines holds the lines
        /// read from SelectedWatchedFile.
        /// </summary>
        public ObservableCollection<WatchedLogFileDto>   WatchedFiles { get; } = new();
        public ObservableCollection<string>              WatchedLines { get; } = new();

        // ── Properties ────────────────────────────────────────────────────────
        public ScriptSummaryDto? ScriptFilter
        {
            get => _scriptFilter;
            set
            {
                // SetProperty returns false for an equal value, so choosing the same script again
                // reloads nothing.
                if (!SetProperty(ref _scriptFilter, value)) return;
                // Both loads start without being awaited, so they run side by side and can finish
                // in either order.
                _ = LoadRunHistoryAsync();
                _ = LoadWatchedFilesAsync();
            }
        }

        public ScriptRunSummaryDto? SelectedRun
        {
            get => _selectedRun;
            set
            {
                if (!SetProperty(ref _selectedRun, value)) return;
                // The CanExecute of the cancel command reads SelectedRun.Status, so it must be
                // re-queried on every change of selection.
                CancelRunCommand.NotifyCanExecuteChanged();
                // Pushed lines belong to a single run, so they are cleared before the new run's
                // streams load.
                LiveLines.Clear();
                _ = LoadStreamsAsync();
            }
        }

        public RunLogStreamDto? SelectedStream
        {
            get => _selectedStream;
            set
            {
                if (SetProperty(ref _selectedStream, value)) _ = LoadStreamContentAsync();
            }
        }

        public WatchedLogFileDto? SelectedWatchedFile
        {
            get => _selectedWatchedFile;
            set
            {
                if (SetProperty(ref _selectedWatchedFile, value)) _ = ReadWatchedFileAsync();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // ── Commands ──────────────────────────────────────────────────────────
        public IAsyncRelayCommand RefreshCommand          { get; }
        public IAsyncRelayCommand CancelRunCommand        { get; }
        public IAsyncRelayCommand RefreshWatchedFileCommand { get; }

        // ── Constructor ───────────────────────────────────────────────────────
        public LogViewerViewModel(PipeClient pipe)
        {
            _pipe = pipe;

            RefreshCommand            = new AsyncRelayCommand(LoadRunHistoryAsync);
            // Cancel is enabled only for a Pending or Running run; a null SelectedRun gives a null
            // Status, which matches neither pattern.
            CancelRunCommand          = new AsyncRelayCommand(CancelRunAsync,
                () => SelectedRun?.Status is RunStatus.Pending or RunStatus.Running);
            RefreshWatchedFileCommand = new AsyncRelayCommand(ReadWatchedFileAsync);
        }

        // ── Load ──────────────────────────────────────────────────────────────
        /// <summary>Rebuilds the script choice and keeps the chosen script when it still exists.</summary>
        public async Task LoadScriptsAsync()
        {
            var resp     = await _pipe.SendAsync<GetScriptsResponse>("script.list");
            // The id is read before Scripts is cleared, because clearing can null _scriptFilter
            // through the binding; with no filter the id is Guid.Empty, which later finds the
            // "(All scripts)" entry.
            var keepId   = _scriptFilter?.Id ?? Guid.Empty;
            Scripts.Clear();
            Scripts.Add(new ScriptSummaryDto { Id = Guid.Empty, Name = "(All scripts)" });
            // A null response still leaves the "(All scripts)" entry, so the list is never empty.
            if (resp is not null)
                foreach (var s in resp.Scripts) Scripts.Add(s);
            // If the kept script no longer exists, the choice falls back to index 0, the "(All
            // scripts)" entry.
            var keep = Scripts.FirstOrDefault(s => s.Id == keepId) ?? Scripts[0];
            // Clearing Scripts makes the bound ComboBox write null into ScriptFilter, so the kept
            // script goes back through the setter, which reloads its history and watched log files.
            ScriptFilter = keep;
        }

        public async Task LoadRunHistoryAsync()
        {
            // The "(All scripts)" entry becomes a null ScriptId, so the request asks for the runs
            // of every script.
            var scriptId = _scriptFilter is { } f && f.Id != Guid.Empty ? f.Id : (Guid?)null;
            var resp = await _pipe.SendAsync<GetRunHistoryResponse>("run.history",
                new GetRunHistoryRequest { ScriptId = scriptId });
            Runs.Clear();
            if (resp is not null)
                foreach (var r in resp.Runs) Runs.Add(r);
            // A null response is reported as not connected; otherwise the status shows the
            // TotalCount from the response.
            StatusMessage = resp is null ? "Not connected." : $"{resp.TotalCount} run(s)";
        }

        private async Task LoadStreamsAsync()
        {
            Streams.Clear();
            Lines.Clear();
            // Streams and Lines are cleared before this check, so deselecting a run leaves nothing
            // shown.
            if (SelectedRun is null) return;
            var resp = await _pipe.SendAsync<GetRunResponse>("run.get", new GetRunRequest { RunId = SelectedRun.Id });
            if (resp?.Run is null) return;
            foreach (var s in resp.Run.LogStreams) Streams.Add(s);
            // Selecting the first stream loads its content through the SelectedStream setter; with
            // no streams this sets null, and Lines stays empty.
            SelectedStream = Streams.FirstOrDefault();
        }

        private async Task LoadStreamContentAsync()
        {
            Lines.Clear();
            if (SelectedStream is null) return;
            var resp = await _pipe.SendAsync<GetRunLogContentResponse>("run.log.content",
                new GetRunLogContentRequest { RunLogStreamId = SelectedStream.Id });
            if (resp is not null)
                foreach (var l in resp.Lines) Lines.Add(l);
        }

        private async Task LoadWatchedFilesAsync()
        {
            WatchedFiles.Clear();
            WatchedLines.Clear();
            // Watched log files belong to a single script, so for all scripts or no choice no
            // request is sent and both lists stay empty.
            if (_scriptFilter is null || _scriptFilter.Id == Guid.Empty) return;
            var resp = await _pipe.SendAsync<GetWatchedLogFilesResponse>("wlog.list",
                new GetWatchedLogFilesRequest { ScriptId = _scriptFilter.Id });
            if (resp is not null)
                foreach (var f in resp.Files) WatchedFiles.Add(f);
        }

        private async Task ReadWatchedFileAsync()
        {
            WatchedLines.Clear();
            if (SelectedWatchedFile is null) return;
            // SendRawAsync is used instead of SendAsync so that the ErrorMessage of a failed
            // request can be shown in StatusMessage.
            var resp = await _pipe.SendRawAsync("wlog.read", new ReadWatchedLogFileRequest { Id = SelectedWatchedFile.Id });
            if (!resp.Success || resp.PayloadJson is null)
            {
                StatusMessage = $"✗ {resp.ErrorMessage}";
                return;
            }
            // Default JsonSerializer options are case-sensitive, so the payload's property names
            // must match ReadWatchedLogFileResponse exactly; a null result adds no lines.
            var lines = System.Text.Json.JsonSerializer.Deserialize<ReadWatchedLogFileResponse>(resp.PayloadJson);
            foreach (var l in lines?.Lines ?? []) WatchedLines.Add(l);
        }

        private async Task CancelRunAsync()
        {
            if (SelectedRun is null) return;
            var resp = await _pipe.SendAsync<CancelRunResponse>("run.cancel", new CancelRunRequest { RunId = SelectedRun.Id });
            // Any answer other than Cancelled true is reported as not running, including a null
            // response.
            StatusMessage = resp?.Cancelled == true ? "Cancel requested." : "The run is not running.";
        }

        // ── Pushes (called on the UI thread) ──────────────────────────────────
        private bool Shows(Guid scriptId) => _scriptFilter is null || _scriptFilter.Id == Guid.Empty || _scriptFilter.Id == scriptId;

        public void OnRunStarted(PushRunStarted p)
        {
            if (!Shows(p.ScriptId)) return;
            // The start push becomes a new Running row at the top; fields the push does not carry
            // keep their defaults until OnRunCompleted fills them.
            Runs.Insert(0, new ScriptRunSummaryDto
                {
                    Id = p.RunId, ScriptId = p.ScriptId, ScriptName = p.ScriptName, Status = RunStatus.Running,
                    TriggerSource = p.TriggerSource, StartedAt = p.StartedAt
                });
        }

        public void OnRunCompleted(PushRunCompleted p)
        {
            // Runs are matched by id; a run that is not in Runs, such as one for another script
            // while a filter is set, is ignored.
            var index = Runs.ToList().FindIndex(r => r.Id == p.RunId);
            if (index < 0) return;
            // The existing row object is changed in place, then written back to the same index.
            var run = Runs[index];
            run.Status       = p.FinalStatus;
            run.CompletedAt  = p.CompletedAt;
            run.ErrorSummary = p.ErrorSummary;
            var wasSelected  = SelectedRun?.Id == p.RunId;
            // Replacing the row makes the list show the new status; the DataGrid drops the
            // replaced row from its selection, which writes null into SelectedRun.
            Runs[index] = run;
            if (wasSelected)
            {
                // By this point the grid has already written null through the SelectedRun setter,
                // so the field is restored directly and the change is announced; the command state
                // and the streams are then refreshed by hand, as the setter would do.
                _selectedRun = run;
                OnPropertyChanged(nameof(SelectedRun));
                CancelRunCommand.NotifyCanExecuteChanged();
                _ = LoadStreamsAsync();
            }
        }

        public void AppendLogLine(PushLogLine p)
        {
            // Only lines for the selected run are kept; with no run selected, every pushed line is
            // dropped.
            if (SelectedRun?.Id != p.RunId) return;
            // Example: label Disk with line text x is added as "[Disk] x"; a line with no label is
            // added as it is.
            LiveLines.Add(p.NamedLabel is null ? p.Line : $"[{p.NamedLabel}] {p.Line}");
        }

        public void OnRestartScheduled(PushRestartScheduled p)
        {
            if (!Shows(p.ScriptId)) return;
            // If the script is not in Scripts, the text of its id is shown instead of a name.
            var name = Scripts.FirstOrDefault(s => s.Id == p.ScriptId)?.Name ?? p.ScriptId.ToString();
            StatusMessage = $"{name} restarts in {p.DelaySeconds}s";
        }
    }
}
