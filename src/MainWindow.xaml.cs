/*
 * Installs, updates, launches or uninstalls a game client kept in a folder under
 * LocalApplicationData, all driven from one bootstrapper window. The constructor works out the
 * shared paths and checks whether version.txt exists, then starts StartSequence. StartSequence
 * moves all work onto a thread-pool task and sends every UI change back through Dispatcher.Invoke.
 * A first run downloads a zip to a temp file, extracts it, copies the running executable into
 * LocalApplicationData, makes shortcuts and writes protocol registry keys. Later runs compare a
 * remote version string, update if it differs, then start a player or studio executable using
 * arguments parsed from a protocol URI on the command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;

namespace JalvoDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client is reused for the version check and for every download during the window's
        /// lifetime.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// The download methods write this temp zip and the extract methods unpack and delete it.
        /// It lives outside directoryPath, so emptying the install folder leaves it intact.
        /// </summary>
        private string tempClientPathString;
        private string directoryPath;
        /// <summary>
        /// Holds a percentage from 0 to 100, written by the download loops and CompleteSequence.
        /// UpdateProgress copies it to the bar, so set it before calling that.
        /// </summary>
        private int progress;
        private string versionFile;
        /// <summary>
        /// Read only once, at construction. A run that installs does not change it, so launching
        /// only happens on a later start.
        /// </summary>
        private bool isInstalled;
        private string localAppdata;
        public MainWindow()
        {
            InitializeComponent();
            httpClient = new HttpClient();
            localAppdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Install root. The install path, the update path and uninstall all delete it
            // recursively, so anything placed here is lost on those paths.
            directoryPath = Path.Combine(localAppdata, "Eldatro");
            tempClientPathString = Path.Combine(Path.GetTempPath(), "rovice_Client.temp.download");
            versionFile = Path.Combine(directoryPath, "version.txt");
            isInstalled = File.Exists(versionFile);
            // Stays indeterminate until a download sets it to determinate and starts reporting
            // real percentages.
            loadingBar.IsIndeterminate = true;
            barText.Text = "Eldatro-ing...";
            // StartSequence is async void and is not awaited, so the constructor returns and the
            // window shows while the work goes on.
            StartSequence();
        }
        private async void StartSequence()
        {
            progress = 0;
            UpdateProgress();
            // Runs on a pool thread so that file, network and registry work doesn't freeze the
            // window. Because of that, every control access goes through Dispatcher.Invoke.
            await Task.Run(async () =>
            {
                // Index 0 is the executable path, so real arguments start at index 1.
                string[] argumentsCmd = Environment.GetCommandLineArgs();
                // Checked before isInstalled. uninstallEldatro ends the process through
                // Environment.Exit on every path, so control never reaches the launch or install
                // branch after it.
                if (argumentsCmd.Contains("/uninstall"))
                {
                    await uninstallEldatro();
                }
                if (isInstalled)
                {
                    // When the server reports a different version, Updator replaces the files and
                    // then exits the process through the updater. When the version matches or the
                    // check fails, it returns and launching goes on with what is on disk.
                    await Updator();
                    Dispatcher.Invoke(() =>
                    {
                        barText.Text = "Launching Eldatro...";
                    });
                    string pathToExe = "none";
                    // The /studio flag comes from the studio shortcut made by InstallSteps. It
                    // takes priority over any URI argument and skips the file-existence check used
                    // for players.
                    if (argumentsCmd.Contains("/studio"))
                    {
                        pathToExe = Path.Combine(directoryPath, "2016-Studio", "EldatroStudioBeta.exe");
                        Process.Start(pathToExe, "");
                        Dispatcher.Invoke(() =>
                        {
                            Close();
                        });
                        return;
                    }
                    // Having no argument beyond the executable path, as with the plain shortcut
                    // whose arguments are empty, opens the games page in the default browser
                    // instead of starting a player.
                    if(argumentsCmd == null || argumentsCmd.Length == 1 || argumentsCmd[0] == null)
                    {
                        try
                        {
                            // UseShellExecute lets the shell hand the URL to the default browser.
                            // On .NET Core it defaults to false, and starting a URL fails without
                            // it.
                            Process.Start(new ProcessStartInfo("https://www.gameportal.example/games") { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error opening browser: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        Dispatcher.Invoke(() =>
                        {
                            Close();
                        });
                        return;
                    }
                    // argv[1] is what replaces "%1" in the protocol's shell\open\command key, that
                    // is, the whole URI handed over by the browser.
                    string URI = argumentsCmd[1];
                    string[] keyValuePairs = URI.Split('+');
                    var arguments = new Dictionary<string, string>();
                    foreach (var pair in keyValuePairs)
                    {
                        // Split with a count of 2 cuts only at the first colon, so "j:a:b" gives
                        // key "j" and value "a:b", which keeps colons inside URLs. The value is
                        // then percent-decoded, so "%20" becomes a space. A pair with no colon
                        // leaves parts with a single element, and a repeated key makes Add throw.
                        var parts = pair.Split(new[] { ':' }, 2);
                        var key = parts[0];
                        var value = Uri.UnescapeDataString(parts[1]);
                        arguments.Add(key, value);
                    }
                    // The indexer throws KeyNotFoundException if the URI has no clientVersion
                    // pair. The same applies to placelauncherurl and gameinfo below.
                    string ClientVersion = arguments["clientVersion"];
                    // Only "2016" and "2018" map to a player folder. Any other value leaves the
                    // "none" sentinel, which is caught below.
                    if(ClientVersion == "2016")
                    {
                        pathToExe = Path.Combine(directoryPath, "2016-Player", "EldatroPlayerBeta.exe");
                    }
                    if (ClientVersion == "2018")
                    {
                        pathToExe = Path.Combine(directoryPath, "2018-Player", "EldatroPlayerBeta.exe");
                    }
                    // A sentinel that is still set means an unrecognised clientVersion. This case
                    // and the missing-file case below show the same message and close.
                    if (pathToExe == "none")
                    {
                        MessageBox.Show("Unable to locate EldatroPlayerBeta.exe.", "Failed to open Eldatro", MessageBoxButton.OK, MessageBoxImage.Error);
                        Dispatcher.Invoke(() =>
                        {
                            Close();
                        });
                        return;
                    }
                    // Reached when the version is recognised but that player folder is absent from
                    // the extracted files.
                    if (!File.Exists(pathToExe))
                    {
                        MessageBox.Show("Unable to locate EldatroPlayerBeta.exe.", "Failed to open Eldatro", MessageBoxButton.OK, MessageBoxImage.Error);
                        Dispatcher.Invoke(() =>
                        {
                            Close();
                        });
                        return;
                    }
                    // ArgumentList quotes each item as needed, so a decoded value that contains
                    // spaces still reaches the player as a single argument.
                    ProcessStartInfo playerStartInfo = new ProcessStartInfo(pathToExe);
                    // The flags pair up: -a takes the fixed negotiate URL, -j the placelauncherurl
                    // value and -t the gameinfo value.
                    playerStartInfo.ArgumentList.Add("-a");
                    playerStartInfo.ArgumentList.Add("https://www.gameportal.example/Login/Negotiate.ashx");
                    playerStartInfo.ArgumentList.Add("-j");
                    playerStartInfo.ArgumentList.Add(arguments["placelauncherurl"]);
                    playerStartInfo.ArgumentList.Add("-t");
                    playerStartInfo.ArgumentList.Add(arguments["gameinfo"]);
                    Process.Start(playerStartInfo);
                    Dispatcher.Invoke(() =>
                    {
                        Close();
                    });
                }
                else
                {
                    // These steps must run in this order. The folder has to exist before
                    // DownloadFilesAsync deletes it, extraction needs the temp zip, and
                    // InstallSteps points shortcuts at icons from the extracted files.
                    // CompleteSequence only sets the final text and a full bar.
                    await Task.Run(async () =>
                    {
                        CreateInstallDirectory();
                        await DownloadFilesAsync();
                        ExtractFiles();
                        InstallSteps();
                        RegistrySetup();
                        CompleteSequence();
                    });
                    // Keeps the finished message on screen for three seconds before the window
                    // closes; nothing is launched on this run.
                    await Task.Delay(3000);
                    Dispatcher.Invoke(() =>
                    {
                        Close();
                    });
                }

            });
        }

        /// <summary>
        /// Registers a per-user jalvodex URL protocol that runs the copied bootstrapper with the
        /// URI as its argument. It also writes Capabilities, a RegisteredApplications entry and an
        /// Add/Remove Programs entry whose uninstall command passes /uninstall. Every key is under
        /// HKEY_CURRENT_USER. Any exception shows a message and ends the process with exit code 0.
        /// </summary>
        private void RegistrySetup()
        {
            Dispatcher.Invoke(() =>
            {
                barText.Text = "Setting up registry...";
                loadingBar.IsIndeterminate = true;
            });
            
            try
            {
                // This is the same path InstallSteps copies the executable to, and every key below
                // points at it.
                string appPath = Path.Combine(localAppdata, "EldatroBootstrapper.exe");

                using (RegistryKey protocolKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\jalvodex"))
                {
                    if (protocolKey != null)
                    {
                        // The default value is the display name. The empty "URL Protocol" value is
                        // what makes Windows treat this class as a URL scheme handler.
                        protocolKey.SetValue(string.Empty, "URL: Launcher for Eldatro.");
                        protocolKey.SetValue("URL Protocol", string.Empty);

                        using (RegistryKey iconKey = protocolKey.CreateSubKey("DefaultIcon"))
                        {
                            // ",1" selects the icon at index 1 inside the executable.
                            iconKey?.SetValue(string.Empty, $"{appPath},1");
                        }

                        using (RegistryKey commandKey = protocolKey.CreateSubKey(@"shell\open\command"))
                        {
                            // Quoting both the path and %1 keeps paths and URIs that contain
                            // spaces as single arguments. Windows replaces %1 with the full URI.
                            commandKey?.SetValue(string.Empty, $"\"{appPath}\" \"%1\"");
                        }
                    }
                }

                // OpenSubKey with write access returns null when the key doesn't already exist, so
                // the ProgId is written only if that association key is already there.
                using (RegistryKey urlAssociationKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\jalvodex", true))
                {
                    urlAssociationKey?.SetValue("ProgId", $"Applications\\{Path.GetFileName(appPath)}");
                }

                // CreateSubKey opens the key if it exists or creates it if not, so running setup
                // again overwrites the same values.
                using (RegistryKey applicationKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications\{Path.GetFileName(appPath)}\Capabilities"))
                {
                    if (applicationKey != null)
                    {
                        applicationKey.SetValue("ApplicationDescription", "Launcher for Eldatro.");
                        applicationKey.SetValue("ApplicationName", "JalvoDex");

                        using (RegistryKey fileAssociationKey = applicationKey.CreateSubKey("FileAssociations"))
                        {
                            fileAssociationKey?.SetValue(".jalvodex", "jalvodex");
                        }
                    }
                }

                using (RegistryKey registeredAppsKey = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                {
                    // The value is the path of the Capabilities key written just above, relative
                    // to HKEY_CURRENT_USER.
                    registeredAppsKey?.SetValue("JalvoDex", $@"Software\Classes\Applications\{Path.GetFileName(appPath)}\Capabilities");
                }
                using (RegistryKey uninstallKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalvoDex"))
                {
                    uninstallKey?.SetValue("DisplayName", "JalvoDex");
                    // Add/Remove Programs runs this command, and StartSequence routes /uninstall
                    // to uninstallEldatro.
                    uninstallKey?.SetValue("UninstallString", $"\"{appPath}\" /uninstall");
                    uninstallKey?.SetValue("QuietUninstallString", $"\"{appPath}\" /uninstall");
                    uninstallKey?.SetValue("DisplayIcon", $"{appPath},1");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show($"Error setting up registry: {e.Message}");
                Environment.Exit(0);
            }
        }
        

        /// <summary>
        /// Compares the text of the local version.txt with the server's client-version string. If
        /// they are equal, it reports no update and returns. If they differ, it downloads and
        /// extracts the client, fetches a new bootstrapper and runs the updater, which exits the
        /// process. If GetStringAsync throws for any reason, response becomes null and launching
        /// goes on with the installed files.
        /// </summary>
        private async Task Updator()
        {
            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = true;
                barText.Text = "Checking for updates...";
                loadingBar.Value = 0;
            });

            // Read before any update step, because UpdateDownloadFilesAsync deletes the folder
            // that holds this file.
            string currentEldatroClientVersion = File.ReadAllText(versionFile);
            string response;
            try
            {
                response = await httpClient.GetStringAsync("https://www.gameportal.example/setup/client-version");
            }
            catch (Exception)
            {
                response = null;
            }


            if (response != null)
            {
                // Surrounding whitespace is trimmed from the remote text before the exact,
                // case-sensitive comparison.
                string remoteEldatroClientVersion = response.Trim();

                if (currentEldatroClientVersion == remoteEldatroClientVersion)
                {
                    Dispatcher.Invoke(() =>
                    {
                        barText.Text = "No updates available. Launching Eldatro.";
                        loadingBar.Value = 100;

                    });
                }
                else
                {

                    Dispatcher.Invoke(() =>
                    {
                        barText.Text = "Update available. Downloading...";
                    });

                    // The order matters. The download empties the install folder only after the
                    // zip is saved, extraction refills it, and RunUpdaterExecutable looks for
                    // updater.exe in the folder just refilled.
                    await UpdateDownloadFilesAsync();
                    ExtractUpdateFiles();
                    await DownloadUpdatedBootstrapperAsync();
                    RunUpdaterExecutable();
                }
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    barText.Text = "Update check failed.";
                    loadingBar.IsIndeterminate = true;
                });
            }
        }
        /// <summary>
        /// Streams a new bootstrapper to a separate file in LocalApplicationData, beside the
        /// installed copy rather than over it. A failure only shows a message, so
        /// RunUpdaterExecutable still runs afterwards.
        /// </summary>
        private async Task DownloadUpdatedBootstrapperAsync()
        {
            Dispatcher.Invoke(() =>
            {
                barText.Text = "Downloading updated bootstrapper...";
            });
            progress = 0;
            UpdateProgress();
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in 8 KB chunks with progress updates instead of being buffered whole.
                using (HttpResponseMessage response = await httpClient.GetAsync("https://www.gameportal.example/setup/download", HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        long? totalBytes = response.Content.Headers.ContentLength;
                        long bytesRead = 0;
                        using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                        {
                            using (FileStream fileStream = File.Create(Path.Combine(localAppdata, "EldatroBootstrapperUpdated.exe")))
                            {
                                byte[] buffer = new byte[8192];
                                int read;

                                while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    bytesRead += read;

                                    // If Content-Length is missing, totalBytes is null and this
                                    // lifted comparison is false, so the bar stays at 0 until it
                                    // is set to 100 after the loop. For example, 4096 of 8192
                                    // bytes gives 409600 / 8192 = 50. Multiplying before dividing
                                    // keeps whole-percent precision in long arithmetic.
                                    if (totalBytes > 0)
                                    {
                                        progress = (int)((bytesRead * 100) / totalBytes);
                                        UpdateProgress();
                                    }
                                }
                            }
                        }
                        progress = 100;
                        UpdateProgress();
                    }
                    else
                    {
                        MessageBox.Show("Error downloading updated bootstrapper: " + response.ReasonPhrase, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error downloading updated bootstrapper: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts updater.exe with this process's arguments, closes the window and exits, so
        /// nothing after the Updator call in StartSequence runs. If Process.Start throws, the
        /// message is shown, Updator returns, and the launch goes on with the newly extracted
        /// files.
        /// </summary>
        private void RunUpdaterExecutable()
        {
            try
            {
                string pathToUpdater = Path.Combine(directoryPath, "updater.exe");
                // GetCommandLineArgs includes the executable path at index 0. The updater
                // therefore gets that path as its first argument, followed by the original ones
                // such as /studio or the protocol URI.
                string[] passedArguments = Environment.GetCommandLineArgs();
                Process.Start(pathToUpdater, passedArguments);
                Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error running updater: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes sure the folder exists so that Directory.Delete in DownloadFilesAsync, which
        /// throws on a missing folder, succeeds on a fresh machine.
        /// </summary>
        private void CreateInstallDirectory()
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        private async Task DownloadFilesAsync()
        {
            Dispatcher.Invoke(() =>
            {
                barText.Text = "Preparing to download Eldatro...";
            });

            // Recursively removes anything left from an earlier install before downloading. This
            // is why CreateInstallDirectory must run first.
            Directory.Delete(directoryPath, true);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = false;
                barText.Text = "Downloading Eldatro...";
            });
            progress = 0;
            UpdateProgress();
            try
            {
                // Uses the same endpoint as the update download. A non-success status or any
                // exception ends the process, so the later install steps only run after the zip
                // has been written.
                using (HttpResponseMessage response = await httpClient.GetAsync("https://www.gameportal.example/setup/client-download", HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (FileStream fileStream = new FileStream(tempClientPathString, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            long? totalBytes = response.Content.Headers.ContentLength;
                            byte[] buffer = new byte[8192];
                            long bytesRead = 0;
                            int read;

                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                bytesRead += read;

                                if (totalBytes > 0)
                                {
                                    progress = (int)((bytesRead * 100) / totalBytes);
                                    UpdateProgress();
                                }
                            }
                            progress = 100;
                            UpdateProgress();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error downloading files: " + response.ReasonPhrase, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error downloading files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Does the same streaming download as DownloadFilesAsync, but empties the install folder
        /// after the zip is saved rather than before. A failed download therefore leaves the
        /// current install in place, and the process exits.
        /// </summary>
        private async Task UpdateDownloadFilesAsync()
        {
            Dispatcher.Invoke(() =>
            {
                barText.Text = "Preparing to download update...";
            });

            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = false;
                barText.Text = "Downloading update...";
            });
            progress = 0;
            UpdateProgress();
            try
            {
                using (HttpResponseMessage response = await httpClient.GetAsync("https://www.gameportal.example/setup/client-download", HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (FileStream fileStream = new FileStream(tempClientPathString, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            long? totalBytes = response.Content.Headers.ContentLength;
                            byte[] buffer = new byte[8192];
                            long bytesRead = 0;
                            int read;

                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                bytesRead += read;

                                if (totalBytes > 0)
                                {
                                    progress = (int)((bytesRead * 100) / totalBytes);
                                    UpdateProgress();
                                }
                            }
                            progress = 100;
                            UpdateProgress();
                        }
                        // Emptying the folder here means ExtractToDirectory will not meet files
                        // that already exist, which it rejects with an IOException. The temp zip
                        // sits outside this folder and survives the delete.
                        Directory.Delete(directoryPath, true);
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error downloading update files: " + response.ReasonPhrase, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error downloading update files: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Unpacks the temp zip into the install folder that DownloadFilesAsync just emptied, then
        /// deletes the zip. Any error shows a message and exits the process, so the install
        /// sequence stops here.
        /// </summary>
        private void ExtractFiles()
        {
            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = true;
                barText.Text = "Extracting Eldatro...";
            });
            try
            {
                ZipFile.ExtractToDirectory(tempClientPathString, directoryPath);
                File.Delete(tempClientPathString);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error extracting files: {ex.Message}");
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Same as ExtractFiles with update wording. It relies on UpdateDownloadFilesAsync having
        /// emptied the folder first.
        /// </summary>
        private void ExtractUpdateFiles()
        {
            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = true;
                barText.Text = "Extracting update...";
            });
            try
            {
                ZipFile.ExtractToDirectory(tempClientPathString, directoryPath);
                File.Delete(tempClientPathString);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error extracting files: {ex.Message}");
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Copies the running executable to the fixed bootstrapper path, overwriting any earlier
        /// copy. It then creates two desktop shortcuts to that copy, one with no arguments and one
        /// with /studio, using icons from the extracted icons folder. Errors only show a message,
        /// and registry setup still runs afterwards.
        /// </summary>
        private void InstallSteps()
        {
            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = false;
                barText.Text = "Installing Eldatro...";
            });
            try
            {
                
                string appPath = Path.Combine(localAppdata, "EldatroBootstrapper.exe");
                // MainModule.FileName is the full path of the executable currently running.
                File.Copy(Process.GetCurrentProcess().MainModule.FileName, appPath, true);

                CreateDesktopShortcut(
                    "Eldatro",
                    appPath,
                    "",
                    Path.Combine(this.directoryPath, "icons", "player.ico")
                );

                CreateDesktopShortcut(
                    "Eldatro Studio",
                    appPath,
                    "/studio",
                    Path.Combine(this.directoryPath, "icons", "studio.ico")
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error Installing Eldatro: " + ex.Message);
            }
        }
        /// <summary>
        /// Builds a .lnk file on the user's desktop through the WScript.Shell COM object. The
        /// object is bound late with dynamic, so no interop assembly is referenced. Failures show a
        /// message and are not rethrown.
        /// </summary>
        private void CreateDesktopShortcut(string shortcutName, string targetPath, string arguments = null, string iconPath = null)
        {
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                string desktopPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"{shortcutName}.lnk"
                );

                dynamic shortcut = shell.CreateShortcut(desktopPath);

                shortcut.TargetPath = targetPath;
                shortcut.Arguments = arguments;
                // With no icon path, the target's first icon is used, for example "app.exe,0".
                shortcut.IconLocation = string.IsNullOrEmpty(iconPath) ? $"{targetPath},0" : iconPath;
                shortcut.Description = $"Launch {shortcutName}";

                shortcut.Save();

                // FinalReleaseComObject releases the runtime callable wrappers now instead of
                // waiting for finalization.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating desktop shortcut for {shortcutName}: {ex.Message}");
            }
        }
        /// <summary>
        /// Last install step. It shows the finished text and forces a full bar, whatever the
        /// download reported.
        /// </summary>
        private void CompleteSequence()
        {
            Dispatcher.Invoke(() =>
            {
                loadingBar.IsIndeterminate = false;
                barText.Text = "Finished Installing Eldatro! 🎉";
            });
            progress = 100;
            UpdateProgress();
        }
        /// <summary>
        /// Dispatcher.Invoke blocks the calling pool thread until the bar is set, so each download
        /// chunk waits for one UI update.
        /// </summary>
        private void UpdateProgress()
        {
            Dispatcher.Invoke(() =>
            {
                loadingBar.Value = progress;
            });
        }
        /// <summary>
        /// Deletes every registry key RegistrySetup wrote, the copied bootstrapper and the install
        /// folder, then hands deletion of the running copy to a hidden cmd process and exits. Each
        /// step has its own try block, so one failure is reported and the rest still run. Every
        /// path ends in Environment.Exit.
        /// </summary>
        private async Task uninstallEldatro() {
            Dispatcher.Invoke(() =>
            {
                barText.Text = "Uninstalling...";
                loadingBar.IsIndeterminate = true;
                loadingBar.Value = 0;
            });

            try
            {
                string appPath = Path.Combine(localAppdata, "EldatroBootstrapper.exe");
                await Task.Run(() =>
                {
                    try
                    {
                        // With throwOnMissingSubKey set to false, each delete does nothing when
                        // the key is absent, so a partial install can still be uninstalled.
                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\jalvodex", false);
                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\jalvodex", false);
                        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\Applications\{Path.GetFileName(appPath)}", false);

                        using (RegistryKey registeredAppsKey = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                        {
                            // Passing false likewise makes DeleteValue ignore a value that is
                            // missing.
                            registeredAppsKey?.DeleteValue("JalvoDex", false);
                        }

                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalvoDex", false);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error removing from registry: " + ex.Message);
                    }

                    Dispatcher.Invoke(() =>
                    {
                        barText.Text = "Deleting files...";
                    });

                    try
                    {
                        // When the running process is the installed copy, as when started from
                        // Add/Remove Programs, its file is in use. The copy is skipped here and
                        // left to the cmd step below.
                        if (Process.GetCurrentProcess().MainModule.FileName != appPath)
                        {
                            File.Delete(appPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error removing files: " + ex.Message);

                    }
                    try
                    {
                        Directory.Delete(directoryPath, true);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error removing files: " + ex.Message);
                    }

                    Dispatcher.Invoke(() =>
                    {
                        barText.Text = "Finally.. removing bootstrapper...";
                    });
                    // Blocks this pool thread for three seconds so the last status stays visible
                    // before the process ends.
                    Task.Delay(3000).Wait();
                    // ping -n 2 to loopback sends two echo requests about a second apart. This
                    // gives the Exit call below time to end this process before del removes the
                    // executable. Output is discarded through nul.
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/C ping 127.0.0.1 -n 2 > nul & del \"{appPath}\"",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    });
                    Environment.Exit(0);

                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error uninstalling: " + ex.Message);
                Environment.Exit(0);
            }
        }
    }
}
