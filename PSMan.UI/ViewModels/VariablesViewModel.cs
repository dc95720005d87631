/*
 * Shows global variables, the script list and the chosen script's variables, all fetched over
 * PipeClient, and sends set and delete commands from one shared edit form. RefreshAsync loads the
 * globals and then the scripts. The script list always starts with a placeholder whose Id is
 * Guid.Empty, and choosing a real script loads that script's variables. Every save or delete is
 * followed by reloading only the list it affected. Replies to set and delete are not inspected, so
 * the reloaded list is the only visible outcome. The selection setters re-evaluate the commands
 * whose predicates read those selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Enums;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Ipc.Dtos;
using PSMan.Core.Models;
using PSMan.UI.Ipc;

namespace PSMan.UI.ViewModels
{
    /// <summary>
    /// View model for the variables page: one list of global variables and, per chosen script, a
    /// list of that script's variables, sharing a single edit form whose target is set by
    /// _editingScriptVar, _isNewVariable and the ids kept when the form opens.
    /// </summary>
    public class VariablesViewModel : ObservableObject
    {
        // ── Fields ────────────────────────────────────────────────────────────
        private readonly PipeClient _pipe;
        private GlobalVariable?      _selectedGlobal;
        private ScriptSummaryDto?    _selectedScriptFilter;
        private ScriptVariable?      _selectedScriptVariable;
        private string               _editName        = string.Empty;
        private string               _editValue       = string.Empty;
        private string?              _editDescription;
        private VariableType         _editType;
        private bool                 _editEnabled     = true;
        private bool                 _isEditing;
        /// <summary>
        /// When true, SaveAsync sends a null Id so the service treats the save as a new variable.
        /// </summary>
        private bool                 _isNewVariable;
        /// <summary>
        /// Decides whether SaveAsync sends var.script.set or var.global.set, and which list it
        /// reloads afterwards.
        /// </summary>
        private bool                 _editingScriptVar;
        /// <summary>
        /// The edited variable and its script, kept when the form opens, so a selection that changes
        /// while it is open does not change what Save writes.
        /// </summary>
        private Guid?                _editingId;
        /// <summary>
        /// Read only for script variables; for global edits it keeps whatever value it last had.
        /// </summary>
        private Guid                 _editingScriptId;

        // ── Collections ───────────────────────────────────────────────────────
        public ObservableCollection<GlobalVariable>   Globals         { get; } = new();
        public ObservableCollection<ScriptSummaryDto> Scripts         { get; } = new();
        public ObservableCollection<ScriptVariable>   ScriptVariables { get; } = new();

        // ── Properties ────────────────────────────────────────────────────────
        public GlobalVariable? SelectedGlobal
        {
            get => _selectedGlobal;
            set
            {
                // SetProperty raises its event only on a real change, but the two command
                // notifications fire on every set.
                SetProperty(ref _selectedGlobal, value);
                EditCommand.NotifyCanExecuteChanged();
                DeleteCommand.NotifyCanExecuteChanged();
            }
        }

        public ScriptSummaryDto? SelectedScriptFilter
        {
            get => _selectedScriptFilter;
            set
            {
                SetProperty(ref _selectedScriptFilter, value);
                // Picking the placeholder (Id Guid.Empty) clears the list instead of asking the
                // service. A real script starts a fire-and-forget load, so the setter returns
                // before ScriptVariables is filled.
                if (value is not null && value.Id != Guid.Empty)
                    _ = LoadScriptVariablesAsync();
                else
                    ScriptVariables.Clear();
                NewScriptVarCommand.NotifyCanExecuteChanged();
            }
        }

        public ScriptVariable? SelectedScriptVariable
        {
            get => _selectedScriptVariable;
            set
            {
                SetProperty(ref _selectedScriptVariable, value);
                EditScriptVarCommand.NotifyCanExecuteChanged();
                DeleteScriptVarCommand.NotifyCanExecuteChanged();
            }
        }

        public string EditName
        {
            get => _editName;
            set => SetProperty(ref _editName, value);
        }

        public string EditValue
        {
            get => _editValue;
            set => SetProperty(ref _editValue, value);
        }

        public string? EditDescription
        {
            get => _editDescription;
            set => SetProperty(ref _editDescription, value);
        }

        public VariableType EditType
        {
            get => _editType;
            set => SetProperty(ref _editType, value);
        }

        public bool EditEnabled
        {
            get => _editEnabled;
            set => SetProperty(ref _editEnabled, value);
        }

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        /// <summary>
        /// Enum.GetValues builds a new array on every read.
        /// </summary>
        public IEnumerable<VariableType> VariableTypes =>
            Enum.GetValues<VariableType>();

        // ── Commands ──────────────────────────────────────────────────────────
        public IAsyncRelayCommand RefreshCommand { get; }
        public IRelayCommand      NewCommand      { get; }
        public IRelayCommand      EditCommand     { get; }
        public IAsyncRelayCommand SaveCommand     { get; }
        public IAsyncRelayCommand DeleteCommand   { get; }
        public IRelayCommand      CancelEditCommand { get; }
        public IRelayCommand      NewScriptVarCommand    { get; }
        public IRelayCommand      EditScriptVarCommand   { get; }
        public IAsyncRelayCommand DeleteScriptVarCommand { get; }

        // ── Constructor ───────────────────────────────────────────────────────
        public VariablesViewModel(PipeClient pipe)
        {
            _pipe = pipe;

            RefreshCommand    = new AsyncRelayCommand(RefreshAsync);
            NewCommand        = new RelayCommand(BeginNewGlobal);
            // New, Save and Cancel have no predicate, so they are always enabled.
            EditCommand       = new RelayCommand(BeginEditGlobal,  () => SelectedGlobal is not null);
            SaveCommand       = new AsyncRelayCommand(SaveAsync);
            DeleteCommand     = new AsyncRelayCommand(DeleteGlobalAsync, () => SelectedGlobal is not null);
            CancelEditCommand = new RelayCommand(CancelEdit);

            // True only for a selected real script; the SelectedScriptFilter setter and
            // RefreshScriptsAsync re-evaluate it.
            NewScriptVarCommand    = new RelayCommand(BeginNewScriptVar,    () => SelectedScriptFilter?.Id != Guid.Empty && SelectedScriptFilter != null);
            EditScriptVarCommand   = new RelayCommand(BeginEditScriptVar,   () => SelectedScriptVariable is not null);
            DeleteScriptVarCommand = new AsyncRelayCommand(DeleteScriptVariableAsync, () => SelectedScriptVariable is not null);
        }

        // ── Load / refresh ────────────────────────────────────────────────────
        public async Task RefreshAsync()
        {
            // Runs in sequence: globals first, then scripts. The script step also resets the
            // script selection.
            await RefreshGlobalsAsync();
            await RefreshScriptsAsync();
        }

        private async Task RefreshGlobalsAsync()
        {
            // A null reply (failed call or no payload) still clears Globals, so the list shows
            // empty.
            var resp = await _pipe.SendAsync<GetGlobalVariablesResponse>("var.global.list");
            Globals.Clear();
            if (resp is not null)
                foreach (var v in resp.Variables) Globals.Add(v);
        }

        private async Task RefreshScriptsAsync()
        {
            var resp = await _pipe.SendAsync<GetScriptsResponse>("script.list");
            // Writes the backing field directly to skip the setter's load-or-clear logic, and
            // raises the change event by hand.
            _selectedScriptFilter = null;
            OnPropertyChanged(nameof(SelectedScriptFilter));
            ScriptVariables.Clear();
            Scripts.Clear();
            // The placeholder keeps the combo box from starting empty and, because its Id is
            // Guid.Empty, disables NewScriptVarCommand.
            Scripts.Add(new ScriptSummaryDto { Id = Guid.Empty, Name = "(Select a script)" });
            if (resp is not null)
                foreach (var s in resp.Scripts) Scripts.Add(s);
            // Selects the placeholder. For example, if the service returns two scripts, Scripts
            // holds three items with the placeholder at index 0, and ScriptVariables stays empty.
            _selectedScriptFilter = Scripts[0];
            OnPropertyChanged(nameof(SelectedScriptFilter));
            NewScriptVarCommand.NotifyCanExecuteChanged();
        }

        private async Task LoadScriptVariablesAsync()
        {
            // Guards against both no selection and the placeholder entry.
            if (SelectedScriptFilter is null || SelectedScriptFilter.Id == Guid.Empty) return;

            var resp = await _pipe.SendAsync<GetScriptVariablesResponse>(
                "var.script.list",
                new GetScriptVariablesRequest { ScriptId = SelectedScriptFilter.Id });

            ScriptVariables.Clear();
            if (resp is not null)
                foreach (var v in resp.Variables) ScriptVariables.Add(v);
            NewScriptVarCommand.NotifyCanExecuteChanged();
        }

        // ── Edit helpers ──────────────────────────────────────────────────────
        private void BeginNewGlobal()
        {
            // _editingId keeps its old value, but SaveAsync ignores it because _isNewVariable is
            // true.
            _isNewVariable   = true;
            _editingScriptVar = false;
            ClearEditFields();
            IsEditing = true;
        }

        private void BeginEditGlobal()
        {
            if (SelectedGlobal is null) return;
            _isNewVariable    = false;
            _editingScriptVar = false;
            _editingId        = SelectedGlobal.Id;
            EditName         = SelectedGlobal.Name;
            // Secret values are never shown, so the form starts empty. Saving without retyping
            // sends an empty Value.
            EditValue        = SelectedGlobal.Type == VariableType.Secret ? string.Empty : SelectedGlobal.Value;
            EditDescription  = SelectedGlobal.Description;
            EditType         = SelectedGlobal.Type;
            EditEnabled      = SelectedGlobal.IsEnabled;
            IsEditing        = true;
        }

        private async Task DeleteGlobalAsync()
        {
            if (SelectedGlobal is null) return;
            // The reply is ignored; the reload shows whether the delete took effect.
            await _pipe.SendRawAsync("var.global.delete",
                new DeleteGlobalVariableRequest { VariableId = SelectedGlobal.Id });
            await RefreshGlobalsAsync();
        }

        private void BeginNewScriptVar()
        {
            _isNewVariable    = true;
            _editingScriptVar = true;
            // NewScriptVarCommand only runs when a real script is selected, which backs the
            // null-forgiving read.
            _editingScriptId  = SelectedScriptFilter!.Id;
            ClearEditFields();
            IsEditing = true;
        }

        private void BeginEditScriptVar()
        {
            if (SelectedScriptVariable is null) return;
            _isNewVariable    = false;
            _editingScriptVar = true;
            _editingId        = SelectedScriptVariable.Id;
            // Taken from the variable itself rather than from the filter, so it always names the
            // variable's own script.
            _editingScriptId  = SelectedScriptVariable.ScriptId;
            EditName         = SelectedScriptVariable.Name;
            // The script's DefaultValue is edited here and sent back as Value on save.
            EditValue        = SelectedScriptVariable.Type == VariableType.Secret ? string.Empty : SelectedScriptVariable.DefaultValue;
            EditDescription  = SelectedScriptVariable.Description;
            EditType         = SelectedScriptVariable.Type;
            EditEnabled      = SelectedScriptVariable.IsEnabled;
            IsEditing        = true;
        }

        private async Task DeleteScriptVariableAsync()
        {
            if (SelectedScriptVariable is null) return;
            await _pipe.SendRawAsync("var.script.delete",
                new DeleteScriptVariableRequest { VariableId = SelectedScriptVariable.Id });
            // Reloads for the script selected now, taken from SelectedScriptFilter.
            await LoadScriptVariablesAsync();
        }

        private async Task SaveAsync()
        {
            // The branch is fixed by the Begin call that opened the form, not by the selections at
            // save time.
            if (_editingScriptVar)
            {
                await _pipe.SendRawAsync("var.script.set", new SetScriptVariableRequest
                {
                    Id          = _isNewVariable ? null : _editingId,
                    ScriptId    = _editingScriptId,
                    Name        = EditName,
                    Type        = EditType,
                    Value       = EditValue,
                    Description = EditDescription,
                    IsEnabled   = EditEnabled,
                });
                // The form closes after the send whatever the reply says, and the list is reloaded
                // afterwards.
                IsEditing = false;
                // Reloads the currently selected script, which can differ from _editingScriptId if
                // the selection changed while the form was open.
                await LoadScriptVariablesAsync();
            }
            else
            {
                await _pipe.SendRawAsync("var.global.set", new SetGlobalVariableRequest
                {
                    Id          = _isNewVariable ? null : _editingId,
                    Name        = EditName,
                    Type        = EditType,
                    Value       = EditValue,
                    Description = EditDescription,
                    IsEnabled   = EditEnabled,
                });
                IsEditing = false;
                await RefreshGlobalsAsync();
            }
        }

        /// <summary>
        /// The fields keep their values; the next Begin call overwrites them.
        /// </summary>
        private void CancelEdit() => IsEditing = false;

        /// <summary>
        /// Defaults for a new variable: empty name and value, no description, String type, enabled.
        /// </summary>
        private void ClearEditFields()
        {
            EditName        = string.Empty;
            EditValue       = string.Empty;
            EditDescription = null;
            EditType        = VariableType.String;
            EditEnabled     = true;
        }
    }
}
