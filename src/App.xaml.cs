/*
 * Runs a one-window installer: clicking the action button fetches a JSON version manifest, creates
 * the per-user app data and launcher folders, streams the launcher executable to disk while
 * showing progress, then adds a desktop shortcut through PowerShell. Install_Click switches the
 * panels and button state around RunInstallation. RunInstallation must keep its order, because the
 * download URL comes from the parsed manifest and the file needs its folder to exist. Status and
 * progress updates go through the window's dispatcher, so they work from any thread. The model
 * classes at the end mirror the manifest's JSON shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StudcraftInstaller
{
    public partial class App : Application
    {
    }

    public partial class MainWindow : Window
    {
        private static readonly string AppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Studcraft");
        private static readonly string LauncherPath = Path.Combine(AppDataPath, "launcher");

        /// <summary>
        /// The environment variable, when set, replaces the built-in manifest address. It is read
        /// once when the type initializes, so a change after startup is not seen.
        /// </summary>
        private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("STUDCRAFT_MANIFEST_URL") ?? "https://updates.example/versions.json";
        /// <summary>
        /// One client serves both the manifest request and the launcher download.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public MainWindow()
        {
            InitializeComponent();
            PathText.Text = AppDataPath;
        }

        // ── Actions ────────────────────────────────────────────────────────────

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // The button caption doubles as state: a successful install sets it to "FINISH", so
            // the next click exits instead of installing again.
            if (ActionButton.Content.ToString() == "FINISH")
            {
                Application.Current.Shutdown();
                return;
            }

            // UI transitions
            WelcomePanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            // Disabling the button keeps a second install from starting while one is running.
            ActionButton.IsEnabled = false;

            try
            {
                await RunInstallation();
                
                ProgressPanel.Visibility = Visibility.Collapsed;
                FinishPanel.Visibility = Visibility.Visible;
                ActionButton.Content = "FINISH";
                ActionButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any failure brings back the welcome panel and re-enables the button. Its caption
                // was never changed, so the user can retry.
                MessageBox.Show($"Installation failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                WelcomePanel.Visibility = Visibility.Visible;
                ProgressPanel.Visibility = Visibility.Collapsed;
                ActionButton.IsEnabled = true;
            }
        }

        private async Task RunInstallation()
        {
            // 1. Fetch manifest
            UpdateStatus("Fetching manifest...");
            var manifestJson = await _httpClient.GetStringAsync(ManifestUrl);
            var manifest = JsonSerializer.Deserialize<VersionManifest>(manifestJson);
            // Deserialize returns null only for a JSON null literal. A manifest missing a required
            // property throws during deserialization instead.
            if (manifest == null) throw new Exception("Failed to parse manifest.");

            // 2. Prepare folders
            UpdateStatus("Creating directories...");
            if (!Directory.Exists(AppDataPath)) Directory.CreateDirectory(AppDataPath);
            if (!Directory.Exists(LauncherPath)) Directory.CreateDirectory(LauncherPath);

            // 3. Download Launcher
            UpdateStatus("Downloading Launcher...");
            string launcherExe = Path.Combine(LauncherPath, "StudcraftLauncher.exe");

            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // in chunks rather than buffered whole in memory.
            using (var response = await _httpClient.GetAsync(manifest.Launcher.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // ContentLength is null when the server sends no length. In that case the loop
                // still writes the file but never moves the progress bar.
                long? totalBytes = response.Content.Headers.ContentLength;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(launcherExe, FileMode.Create))
                {
                    var buffer = new byte[8192];
                    long totalRead = 0;
                    int read;

                    // ReadAsync returns 0 only at the end of the stream. Only the `read` bytes are
                    // written, because the last chunk is usually shorter than the buffer.
                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;
                        if (totalBytes.HasValue)
                        {
                            // For example, 4096 of 16384 bytes gives a ratio of 0.25, which
                            // UpdateProgress shows as 25.
                            UpdateProgress((double)totalRead / totalBytes.Value);
                        }
                    }
                }
            }

            // 4. Create Shortcut (via PowerShell)
            UpdateStatus("Creating shortcuts...");
            // Task.Run keeps the blocking process wait off the UI thread.
            await Task.Run(() => CreateDesktopShortcut(launcherExe));
        }

        private void CreateDesktopShortcut(string targetPath)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktop, "Studcraft.lnk");

                // PowerShell single-quoted strings escape a quote by doubling it, so it's becomes
                // it''s. A null value becomes empty.
                string Quote(string value) => (value ?? string.Empty).Replace("'", "''");
                string script = $"$s=(New-Object -COM WScript.Shell).CreateShortcut('{Quote(shortcutPath)}');$s.TargetPath='{Quote(targetPath)}';$s.WorkingDirectory='{Quote(Path.GetDirectoryName(targetPath))}';$s.Save()";
                
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using var p = System.Diagnostics.Process.Start(psi);
                // Process.Start can return null, hence the null check. The wait is capped at 30
                // seconds, and the process is not killed if it runs longer.
                p?.WaitForExit(TimeSpan.FromSeconds(30));
            }
            catch (Exception) { /* ignore shortcut error, it's not critical */ }
        }

        private void UpdateStatus(string status)
        {
            // Invoke runs the update on the UI thread and blocks the caller until it is applied.
            Dispatcher.Invoke(() => StatusText.Text = status);
        }

        private void UpdateProgress(double progress)
        {
            // Converts a fraction from 0 to 1 into the 0 to 100 scale set on the bar.
            Dispatcher.Invoke(() => InstallProgress.Value = progress * 100);
        }

        // ── Window drag + buttons ──────────────────────────────────────────────

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is pressed, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    // JSON Models
    public class VersionManifest
    {
        /// <summary>
        /// With System.Text.Json, a JSON object missing any required property makes deserialization
        /// throw.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("launcher")]
        public required LauncherInfo Launcher { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("game")]
        public required GameInfo Game { get; set; }
    }
    public class LauncherInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public required string Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public required string Url { get; set; }
    }
    public class GameInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("latest_stable")]
        public required string LatestStable { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("versions")]
        public required Dictionary<string, GameVersionInfo> Versions { get; set; }
    }
    public class GameVersionInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("tag")]
        public required string Tag { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public required string Url { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("notes")]
        public required string Notes { get; set; }
    }
}
