/*
 * Edits the service's settings, the locally stored service exe path, and the theme colours, and
 * drives Windows service control through ServiceManager. LoadAsync fills the properties from
 * "settings.get", refreshes ServiceStatus, and then resyncs the theme fields from ThemeService.
 * SaveAsync sends every setting in one "settings.update" request, then writes UiSettings and
 * applies and saves the edited colours whatever the service replied. Picking a named preset
 * applies it at once, while hand-edited colours take effect only on save. Each service command
 * reports in StatusMessage and ends by refreshing ServiceStatus.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PSMan.Core.Ipc.Commands;
using PSMan.UI.Ipc;
using PSMan.UI.Services;

namespace PSMan.UI.ViewModels
{
    public class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Carries the settings and email test requests to the service.
        /// </summary>
        private readonly PipeClient      _pipe;
        /// <summary>
        /// Installs, removes, starts, stops and queries the Windows service, using ServiceExePath
        /// as its target.
        /// </summary>
        private readonly ServiceManager  _serviceManager;

        // ── Paths ───────────────────────────────────────────────────────
        private string _scriptRootPath = string.Empty;
        public string ScriptRootPath
        {
            get => _scriptRootPath;
            set => SetProperty(ref _scriptRootPath, value);
        }

        private string _logRootPath = string.Empty;
        public string LogRootPath
        {
            get => _logRootPath;
            set => SetProperty(ref _logRootPath, value);
        }

        // ── SMTP ────────────────────────────────────────────────────────
        private string _smtpHost = null!;
        public string SmtpHost
        {
            get => _smtpHost;
            set => SetProperty(ref _smtpHost, value);
        }

        /// <summary>
        /// 587 and the other field defaults stay in place until LoadAsync receives settings.
        /// </summary>
        private int _smtpPort = 587;
        public int SmtpPort
        {
            get => _smtpPort;
            set => SetProperty(ref _smtpPort, value);
        }

        private bool _smtpUseTls = true;
        public bool SmtpUseTls
        {
            get => _smtpUseTls;
            set => SetProperty(ref _smtpUseTls, value);
        }

        private string _smtpUsername = null!;
        public string SmtpUsername
        {
            get => _smtpUsername;
            set => SetProperty(ref _smtpUsername, value);
        }

        /// <summary>
        /// LoadAsync never sets this, so it holds only what was typed since construction; SaveAsync
        /// sends it unchanged, null if never set.
        /// </summary>
        private string _smtpPassword = null!;
        public string SmtpPassword
        {
            get => _smtpPassword;
            set => SetProperty(ref _smtpPassword, value);
        }

        private string _alertFromAddress = null!;
        public string AlertFromAddress
        {
            get => _alertFromAddress;
            set => SetProperty(ref _alertFromAddress, value);
        }

        private string _alertDefaultToAddress = null!;
        public string AlertDefaultToAddress
        {
            get => _alertDefaultToAddress;
            set => SetProperty(ref _alertDefaultToAddress, value);
        }

        // ── Log retention ────────────────────────────────────────────────
        private int _defaultLogRetentionDays = 90;
        public int DefaultLogRetentionDays
        {
            get => _defaultLogRetentionDays;
            set => SetProperty(ref _defaultLogRetentionDays, value);
        }

        private bool _purgeLogsOnStartup = true;
        public bool PurgeLogsOnStartup
        {
            get => _purgeLogsOnStartup;
            set => SetProperty(ref _purgeLogsOnStartup, value);
        }

        // ── Startup ──────────────────────────────────────────────────────
        private bool _pauseAllSchedulesOnStartup;
        public bool PauseAllSchedulesOnStartup
        {
            get => _pauseAllSchedulesOnStartup;
            set => SetProperty(ref _pauseAllSchedulesOnStartup, value);
        }

        // ── Theme ────────────────────────────────────────────────────────
        public IReadOnlyList<string> ThemePresets { get; } = ThemeService.PresetNames;

        /// <summary>
        /// Taken from the ThemeService singleton when the view model is built; LoadAsync syncs it
        /// again.
        /// </summary>
        private string _selectedThemePreset = ThemeService.Instance.CurrentPresetName;
        public string SelectedThemePreset
        {
            get => _selectedThemePreset;
            set
            {
                SetProperty(ref _selectedThemePreset, value);
                // "Custom" applies nothing and keeps the current colour fields for hand editing.
                // Any other name is applied to the live theme at once and its colours are copied
                // into the editable fields.
                if (value != "Custom")
                {
                    var preset = ThemeService.GetPreset(value);
                    ThemeService.Instance.ApplyPreset(value);
                    LoadColorsFromTheme(preset);
                }
            }
        }

        // Editable hex colour properties — loaded from current theme, applied live on save
        private string _themeBgBase      = ThemeService.Instance.Current.BgBase;
        /// <summary>
        /// These start from the theme current at construction; LoadColorsFromTheme overwrites all
        /// seven.
        /// </summary>
        private string _themeBgSurface   = ThemeService.Instance.Current.BgSurface;
        private string _themeBgOverlay   = ThemeService.Instance.Current.BgOverlay;
        private string _themeTextPrimary = ThemeService.Instance.Current.TextPrimary;
        private string _themeTextSecondary = ThemeService.Instance.Current.TextSecondary;
        private string _themeAccent      = ThemeService.Instance.Current.Accent;
        private string _themeDanger      = ThemeService.Instance.Current.Danger;

        public string ThemeBgBase        { get => _themeBgBase;        set => SetProperty(ref _themeBgBase, value); }
        public string ThemeBgSurface     { get => _themeBgSurface;     set => SetProperty(ref _themeBgSurface, value); }
        public string ThemeBgOverlay     { get => _themeBgOverlay;     set => SetProperty(ref _themeBgOverlay, value); }
        public string ThemeTextPrimary   { get => _themeTextPrimary;   set => SetProperty(ref _themeTextPrimary, value); }
        public string ThemeTextSecondary { get => _themeTextSecondary; set => SetProperty(ref _themeTextSecondary, value); }
        public string ThemeAccent        { get => _themeAccent;        set => SetProperty(ref _themeAccent, value); }
        public string ThemeDanger        { get => _themeDanger;        set => SetProperty(ref _themeDanger, value); }

        /// <summary>
        /// Sets through the properties so the view gets a change notification for each colour.
        /// </summary>
        private void LoadColorsFromTheme(ThemeColors c)
        {
            ThemeBgBase        = c.BgBase;
            ThemeBgSurface     = c.BgSurface;
            ThemeBgOverlay     = c.BgOverlay;
            ThemeTextPrimary   = c.TextPrimary;
            ThemeTextSecondary = c.TextSecondary;
            ThemeAccent        = c.Accent;
            ThemeDanger        = c.Danger;
        }

        private string _serviceExePath = string.Empty;
        public string ServiceExePath
        {
            get => _serviceExePath;
            set
            {
                SetProperty(ref _serviceExePath, value);
                // Pushed on every set, even an unchanged one, so install, start and the other
                // service commands use the latest path. It is saved to disk only by SaveAsync.
                _serviceManager.ServiceExePath = value;
            }
        }

        public IRelayCommand BrowseServiceExeCommand { get; }

        private string _serviceStatus = "Unknown";
        public string ServiceStatus
        {
            get => _serviceStatus;
            set => SetProperty(ref _serviceStatus, value);
        }

        private string _statusMessage = null!;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public IAsyncRelayCommand LoadCommand { get; }
        public IAsyncRelayCommand SaveCommand { get; }
        public IAsyncRelayCommand TestEmailCommand { get; }
        public IAsyncRelayCommand InstallServiceCommand { get; }
        public IAsyncRelayCommand UninstallServiceCommand { get; }
        public IAsyncRelayCommand StartServiceCommand { get; }
        public IAsyncRelayCommand StopServiceCommand { get; }
        public IAsyncRelayCommand RefreshServiceStatusCommand { get; }
        public IAsyncRelayCommand ResetStuckRunsCommand { get; }

        public SettingsViewModel(PipeClient pipe, ServiceManager serviceManager)
        {
            _pipe = pipe;
            _serviceManager = serviceManager;

            // Restore saved exe path so it survives app restarts
            var uiSettings = UiSettings.Load();
            _serviceExePath = string.IsNullOrEmpty(uiSettings.ServiceExePath)
                ? _serviceManager.ServiceExePath
                : uiSettings.ServiceExePath;
            _serviceManager.ServiceExePath = _serviceExePath;

            BrowseServiceExeCommand = new RelayCommand(BrowseServiceExe);
            LoadCommand = new AsyncRelayCommand(LoadAsync);
            SaveCommand = new AsyncRelayCommand(SaveAsync);
            TestEmailCommand = new AsyncRelayCommand(TestEmailAsync);
            InstallServiceCommand = new AsyncRelayCommand(InstallServiceAsync);
            UninstallServiceCommand = new AsyncRelayCommand(UninstallServiceAsync);
            StartServiceCommand = new AsyncRelayCommand(StartServiceAsync);
            StopServiceCommand = new AsyncRelayCommand(StopServiceAsync);
            RefreshServiceStatusCommand = new AsyncRelayCommand(RefreshServiceStatusAsync);
            ResetStuckRunsCommand = new AsyncRelayCommand(ResetStuckRunsAsync);
        }

        public async Task LoadAsync()
        {
            var response = await _pipe.SendAsync<GetSettingsResponse>("settings.get");
            // A null response or null Settings leaves every field as it was, and the status
            // refresh below still runs.
            var s = response?.Settings;
            if (s != null)
            {
                ScriptRootPath            = s.ScriptRootPath;
                LogRootPath               = s.LogRootPath;
                SmtpHost                  = s.SmtpHost;
                SmtpPort                  = s.SmtpPort;
                SmtpUseTls                = s.SmtpUseTls;
                SmtpUsername              = s.SmtpUsername;
                AlertFromAddress          = s.AlertFromAddress;
                AlertDefaultToAddress     = s.AlertDefaultToAddress;
                DefaultLogRetentionDays   = s.DefaultLogRetentionDays;
                PurgeLogsOnStartup        = s.PurgeLogsOnStartup;
                PauseAllSchedulesOnStartup = s.PauseAllSchedulesOnStartup;
            }

            await RefreshServiceStatusAsync();

            // Sync theme UI to actual current theme
            _selectedThemePreset = ThemeService.Instance.CurrentPresetName;
            OnPropertyChanged(nameof(SelectedThemePreset));
            // Colours are read from the live theme rather than the preset, so colours saved
            // earlier under a preset name show as they are.
            LoadColorsFromTheme(ThemeService.Instance.Current);
        }

        private async Task SaveAsync()
        {
            var response = await _pipe.SendAsync<UpdateSettingsResponse>("settings.update", new UpdateSettingsRequest
            {
                ScriptRootPath            = ScriptRootPath,
                LogRootPath               = LogRootPath,
                SmtpHost                  = SmtpHost,
                SmtpPort                  = SmtpPort,
                SmtpUseTls                = SmtpUseTls,
                SmtpUsername              = SmtpUsername,
                SmtpPassword              = SmtpPassword,
                AlertFromAddress          = AlertFromAddress,
                AlertDefaultToAddress     = AlertDefaultToAddress,
                DefaultLogRetentionDays   = DefaultLogRetentionDays,
                PurgeLogsOnStartup        = PurgeLogsOnStartup,
                PauseAllSchedulesOnStartup = PauseAllSchedulesOnStartup
            });
            // Comparing with true makes a null response count as a failed save.
            StatusMessage = response?.Updated == true ? "✓ Settings saved." : "✗ Save failed.";

            // Persist UI-only settings so the service exe path survives restarts
            new UiSettings { ServiceExePath = ServiceExePath }.Save();

            // Apply the user's edited colours and save the theme
            var colors = ThemeService.Instance.Current.Clone();
            colors.BgBase        = ThemeBgBase;
            colors.BgSurface     = ThemeBgSurface;
            colors.BgOverlay     = ThemeBgOverlay;
            colors.TextPrimary   = ThemeTextPrimary;
            colors.TextSecondary = ThemeTextSecondary;
            colors.Accent        = ThemeAccent;
            colors.Danger        = ThemeDanger;
            // The selected preset name goes along with the colours, so "Custom" or a preset name
            // is stored with them.
            ThemeService.Instance.ApplyColors(colors, _selectedThemePreset);
            ThemeService.Instance.Save();
        }

        private void BrowseServiceExe()
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Locate PSMan.Service.exe",
                Filter = "PSMan.Service.exe|PSMan.Service.exe|Executables (*.exe)|*.exe"
            };
            // ShowDialog returns a nullable bool, so Cancel or closing the dialog leaves the path
            // unchanged.
            if (dlg.ShowDialog() == true)
                ServiceExePath = dlg.FileName;
        }

        private async Task TestEmailAsync()
        {
            StatusMessage = "Sending test email...";
            var response = await _pipe.SendAsync<TestEmailConfigResponse>("settings.email.test");
            // With no response, ErrorMessage is null and the message falls back to "Unknown
            // error".
            StatusMessage = response?.Success == true
                ? "✓ Test email sent successfully."
                : $"✗ {response?.ErrorMessage ?? "Unknown error"}";
        }

        private async Task InstallServiceAsync()
        {
            StatusMessage = "Installing service...";
            // ServiceManager returns a success flag and a message, and the message is shown only
            // on failure.
            var (ok, msg) = await _serviceManager.InstallAsync();
            StatusMessage = ok ? "✓ Service installed." : $"✗ {msg}";
            await RefreshServiceStatusAsync();
        }

        private async Task UninstallServiceAsync()
        {
            StatusMessage = "Uninstalling service...";
            var (ok, msg) = await _serviceManager.UninstallAsync();
            StatusMessage = ok ? "✓ Service uninstalled." : $"✗ {msg}";
            await RefreshServiceStatusAsync();
        }

        private async Task StartServiceAsync()
        {
            // Unlike install and uninstall, start and stop show no in-progress message before the
            // call.
            var (ok, msg) = await _serviceManager.StartAsync();
            StatusMessage = ok ? "✓ Service started." : $"✗ {msg}";
            await RefreshServiceStatusAsync();
        }

        private async Task StopServiceAsync()
        {
            var (ok, msg) = await _serviceManager.StopAsync();
            StatusMessage = ok ? "✓ Service stopped." : $"✗ {msg}";
            await RefreshServiceStatusAsync();
        }

        private async Task RefreshServiceStatusAsync()
        {
            // Shows the status text ServiceManager reports, replacing the initial "Unknown".
            ServiceStatus = await _serviceManager.GetStatusAsync();
        }

        private async Task ResetStuckRunsAsync()
        {
            StatusMessage = "Resetting stuck runs...";
            var response = await _pipe.SendAsync<ResetStuckRunsResponse>("db.reset.stuckruns");
            // Any non-null response counts as success and shows ResetCount; null is reported as a
            // connection failure.
            StatusMessage = response != null
                ? $"✓ Reset {response.ResetCount} stuck run(s) to Cancelled."
                : "✗ Failed to connect to service.";
        }
    }
}
