/*
 * Shows the most recent service log lines fetched through the pipe with "service.log", sized by
 * LineCount, and copies them to the clipboard on request. Changing LineCount starts a refresh
 * without awaiting it. A refresh with no response only sets a "not connected" status and keeps the
 * lines already shown.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Ipc.Commands;
using PSMan.UI.Ipc;

namespace PSMan.UI.ViewModels
{
    public class ServiceLogViewModel : ObservableObject
    {
        private readonly PipeClient _pipe;

        public ObservableCollection<string> Lines { get; } = new();

        /// <summary>
        /// 500 is the line count asked for until the user changes it.
        /// </summary>
        private int _lineCount = 500;
        public int LineCount
        {
            get => _lineCount;
            // The refresh starts even when SetProperty saw no change. Its task is discarded, so
            // the setter returns before the new lines arrive.
            set { SetProperty(ref _lineCount, value); _ = RefreshAsync(); }
        }

        private string _status = string.Empty;
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public IAsyncRelayCommand RefreshCommand { get; }
        public IRelayCommand CopyCommand { get; }

        public ServiceLogViewModel(PipeClient pipe)
        {
            _pipe = pipe;
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            // The CanExecute test reads Lines.Count, but WPF does not re-query it when Lines
            // changes; RefreshAsync raises the change itself.
            CopyCommand    = new RelayCommand(CopyToClipboard, () => Lines.Count > 0);
        }

        private void CopyToClipboard()
        {
            System.Windows.Clipboard.SetText(string.Join(System.Environment.NewLine, Lines));
            Status = $"{Lines.Count} lines copied to clipboard  —  {System.DateTime.Now:HH:mm:ss}";
        }

        public async Task RefreshAsync()
        {
            var response = await _pipe.SendAsync<GetServiceLogResponse>(
                "service.log", new GetServiceLogRequest { Lines = LineCount });

            // A null response keeps the earlier lines in place and changes only Status.
            if (response == null)
            {
                Status = "Not connected — start the service and connect first.";
                return;
            }

            Lines.Clear();
            foreach (var line in response.Lines)
                Lines.Add(line);

            // Re-evaluates the copy command now that Lines may have gone from empty to filled or
            // back.
            CopyCommand.NotifyCanExecuteChanged();
            Status = $"{Lines.Count} lines  —  refreshed {System.DateTime.Now:HH:mm:ss}";
        }
    }
}
