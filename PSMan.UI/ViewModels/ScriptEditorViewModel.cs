/*
 * Backs an editor that creates or edits a script definition, along with its optional trigger and
 * watched log files, by sending named commands to a service through a PipeClient. The constructor
 * copies an existing ScriptDto into the backing fields, or keeps the defaults for a new script.
 * LoadCredentialsAsync then fills the credential list and, for an existing script, the watched
 * files. SaveAsync validates, sends a create or update, and only on a non-null result goes on to
 * set or delete the trigger and sync the watched files before passing the saved DTO to the onSaved
 * callback. Watched file edits stay local until then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PSMan.Core.Enums;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Ipc.Dtos;
using PSMan.UI.Ipc;

namespace PSMan.UI.ViewModels;

public class ScriptEditorViewModel : ObservableObject
{
    private readonly PipeClient _pipe;
    /// <summary>
    /// Receives null when the user cancels and the saved DTO after a successful save; it is not
    /// called when the service returns no script.
    /// </summary>
    private readonly Action<ScriptDto?> _onSaved;

    /// <summary>
    /// Null means a new script and drives IsNewScript. SaveAsync never assigns it after a create,
    /// so IsNewScript stays true for the rest of that save.
    /// </summary>
    private Guid? _scriptId;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _filePath = string.Empty;
    private bool _isEnabled = true;
    private bool _alertOnFailure;
    private string? _alertEmailOverride;
    private int _timeoutSeconds = 300;
    private int _logRetentionDays = 90;
    private bool _disallowConcurrentExecution = true;
    private PowerShellExecutionPolicy _executionPolicy = PowerShellExecutionPolicy.RemoteSigned;
    private string? _tags;
    private Guid? _selectedCredentialId;
    private ObservableCollection<CredentialProfileSummaryDto> _credentials = new();

    private bool _hasTrigger;
    private TriggerType _triggerType;
    /// <summary>
    /// Default cron expression for a new script, also used when an existing trigger carries none.
    /// </summary>
    private string _cronExpression = "0 0 8 * * ?";
    private int _intervalSeconds = 3600;
    private DateTime? _runAt;
    private bool _triggerEnabled = true;

    private bool _autoRestart;
    private int _restartDelaySeconds = 30;

    /// <summary>
    /// Local working copy of the watched files; an entry with Id Guid.Empty has not been stored by
    /// the service yet.
    /// </summary>
    public ObservableCollection<WatchedLogFileDto> WatchedFiles { get; } = new();
    private string _newWatchedLabel = string.Empty;
    private string _newWatchedPath = string.Empty;
    private WatchedLogFileDto? _selectedWatchedFile;

    private bool _isBusy;
    private string? _validationError;

    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value); }
    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
    public bool AlertOnFailure { get => _alertOnFailure; set => SetProperty(ref _alertOnFailure, value); }
    public string? AlertEmailOverride { get => _alertEmailOverride; set => SetProperty(ref _alertEmailOverride, value); }
    public int TimeoutSeconds { get => _timeoutSeconds; set => SetProperty(ref _timeoutSeconds, value); }
    public int LogRetentionDays { get => _logRetentionDays; set => SetProperty(ref _logRetentionDays, value); }
    public bool DisallowConcurrentExecution { get => _disallowConcurrentExecution; set => SetProperty(ref _disallowConcurrentExecution, value); }
    public PowerShellExecutionPolicy ExecutionPolicy { get => _executionPolicy; set => SetProperty(ref _executionPolicy, value); }
    public string? Tags { get => _tags; set => SetProperty(ref _tags, value); }
    public Guid? SelectedCredentialId { get => _selectedCredentialId; set => SetProperty(ref _selectedCredentialId, value); }
    public ObservableCollection<CredentialProfileSummaryDto> Credentials { get => _credentials; set => SetProperty(ref _credentials, value); }

    public bool HasTrigger { get => _hasTrigger; set => SetProperty(ref _hasTrigger, value); }
    public TriggerType TriggerType { get => _triggerType; set => SetProperty(ref _triggerType, value); }
    public string CronExpression { get => _cronExpression; set => SetProperty(ref _cronExpression, value); }
    public int IntervalSeconds { get => _intervalSeconds; set => SetProperty(ref _intervalSeconds, value); }
    public DateTime? RunAt { get => _runAt; set => SetProperty(ref _runAt, value); }
    public bool TriggerEnabled { get => _triggerEnabled; set => SetProperty(ref _triggerEnabled, value); }

    public bool AutoRestart
    {
        get => _autoRestart;
        set => SetProperty(ref _autoRestart, value);
    }

    public int RestartDelaySeconds
    {
        get => _restartDelaySeconds;
        set => SetProperty(ref _restartDelaySeconds, value);
    }

    public string NewWatchedLabel
    {
        get => _newWatchedLabel;
        set
        {
            SetProperty(ref _newWatchedLabel, value);
            // The add command's can-execute predicate reads both new-entry fields, so it must be
            // re-queried on every change or the add button would keep a stale enabled state. The
            // command is null until the constructor assigns it, so these setters must not run
            // before then.
            AddWatchedFileCommand.NotifyCanExecuteChanged();
        }
    }

    public string NewWatchedPath
    {
        get => _newWatchedPath;
        set
        {
            SetProperty(ref _newWatchedPath, value);
            AddWatchedFileCommand.NotifyCanExecuteChanged();
        }
    }

    public WatchedLogFileDto? SelectedWatchedFile
    {
        get => _selectedWatchedFile;
        set => SetProperty(ref _selectedWatchedFile, value);
    }

    public IRelayCommand AddWatchedFileCommand { get; private set; } = default!;
    public IRelayCommand DeleteWatchedFileCommand { get; private set; } = default!;

    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    public string? ValidationError { get => _validationError; set => SetProperty(ref _validationError, value); }

    public bool IsNewScript => _scriptId == null;
    public string Title => IsNewScript ? "New Script" : $"Edit: {Name}";

    public IEnumerable<TriggerType> TriggerTypes => Enum.GetValues<TriggerType>();
    public IEnumerable<PowerShellExecutionPolicy> ExecutionPolicies => Enum.GetValues<PowerShellExecutionPolicy>();

    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand BrowseFileCommand { get; }
    public IRelayCommand CancelCommand { get; }

    /// <summary>
    /// Writes the backing fields directly, so no change notifications fire while the initial state
    /// is loaded. Loading credentials and watched files is left to LoadCredentialsAsync, which the
    /// caller must await separately.
    /// </summary>
    public ScriptEditorViewModel(PipeClient pipe, Action<ScriptDto?> onSaved, ScriptDto? existing = null)
    {
        _pipe = pipe;
        _onSaved = onSaved;

        if (existing != null)
        {
            _scriptId = existing.Id;
            _name = existing.Name;
            _description = existing.Description;
            _filePath = existing.FilePath;
            _isEnabled = existing.IsEnabled;
            _alertOnFailure = existing.AlertOnFailure;
            _alertEmailOverride = existing.AlertEmailOverride;
            _timeoutSeconds = existing.TimeoutSeconds;
            _logRetentionDays = existing.LogRetentionDays;
            _disallowConcurrentExecution = existing.DisallowConcurrentExecution;
            _executionPolicy = existing.ExecutionPolicy;
            _tags = existing.Tags;
            _selectedCredentialId = existing.CredentialProfileId;
            _autoRestart = existing.AutoRestart;
            _restartDelaySeconds = existing.RestartDelaySeconds;

            if (existing.Trigger != null)
            {
                _hasTrigger = true;
                _triggerType = existing.Trigger.Type;
                // When a trigger exists but lacks a cron or interval value, the defaults are kept
                // so that switching the trigger type in the editor still shows a usable value.
                _cronExpression = existing.Trigger.CronExpression ?? "0 0 8 * * ?";
                _intervalSeconds = existing.Trigger.IntervalSeconds ?? 3600;
                _runAt = existing.Trigger.RunAt;
                _triggerEnabled = existing.Trigger.IsEnabled;
            }
        }

        SaveCommand = new AsyncRelayCommand(SaveAsync);
        BrowseFileCommand = new AsyncRelayCommand(BrowseFileAsync);
        // Cancelling reuses the save callback with null, so the owner handles both outcomes in one
        // place.
        CancelCommand = new RelayCommand(() => _onSaved(null));

        AddWatchedFileCommand = new RelayCommand(
            AddWatchedFile,
            () => !string.IsNullOrWhiteSpace(NewWatchedLabel) && !string.IsNullOrWhiteSpace(NewWatchedPath));

        DeleteWatchedFileCommand = new RelayCommand<WatchedLogFileDto>(DeleteWatchedFile);
    }

    /// <summary>
    /// Rebuilds the credential list with a leading "(None)" entry, then appends whatever the
    /// service returns; a null response leaves only that entry. Watched files are fetched only when
    /// the script already has an Id, because a new script has nothing stored yet.
    /// </summary>
    public async Task LoadCredentialsAsync()
    {
        var resp = await _pipe.SendAsync<GetCredentialsResponse>("cred.list");
        Credentials.Clear();
        // Guid.Empty marks the "none" choice; SaveAsync turns it back into a null
        // CredentialProfileId.
        Credentials.Add(new CredentialProfileSummaryDto
        {
            Id = Guid.Empty,
            Name = "(None — run as service account)"
        });
        if (resp != null)
            foreach (var c in resp.Credentials)
                Credentials.Add(c);

        if (_scriptId.HasValue)
        {
            var wlResp = await _pipe.SendAsync<GetWatchedLogFilesResponse>(
                "wlog.list",
                new GetWatchedLogFilesRequest { ScriptId = _scriptId.Value });
            WatchedFiles.Clear();
            if (wlResp != null)
                foreach (var f in wlResp.Files)
                    WatchedFiles.Add(f);
        }
    }

    /// <summary>
    /// Adds a trimmed entry with Id Guid.Empty, and with ScriptId Guid.Empty for a new script, so
    /// SaveAsync treats it as unsaved. Clearing the inputs afterwards goes through the setters,
    /// which disables the add command again.
    /// </summary>
    private void AddWatchedFile()
    {
        WatchedFiles.Add(new WatchedLogFileDto
        {
            Id = Guid.Empty,
            ScriptId = _scriptId ?? Guid.Empty,
            Label = NewWatchedLabel.Trim(),
            FilePath = NewWatchedPath.Trim()
        });
        NewWatchedLabel = string.Empty;
        NewWatchedPath = string.Empty;
    }

    /// <summary>
    /// Removes only from the local list; the matching service record is deleted in SaveAsync, where
    /// its Id is missing from the current set.
    /// </summary>
    private void DeleteWatchedFile(WatchedLogFileDto? file)
    {
        if (file != null) WatchedFiles.Remove(file);
    }

    /// <summary>
    /// Runs the steps in order: validation, create or update, trigger, watched files, then the
    /// callback. A later step needs the saved script's Id, so it cannot start until the create or
    /// update has returned.
    /// </summary>
    private async Task SaveAsync()
    {
        ValidationError = Validate();
        // The first validation message stops the save before any command is sent.
        if (ValidationError != null) return;

        // IsBusy is reset in the finally block, so it clears even if a pipe call throws.
        IsBusy = true;
        try
        {
            ScriptDto? saved;
            if (IsNewScript)
            {
                // For example, choosing the "(None)" entry gives SelectedCredentialId Guid.Empty,
                // which is sent as null; any other Id is passed through unchanged.
                var createResp = await _pipe.SendAsync<CreateScriptResponse>("script.create",
                    new CreateScriptRequest
                    {
                        Name = Name,
                        Description = Description,
                        FilePath = FilePath,
                        IsEnabled = IsEnabled,
                        AlertOnFailure = AlertOnFailure,
                        AlertEmailOverride = AlertEmailOverride,
                        TimeoutSeconds = TimeoutSeconds,
                        LogRetentionDays = LogRetentionDays,
                        DisallowConcurrentExecution = DisallowConcurrentExecution,
                        ExecutionPolicy = ExecutionPolicy,
                        Tags = Tags,
                        CredentialProfileId = SelectedCredentialId == Guid.Empty ? null : SelectedCredentialId,
                        AutoRestart = AutoRestart,
                        RestartDelaySeconds = RestartDelaySeconds
                    });
                saved = createResp?.Script;
            }
            else
            {
                var updateResp = await _pipe.SendAsync<UpdateScriptResponse>("script.update",
                    new UpdateScriptRequest
                    {
                        ScriptId = _scriptId!.Value,
                        Name = Name,
                        Description = Description,
                        FilePath = FilePath,
                        IsEnabled = IsEnabled,
                        AlertOnFailure = AlertOnFailure,
                        AlertEmailOverride = AlertEmailOverride,
                        TimeoutSeconds = TimeoutSeconds,
                        LogRetentionDays = LogRetentionDays,
                        DisallowConcurrentExecution = DisallowConcurrentExecution,
                        ExecutionPolicy = ExecutionPolicy,
                        Tags = Tags,
                        CredentialProfileId = SelectedCredentialId == Guid.Empty ? null : SelectedCredentialId,
                        AutoRestart = AutoRestart,
                        RestartDelaySeconds = RestartDelaySeconds
                    });
                saved = updateResp?.Script;
            }

            // A null response, or a response without a script, leaves the editor open with this
            // message, and none of the trigger or watched file steps run.
            if (saved == null)
            {
                ValidationError = "Save failed — the service returned an error. Check the Service Log for details.";
                return;
            }

            // Save or delete trigger
            if (saved != null && HasTrigger)
            {
                // Only the field that matches the chosen type is sent, and the others are null.
                // For example, Interval with 3600 sends IntervalSeconds 3600, CronExpression null
                // and RunAt null.
                await _pipe.SendRawAsync("trigger.set", new SetTriggerRequest
                {
                    ScriptId = saved.Id,
                    Type = TriggerType,
                    CronExpression = TriggerType == TriggerType.Cron ? CronExpression : null,
                    IntervalSeconds = TriggerType == TriggerType.Interval ? IntervalSeconds : null,
                    RunAt = TriggerType == TriggerType.OneShot ? RunAt : null,
                    IsEnabled = TriggerEnabled
                });
            }
            else if (saved != null && !HasTrigger && _scriptId != null)
            {
                // Deleting happens only for an existing script, since a newly created one cannot
                // yet have a stored trigger.
                await _pipe.SendRawAsync("trigger.delete", new DeleteTriggerRequest { ScriptId = saved.Id });
            }

            // Sync watched log files
            if (saved != null)
            {
                // The service's current list is the baseline for working out which watched files
                // to delete.
                var existing = await _pipe.SendAsync<GetWatchedLogFilesResponse>(
                    "wlog.list", new GetWatchedLogFilesRequest { ScriptId = saved.Id });

                // For a new script, files the service already reports are merged in by FilePath,
                // so that their Ids appear in the current set and the delete step below keeps
                // them.
                if (IsNewScript && existing?.Files != null)
                {
                    foreach (var serverFile in existing.Files)
                        if (WatchedFiles.All(w => w.FilePath != serverFile.FilePath))
                            WatchedFiles.Add(serverFile);
                }

                // A null response gives an empty set, which means nothing is deleted.
                var existingIds = existing?.Files.Select(f => f.Id).ToHashSet() ?? new HashSet<Guid>();
                // Unsaved entries (Id Guid.Empty) are excluded. For example, if the service has A
                // and B, and the user removed B and added C, then existing is {A,B}, current is
                // {A}, and only B is deleted.
                var currentIds = WatchedFiles.Where(f => f.Id != Guid.Empty).Select(f => f.Id).ToHashSet();

                // Delete removed files
                foreach (var removedId in existingIds.Except(currentIds))
                    await _pipe.SendRawAsync("wlog.delete", new DeleteWatchedLogFileRequest { Id = removedId });

                // Upsert all current files
                foreach (var file in WatchedFiles)
                    await _pipe.SendRawAsync("wlog.set", new SetWatchedLogFileRequest
                    {
                        Id = file.Id,
                        ScriptId = saved.Id,
                        Label = file.Label,
                        FilePath = file.FilePath
                    });
            }

            // The callback runs only after every follow-up command has been awaited.
            _onSaved(saved);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The dialog is modal and synchronous; the method is async only to fit the command type.
    /// </summary>
    private async Task BrowseFileAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select PowerShell Script",
            Filter = "PowerShell Scripts (*.ps1)|*.ps1|All Files (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, so only an explicit true (a file was chosen)
        // replaces FilePath; cancelling keeps the current path.
        if (dlg.ShowDialog() == true)
            FilePath = dlg.FileName;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when everything passes. The trigger rules
    /// apply only when HasTrigger is set and the type matches.
    /// </summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
            return "Script name is required.";
        if (string.IsNullOrWhiteSpace(FilePath))
            return "Script file path is required.";
        // The check runs against the file system of the machine running this editor.
        if (!File.Exists(FilePath))
            return $"File not found: {FilePath}";
        if (HasTrigger && TriggerType == TriggerType.Cron && string.IsNullOrWhiteSpace(CronExpression))
            return "Cron expression is required.";
        // For example, an interval of 9 is rejected and 10 is accepted.
        if (HasTrigger && TriggerType == TriggerType.Interval && IntervalSeconds < 10)
            return "Interval must be at least 10 seconds.";
        return null;
    }
}
