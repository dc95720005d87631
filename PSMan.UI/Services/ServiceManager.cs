/*
 * Installs, removes, starts and stops one fixed Windows service by running sc.exe with built
 * argument strings, and reads the service's state through ServiceController. Every sc.exe action
 * goes through RunScAsync, which returns the exit code and the combined text output. Exit code 0
 * is treated as success; any other code is reported together with sc.exe's output. InstallAsync
 * sets the description and the restart-on-failure policy only after create succeeds.
 * ServiceExePath defaults to a file next to the running assembly and can be set before
 * InstallAsync is called.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace PSMan.UI.Services
{
    public class ServiceManager
    {
        private const string ServiceName        = "PSManService";
        private const string ServiceDisplayName = "PSMan Script Scheduler";

        /// <summary>
        /// If the assembly's directory can't be determined, Path.Combine with an empty string
        /// leaves just the bare file name.
        /// </summary>
        public string ServiceExePath { get; set; } =
            Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                "PSMan.Service.exe");

        /// <summary>Install the Windows service. Returns (success, message).</summary>
        public async Task<(bool Success, string Message)> InstallAsync()
        {
            // Checked before sc.exe runs, so no service is registered for a file that isn't there.
            if (!File.Exists(ServiceExePath))
                return (false, $"Service executable not found: {ServiceExePath}");

            // sc.exe option syntax needs a space after each "name=", and the quoted path keeps
            // folders that contain spaces in one argument.
            var result = await RunScAsync(
                $"create {ServiceName} binPath= \"{ServiceExePath}\" DisplayName= \"{ServiceDisplayName}\" start= auto");

            if (result.ExitCode == 0)
            {
                // The results of these two follow-up calls are not checked; the install is
                // reported as successful whatever they return.
                await RunScAsync($"description {ServiceName} \"Runs scheduled PowerShell scripts 24/7\"");
                // Failure recovery: restart after 5s, 10s, 30s; reset counter after 1 day.
                await RunScAsync($"failure {ServiceName} reset= 86400 actions= restart/5000/restart/10000/restart/30000");
                return (true, "Service installed successfully.");
            }

            // ERROR_SERVICE_EXISTS (1073) = service already registered
            return result.ExitCode == 1073
                ? (false, "Service is already installed.")
                : (false, $"sc.exe exited {result.ExitCode}: {result.Output}");
        }

        /// <summary>Stop and uninstall the Windows service.</summary>
        public async Task<(bool Success, string Message)> UninstallAsync()
        {
            // Best-effort stop first
            await RunScAsync($"stop {ServiceName}");
            await Task.Delay(2000); // give it a moment to stop

            // Delete runs whether or not the stop succeeded, and only the delete's exit code
            // decides the result.
            var result = await RunScAsync($"delete {ServiceName}");
            return result.ExitCode == 0
                ? (true,  "Service uninstalled.")
                : (false, $"sc.exe exited {result.ExitCode}: {result.Output}");
        }

        /// <summary>Start the Windows service.</summary>
        public async Task<(bool Success, string Message)> StartAsync()
        {
            var result = await RunScAsync($"start {ServiceName}");
            return result.ExitCode == 0
                ? (true,  "Service started.")
                : (false, $"sc.exe exited {result.ExitCode}: {result.Output}");
        }

        /// <summary>Stop the Windows service.</summary>
        public async Task<(bool Success, string Message)> StopAsync()
        {
            var result = await RunScAsync($"stop {ServiceName}");
            return result.ExitCode == 0
                ? (true,  "Service stopped.")
                : (false, $"sc.exe exited {result.ExitCode}: {result.Output}");
        }

        /// <summary>Returns the current service status string, or "Not Installed".</summary>
        public Task<string> GetStatusAsync()
        {
            // ServiceController.Status throws InvalidOperationException when no service has this
            // name, which maps to "Not Installed". Any other exception gives "Unknown". The work
            // runs synchronously and is wrapped in completed tasks.
            try
            {
                using var sc = new ServiceController(ServiceName);
                // The ServiceControllerStatus enum name, for example "Running" or "Stopped".
                return Task.FromResult(sc.Status.ToString());
            }
            catch (System.InvalidOperationException)
            {
                return Task.FromResult("Not Installed");
            }
            catch
            {
                return Task.FromResult("Unknown");
            }
        }

        /// <summary>
        /// Runs sc.exe hidden, with redirected output, and returns its exit code and its trimmed
        /// text.
        /// </summary>
        private static async Task<(int ExitCode, string Output)> RunScAsync(string arguments)
        {
            var psi = new ProcessStartInfo("sc.exe", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };

            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // Standard output is read to its end first, then standard error; the two are joined in
            // that order with no separator.
            var output = await proc.StandardOutput.ReadToEndAsync();
                 output += await proc.StandardError.ReadToEndAsync();
            // WaitForExit blocks, so it runs on the thread pool, with a limit of 10,000 ms.
            await Task.Run(() => proc.WaitForExit(10_000));

            return (proc.ExitCode, output.Trim());
        }
    }
}
