/*
 * Runs three health checks one after another when RunChecksCommand fires, and shows each as a
 * DiagnosticCheck in Checks for a view to bind to. Every run first sets all three back to Pending
 * with an empty Detail. It then marks each check Running, fills its Detail and sets its final
 * status before it moves to the next. The pipe check only reads PipeClient.IsConnected and never
 * connects. The status check sends service.status only when the pipe check found a connection, so
 * a dropped pipe fails both.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSMan.Core.Ipc.Commands;
using PSMan.UI.Ipc;
using PSMan.UI.Services;

namespace PSMan.UI.ViewModels
{
    /// <summary>
    /// Checks, in order, the Windows service as ServiceManager sees it, the pipe connection and what
    /// the service answers to service.status.
    /// </summary>
    public class DiagnosticsViewModel : ObservableObject
    {
        private readonly PipeClient     _pipe;
        private readonly ServiceManager _serviceManager;

        /// <summary>
        /// The three check objects are kept in fields so RunChecksAsync can update each one
        /// directly, while Checks holds the same instances for display.
        /// </summary>
        private readonly DiagnosticCheck _serviceCheck = new() { Name = "Windows service", Description = "PSManService as the service manager sees it" };
        private readonly DiagnosticCheck _pipeCheck    = new() { Name = "Pipe connection", Description = "The command pipe to the service" };
        private readonly DiagnosticCheck _statusCheck  = new() { Name = "Service status",  Description = "What the service answers to service.status" };

        public ObservableCollection<DiagnosticCheck> Checks { get; }

        public IAsyncRelayCommand RunChecksCommand { get; }

        public DiagnosticsViewModel(PipeClient pipe, ServiceManager serviceManager)
        {
            _pipe           = pipe;
            _serviceManager = serviceManager;
            // The order in Checks is the display order, and it matches the order in which the
            // checks run.
            Checks          = new() { _serviceCheck, _pipeCheck, _statusCheck };
            RunChecksCommand = new AsyncRelayCommand(RunChecksAsync);
        }

        private async Task RunChecksAsync()
        {
            foreach (var check in Checks)
            {
                check.Status = CheckStatus.Pending;
                check.Detail = string.Empty;
            }

            _serviceCheck.Status = CheckStatus.Running;
            // The returned string is matched against exact text below, so any other string
            // ServiceManager returns ends as Fail.
            var state = await _serviceManager.GetStatusAsync();
            _serviceCheck.Detail = state;
            // A service that is not installed may still run as a console program.
            _serviceCheck.Status = state switch
            {
                "Running"       => CheckStatus.Pass,
                "Not Installed" => CheckStatus.Warning,
                _               => CheckStatus.Fail,
            };

            _pipeCheck.Status = CheckStatus.Running;
            var connected = _pipe.IsConnected;
            _pipeCheck.Detail = connected ? "Connected" : "Not connected — use Connect.";
            _pipeCheck.Status = connected ? CheckStatus.Pass : CheckStatus.Fail;

            _statusCheck.Status = CheckStatus.Running;
            // When the pipe is not connected, no request is sent and status stays null, so this
            // check reports no answer and fails; a null reply on a connected pipe fails the same
            // way.
            var status = connected ? await _pipe.SendAsync<ServiceStatusResponse>("service.status") : null;
            _statusCheck.Detail = status is null
                ? "No answer from the service."
                : $"v{status.Version}, up since {status.StartedAt.ToLocalTime():g}, {status.ActiveRunCount} active run(s), {status.ScheduledJobCount} scheduled job(s)";
            // An answer with IsRunning false is a Warning rather than a Fail, because the service
            // did reply.
            _statusCheck.Status = status is null ? CheckStatus.Fail
                : status.IsRunning ? CheckStatus.Pass : CheckStatus.Warning;
        }
    }
}
