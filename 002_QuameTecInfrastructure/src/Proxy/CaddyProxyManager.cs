using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuameTec.Infrastructure.Proxy
{
    /// <summary>
    /// Manages the Caddy reverse proxy child process. The proxy is expected
    /// to answer on <c>127.0.0.1</c> at the configured port (4587 by default).
    ///
    /// Lifecycle:
    ///   1. Check whether caddy.exe is installed.
    ///   2. If not, install it by copying the bundled binary.
    ///   3. Start caddy with the adjacent Caddyfile and wait until it answers.
    ///   4. Monitor the process; restart it if it exits unexpectedly.
    ///   5. On Stop: shut the Caddy process down.
    /// </summary>
    public sealed class CaddyProxyManager : IDisposable
    {
        private readonly string _caddyExePath;
        private readonly string _caddyfilePath;
        private readonly string _bundledCaddyExePath;
        private readonly int _proxyPort;
        private readonly string _healthCheckUrl;

        // Health-check / startup tuning
        private static readonly TimeSpan StartupTimeout   = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Startup polls at most about 10 s / 0.4 s = 25 times, each probe taking up to 1.5 s.
        /// </summary>
        private static readonly TimeSpan PollInterval      = TimeSpan.FromMilliseconds(400);
        private static readonly TimeSpan ShutdownTimeout   = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RestartDelay      = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Replaced by each launch, including watchdog restarts, so readers copy it to a local
        /// before use.
        /// </summary>
        private Process _process;
        private Thread  _watchdogThread;
        /// <summary>
        /// Volatile so the watchdog thread sees Stop's write without locking; once set it is never
        /// cleared.
        /// </summary>
        private volatile bool _stopping;
        private bool _disposed;

        public CaddyProxyManager(string baseDirectory, int proxyPort = 4587)
        {
            _caddyExePath        = Path.Combine(baseDirectory, "caddy.exe");
            _caddyfilePath       = Path.Combine(baseDirectory, "Caddyfile");
            // The bundled copy sits in a "caddy" subfolder and is the source InstallCaddy copies
            // from.
            _bundledCaddyExePath = Path.Combine(baseDirectory, "caddy", "caddy.exe");
            _proxyPort           = proxyPort;
            _healthCheckUrl      = string.Format("http://127.0.0.1:{0}/", proxyPort);
        }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns <c>true</c> if the Caddy executable exists at the expected path.
        /// </summary>
        public bool IsCaddyInstalled()
        {
            return File.Exists(_caddyExePath);
        }

        /// <summary>
        /// Returns <c>true</c> if caddy.exe is bundled and can be installed.
        /// </summary>
        public bool CanInstallCaddy()
        {
            return File.Exists(_bundledCaddyExePath);
        }

        /// <summary>
        /// Copies the bundled caddy.exe into the app directory.
        /// </summary>
        /// <returns><c>true</c> if the copy succeeded.</returns>
        public bool InstallCaddy()
        {
            try
            {
                if (!File.Exists(_bundledCaddyExePath))
                {
                    Log("Bundled caddy.exe not found at {0}", _bundledCaddyExePath);
                    return false;
                }

                // Overwrite lets a reinstall replace an existing caddy.exe instead of failing.
                File.Copy(_bundledCaddyExePath, _caddyExePath, overwrite: true);
                Log("Copied caddy.exe from {0} to {1}", _bundledCaddyExePath, _caddyExePath);
                return true;
            }
            catch (Exception ex)
            {
                Log("Failed to install caddy.exe: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts the Caddy proxy process and waits for it to become healthy.
        /// </summary>
        /// <returns><c>true</c> if the proxy is up and responding.</returns>
        /// <exception cref="FileNotFoundException">
        /// Thrown when caddy.exe or Caddyfile is missing.
        /// </exception>
        public bool Start()
        {
            // Both files are checked before the port probe, so a missing file throws even when a
            // proxy already answers.
            if (!File.Exists(_caddyExePath))
                throw new FileNotFoundException(
                    "caddy.exe not found. Please install Caddy first.", _caddyExePath);

            if (!File.Exists(_caddyfilePath))
                throw new FileNotFoundException(
                    "Caddyfile not found. Place it next to the application executable.", _caddyfilePath);

            // If something is already answering on the expected port, assume it's our proxy
            // and skip launching a duplicate.
            if (IsPortOccupied(_proxyPort))
            {
                Log("Port {0} already in use — checking whether an existing proxy answers...", _proxyPort);
                if (HealthCheckPasses())
                {
                    Log("Existing proxy at {0} is healthy, reusing it.", _healthCheckUrl);
                    // No watchdog is started for a reused proxy, since this class does not own
                    // that process.
                    return true;
                }
                // Launching anyway may fail to bind if the port is really taken; the loop below
                // then times out.
                Log("Port {0} is occupied but proxy did not respond. Proceeding anyway.", _proxyPort);
            }

            LaunchProcess();

            // Block until the proxy becomes healthy or we time out.
            DateTime deadline = DateTime.UtcNow + StartupTimeout;
            while (DateTime.UtcNow < deadline)
            {
                if (HealthCheckPasses())
                {
                    Log("Caddy proxy ready at {0}", _healthCheckUrl);
                    // The watchdog starts only after the first healthy answer, so a launch that
                    // never becomes healthy is not restarted.
                    StartWatchdog();
                    return true;
                }

                Thread.Sleep(PollInterval);
            }

            Log("WARNING: Caddy did not become healthy within {0:N0} s.", StartupTimeout.TotalSeconds);
            // The launched process keeps running after a timeout; callers must still call Stop or
            // Dispose.
            return false;
        }

        /// <summary>
        /// Gracefully stops the Caddy process. Safe to call multiple times.
        /// </summary>
        public void Stop()
        {
            // Set first so the watchdog does not relaunch the process being shut down.
            _stopping = true;

            Process proc = _process;
            if (proc == null || proc.HasExited)
                return;

            try
            {
                Log("Stopping Caddy (PID {0})...", proc.Id);

                // A windowless process usually has no main window to close, so this often falls
                // straight to Kill.
                if (!proc.CloseMainWindow())
                    proc.Kill();

                // Kill only requests termination, so the bounded wait is still needed to confirm
                // exit.
                if (!proc.WaitForExit((int)ShutdownTimeout.TotalMilliseconds))
                {
                    Log("Caddy did not exit within {0:N0} s, killing.", ShutdownTimeout.TotalSeconds);
                    proc.Kill();
                }

                Log("Caddy stopped.");
            }
            catch (Exception ex)
            {
                Log("Error stopping Caddy: {0}", ex.Message);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            // Only the latest process object is disposed; earlier ones replaced by restarts are
            // not.
            _process?.Dispose();
            // _watchdogThread is a background thread and will exit on
            // its own once _stopping is set. Thread does not implement IDisposable.
        }

        // ------------------------------------------------------------------
        // Private helpers
        // ------------------------------------------------------------------

        private void LaunchProcess()
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName               = _caddyExePath,
                Arguments              = string.Format("run --config \"{0}\"", _caddyfilePath),
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                WorkingDirectory       = Path.GetDirectoryName(_caddyExePath)
            };

            Process proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            proc.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null) Log("[caddy] {0}", e.Data);
            };

            proc.ErrorDataReceived += (s, e) =>
            {
                if (e.Data != null) Log("[caddy] {0}", e.Data);
            };

            proc.Start();
            // Reading must begin after Start; calling it before the process starts throws.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            _process = proc;
            Log("Caddy started (PID {0}).", proc.Id);
        }

        private void StartWatchdog()
        {
            _watchdogThread = new Thread(WatchdogLoop)
            {
                IsBackground = true,
                Name = "CaddyWatchdog"
            };
            _watchdogThread.Start();
        }

        /// <summary>
        /// Polls the process every second. If the process exits unexpectedly
        /// (i.e. <c>_stopping == false</c>), it is restarted after
        /// <see cref="RestartDelay"/>.
        /// </summary>
        private void WatchdogLoop()
        {
            while (!_stopping)
            {
                Process proc = _process;

                // _stopping is re-checked because Stop may run between the loop test and this
                // check.
                if (proc != null && proc.HasExited && !_stopping)
                {
                    Log("WARNING: Caddy exited unexpectedly (exit code {0}). Restarting in {1:N0} s...",
                        TryGetExitCode(proc), RestartDelay.TotalSeconds);

                    Thread.Sleep(RestartDelay);

                    // Checked again after the delay so a Stop during the wait cancels the restart.
                    if (!_stopping)
                    {
                        try
                        {
                            // Restarts are not health-checked; a failing Caddy is relaunched every
                            // few seconds for as long as it keeps exiting.
                            LaunchProcess();
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to restart Caddy: {0}", ex.Message);
                        }
                    }
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Sends a GET request to the proxy and checks it responds
        /// with a status code below 500, indicating the proxy is alive
        /// and forwarding traffic.
        /// </summary>
        private bool HealthCheckPasses()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_healthCheckUrl);
                req.Timeout           = 1500; // ms
                req.Method            = "GET";

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Any status below 500 counts as alive, since a 4xx still proves the proxy
                    // accepted the request.
                    return (int)resp.StatusCode < 500;
                }
            }
            catch (WebException ex)
            {
                // Connection refused / timeout give no response; an error status still has one.
                HttpWebResponse errResp = ex.Response as HttpWebResponse;
                if (errResp == null) return false;
                using (errResp) return (int)errResp.StatusCode < 500;
            }
            catch
            {
                // Any other failure — proxy not ready
                return false;
            }
        }

        /// <summary>
        /// Returns <c>true</c> when something is already listening on the given port.
        /// </summary>
        private static bool IsPortOccupied(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // A successful connect only proves a listener exists, not which program owns
                    // it.
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static int TryGetExitCode(Process proc)
        {
            // ExitCode throws if the process has no recorded exit, hence the -1 fallback.
            try { return proc.ExitCode; }
            catch { return -1; }
        }

        private static void Log(string format, params object[] args)
        {
            // Prefix and format are joined before formatting, so braces in log arguments are safe
            // but braces in the format string are not.
            string message = string.Format("[CaddyProxy] " + format, args);
            Debug.WriteLine(message);
            TryWriteLogFile(message);
        }

        /// <summary>
        /// Appends to <c>App_Data/proxy.log</c> (best-effort, never throws).
        /// </summary>
        private static void TryWriteLogFile(string message)
        {
            try
            {
                // This path comes from the AppDomain base, not the baseDirectory given to the
                // constructor, so both can differ.
                string logPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "App_Data", "proxy.log");
                string dir = Path.GetDirectoryName(logPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.AppendAllText(logPath,
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}",
                        DateTime.Now, message, Environment.NewLine));
            }
            catch
            {
                // Never let file logging interfere with the app.
            }
        }
    }
}
