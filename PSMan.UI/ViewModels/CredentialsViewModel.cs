/*
 * Holds the credential summaries fetched over a PipeClient, the selected entry, and a form whose
 * fields BeginNew or BeginEdit fill and SaveAsync sends. Each command sends a named request such
 * as cred.list or cred.update. Save and delete then reload the list through RefreshAsync.
 * _isNewCredential is set when a form opens and decides whether saving creates or updates, so the
 * form must be opened through NewCommand or EditCommand before SaveCommand runs. Edit, test and
 * delete are enabled only while Selected is non-null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Ipc.Commands;
using PSMan.UI.Ipc;

namespace PSMan.UI.ViewModels;

public partial class CredentialsViewModel : ObservableObject
{
    private readonly PipeClient _pipe;

    [ObservableProperty]
    private ObservableCollection<CredentialProfileSummaryDto> _credentials = new();

    private CredentialProfileSummaryDto? _selected;
    /// <summary>
    /// The setter re-raises CanExecute on the three selection-bound commands, so buttons bound to
    /// them enable or disable as the selection changes.
    /// </summary>
    public CredentialProfileSummaryDto? Selected
    {
        get => _selected;
        set
        {
            SetProperty(ref _selected, value);
            EditCommand.NotifyCanExecuteChanged();
            TestCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Editable fields for the new/edit form.</summary>
    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editDomain = string.Empty;

    [ObservableProperty]
    private string _editUsername = string.Empty;

    [ObservableProperty]
    private string _editPassword = string.Empty;

    /// <summary>
    /// Only the update request carries this flag, next to Password; BeginEdit starts it false and
    /// BeginNew starts it true.
    /// </summary>
    private bool _changePassword;
    public bool ChangePassword
    {
        get => _changePassword;
        set => SetProperty(ref _changePassword, value);
    }

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    private string _statusMessage;
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// True after BeginNew and false after BeginEdit; SaveAsync reads it to choose between
    /// cred.create and cred.update.
    /// </summary>
    private bool _isNewCredential;

    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IRelayCommand EditCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand TestCommand { get; }
    public IRelayCommand CancelEditCommand { get; }

    public CredentialsViewModel(PipeClient pipe)
    {
        _pipe = pipe;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        NewCommand = new RelayCommand(BeginNew);
        EditCommand = new RelayCommand(BeginEdit, () => Selected is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => Selected is not null);
        TestCommand = new AsyncRelayCommand(TestAsync, () => Selected is not null);
        CancelEditCommand = new RelayCommand(CancelEdit);
    }

    public async Task RefreshAsync()
    {
        // A null response leaves the list empty, because Clear runs before the null check.
        var resp = await _pipe.SendAsync<GetCredentialsResponse>("cred.list", null);
        Credentials.Clear();
        if (resp is not null)
        {
            foreach (var c in resp.Credentials)
                Credentials.Add(c);
        }
    }

    private void BeginNew()
    {
        _isNewCredential = true;
        EditName = EditDomain = EditUsername = EditPassword = string.Empty;
        ChangePassword = true; // always require password on new
        IsEditing = true;
    }

    private void BeginEdit()
    {
        // Repeats the CanExecute condition so a direct call with no selection does nothing.
        if (Selected is null) return;
        _isNewCredential = false;
        EditName = Selected.Name;
        EditDomain = Selected.Domain;
        EditUsername = Selected.Username;
        EditPassword = string.Empty;
        ChangePassword = false;
        IsEditing = true;
    }

    private async Task SaveAsync()
    {
        if (_isNewCredential)
        {
            await _pipe.SendRawAsync("cred.create", new CreateCredentialRequest
            {
                Name = EditName, Domain = EditDomain, Username = EditUsername, Password = EditPassword
            });
        }
        else if (Selected is not null)
        {
            await _pipe.SendRawAsync("cred.update", new UpdateCredentialRequest
            {
                CredentialId = Selected.Id, Name = EditName, Domain = EditDomain,
                Username = EditUsername, Password = EditPassword, ChangePassword = ChangePassword
            });
        }
        // Runs in both branches, and also when editing with no selection, in which case no request
        // was sent.
        IsEditing = false;
        await RefreshAsync();
    }

    private async Task DeleteAsync()
    {
        if (Selected is null) return;
        await _pipe.SendRawAsync("cred.delete", new DeleteCredentialRequest { CredentialId = Selected.Id });
        await RefreshAsync();
    }

    private async Task TestAsync()
    {
        if (Selected is null) return;
        StatusMessage = "Testing credential...";
        var res = await _pipe.SendAsync<TestCredentialResponse>("cred.test", new TestCredentialRequest { CredentialId = Selected.Id });
        // Success must be exactly true; a null response or false shows the failure text, with
        // "unknown error" when no reason came back.
        StatusMessage = res?.Success == true
            ? $"✓ Credential OK for {Selected.Username}"
            : $"✗ Failed: {res?.FailureReason ?? "unknown error"}";
    }

    /// <summary>
    /// Closes the form without sending anything; the edit fields keep their values until the next
    /// BeginNew or BeginEdit.
    /// </summary>
    private void CancelEdit() => IsEditing = false;
}
