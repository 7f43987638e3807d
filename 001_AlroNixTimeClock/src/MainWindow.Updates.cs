/*
 * Runs the one-time update check: it fetches update metadata and validates it, checks its RSA
 * signature, and compares its version with the running assembly. If the employee agrees, it
 * streams the installer into a partial file while showing progress, then checks its SHA-256 hash
 * against the signed value and checks its size and header. It then starts the installer with this
 * process's ID and shuts the application down. Every failure path returns early through LogUpdate.
 * The rest of the file holds small input helpers for combo boxes and the gallons field, a
 * staleness test for punch-history requests, and display records.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Case-insensitive names let camelCase JSON bind to the positional UpdateMetadata record.
    /// Absent strings still arrive as null, which is why the metadata check below tests each one
    /// for null or whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan PayWeekArizonaOffset = TimeSpan.FromHours(-7);

    private async Task CheckForUpdatesAsync()
    {
        // The flag is set before the first await, so a second call made during the check returns
        // at once.
        if (updateCheckStarted) return;
        updateCheckStarted = true;
        Window? updateWindow = null;
        try
        {
            // One client serves both the metadata request and the installer download. A timeout
            // raises TaskCanceledException, which the catch filter below handles.
            using var updateHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var request = new HttpRequestMessage(HttpMethod.Get, UpdateMetadataUrl);
            using var response = await updateHttp.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                LogUpdate($"Metadata check returned HTTP {(int)response.StatusCode}.");
                return;
            }
            var json = await response.Content.ReadAsStringAsync();
            var metadata = JsonSerializer.Deserialize<UpdateMetadata>(json, JsonOptions);
            if (metadata is null || !string.Equals(metadata.Platform, "windows-x64", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(metadata.Filename) || string.IsNullOrWhiteSpace(metadata.Version) ||
                string.IsNullOrWhiteSpace(metadata.Sha256) || string.IsNullOrWhiteSpace(metadata.Signature))
            {
                LogUpdate("Update metadata was incomplete.");
                return;
            }
            // Path.GetFileName strips any directory part, so equality means the name has no
            // separators. That keeps Path.Combine inside the Updates folder.
            if (!string.Equals(Path.GetFileName(metadata.Filename), metadata.Filename, StringComparison.Ordinal))
            {
                LogUpdate("Update metadata contained an unsafe filename.");
                return;
            }
            if (!VerifyUpdateSignature(metadata))
            {
                LogUpdate("Update metadata signature verification failed.");
                return;
            }

            // The informational version is tried first, then the assembly version, then "0.0.0".
            // TryNumericVersion later drops any suffix after '-' or '+'.
            var currentText = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
                              Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            if (!TryNumericVersion(currentText, out var current) || !TryNumericVersion(metadata.Version, out var remote))
            {
                LogUpdate($"Could not compare versions. Current={currentText}, Remote={metadata.Version}");
                return;
            }
            // Example: a current version of 1.4.2 and a remote version of 1.4.2 stop here, while a
            // remote version of 1.5.0 goes on to the prompt.
            if (remote <= current)
            {
                LogUpdate($"No update needed. Current={currentText}, Remote={metadata.Version}");
                return;
            }

            // No is the default button, so pressing Enter postpones the update.
            var choice = MessageBox.Show(this,
                $"AlroNix Time Clock version {metadata.Version} is available.\n\nInstall the update now? The program will close and restart when finished.",
                "ALRONIX — UPDATE AVAILABLE", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                LogUpdate($"Update {metadata.Version} postponed by employee.");
                return;
            }

            var updateStage = new TextBlock
            {
                Text = "Preparing to download the update...",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#152B3A"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            };
            var updateBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 24,
                IsIndeterminate = true
            };
            var updateDetail = new TextBlock
            {
                Text = "Connecting securely to PRIVARA Network.",
                FontSize = 13,
                Foreground = Brush("#384E60"),
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            var updatePanel = new StackPanel { Margin = new Thickness(22) };
            updatePanel.Children.Add(updateStage);
            updatePanel.Children.Add(updateBar);
            updatePanel.Children.Add(updateDetail);
            // updateWindow is non-null only once the employee has accepted the update. The catch
            // block uses this to decide whether to show a failure dialog.
            updateWindow = new Window
            {
                Title = "AlroNix — Updating",
                Width = 475,
                Height = 205,
                Content = updatePanel,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = true
            };
            updateWindow.Show();
            serverStatus.Text = $"UPDATE {metadata.Version} • DOWNLOADING";
            serverStatus.Foreground = Brush("#FFF2D5");
            serverBadge.Background = Brush("#5B4317");
            serverBadge.BorderBrush = Brush("#D69B37");

            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroNix", "Updates");
            Directory.CreateDirectory(directory);
            var finalPath = Path.Combine(directory, metadata.Filename);
            var partialPath = finalPath + ".partial";
            // This removes a leftover partial file from an earlier attempt that stopped midway,
            // since a failed download leaves its partial file on disk.
            if (File.Exists(partialPath)) File.Delete(partialPath);
            var downloadUri = new Uri(new Uri(UpdateBaseUrl), metadata.Filename);
            // ResponseHeadersRead returns once the headers arrive, so the body streams straight to
            // disk in 128 KiB chunks and is never held in memory.
            using (var download = await updateHttp.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead))
            {
                download.EnsureSuccessStatusCode();
                var expectedBytes = download.Content.Headers.ContentLength;
                await using var input = await download.Content.ReadAsStreamAsync();
                await using var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[131072];
                long receivedBytes = 0;
                var lastPercent = -1;
                int count;
                while ((count = await input.ReadAsync(buffer)) != 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, count));
                    receivedBytes += count;
                    // A missing or zero Content-Length takes the else branch, which shows only a
                    // byte count and leaves the bar indeterminate.
                    if (expectedBytes is > 0)
                    {
                        var percent = (int)Math.Clamp(receivedBytes * 100d / expectedBytes.Value, 0d, 100d);
                        // The UI is only redrawn when the whole percent changes. Example: 30 MB
                        // received of 60 MB gives 50. However many reads occur, this means at most
                        // 101 redraws.
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            updateBar.IsIndeterminate = false;
                            updateBar.Value = percent;
                            updateStage.Text = $"Downloading update... {percent}%";
                            updateDetail.Text = $"{receivedBytes / 1048576d:0.0} of {expectedBytes.Value / 1048576d:0.0} MB received";
                            serverStatus.Text = $"UPDATE {metadata.Version} • {percent}%";
                        }
                    }
                    else
                    {
                        updateStage.Text = "Downloading update...";
                        updateDetail.Text = $"{receivedBytes / 1048576d:0.0} MB received";
                    }
                }
            }
            updateStage.Text = "Verifying downloaded installer...";
            updateDetail.Text = "Checking the security signature and file integrity.";
            updateBar.IsIndeterminate = true;

            var partialHash = await Sha256FileAsync(partialPath);
            // The signed metadata carries the expected hash, and Sha256FileAsync returns lowercase
            // hex. The comparison ignores case anyway, so an uppercase digest still matches.
            if (!partialHash.Equals(metadata.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partialPath);
                LogUpdate("Downloaded installer checksum did not match signed metadata.");
                serverStatus.Text = "UPDATE • VERIFICATION FAILED";
                return;
            }
            bool validInstaller;
            await using (var check = File.OpenRead(partialPath))
            {
                // The file must meet the minimum byte length and start with the bytes 'M' and 'Z'.
                // Because && short-circuits, the second byte is only read if the first one
                // matches.
                validInstaller = check.Length >= 52428800 && check.ReadByte() == 'M' && check.ReadByte() == 'Z';
            }
            if (!validInstaller)
            {
                File.Delete(partialPath);
                LogUpdate("Downloaded installer failed PE/size validation.");
                serverStatus.Text = "UPDATE • VERIFICATION FAILED";
                return;
            }
            // The file is renamed to its final name only after it passes both checks. Overwrite is
            // enabled, so an installer of the same name from an earlier run is replaced.
            File.Move(partialPath, finalPath, true);
            LogUpdate($"Verified update {metadata.Version}: {finalPath}");
            updateStage.Text = "Installer verified — applying update...";
            updateDetail.Text = "The time clock will close and reopen after installation finishes.";
            updateBar.IsIndeterminate = true;
            serverStatus.Text = $"UPDATE {metadata.Version} • INSTALLING";
            var startInfo = new ProcessStartInfo
            {
                FileName = finalPath,
                Arguments = $"/quiet /wait-for-pid {Environment.ProcessId} /launch",
                UseShellExecute = true
            };
            // When Process.Start returns null, no new process was reported. The application then
            // stays open and the verified file stays in place.
            if (Process.Start(startInfo) is null)
            {
                LogUpdate("Windows did not start the verified update installer.");
                serverStatus.Text = "UPDATE • INSTALLER FAILED";
                return;
            }
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or JsonException or CryptographicException or System.ComponentModel.Win32Exception)
        {
            LogUpdate($"Update check failed safely: {ex.GetType().Name}: {ex.Message}");
            if (updateWindow is not null)
            {
                serverStatus.Text = "UPDATE • FAILED";
                MessageBox.Show(this,
                    "The update did not complete. Your current time clock is still available. Check the network connection and try again on the next launch.",
                    "ALRONIX — UPDATE FAILED", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // This runs on every exit path, including right after Shutdown is requested, so the
            // progress window never outlives the method.
            updateWindow?.Close();
        }
    }

    private static bool VerifyUpdateSignature(UpdateMetadata metadata)
    {
        if (!string.Equals(metadata.SignatureAlgorithm, "RSA-SHA256", StringComparison.OrdinalIgnoreCase)) return false;
        // The signed text is fixed-order and newline-terminated. Platform is the literal checked
        // earlier, and Required is formatted as "true" or "false". A change to any field or to its
        // order breaks verification.
        var canonical =
            "alronix-update-v1\n" +
            $"windows-x64\n{metadata.Version}\n{metadata.VersionCode}\n" +
            metadata.Filename + "\n" + metadata.Sha256 + "\n" + $"{metadata.Required}".ToLowerInvariant() + "\n";
        using var rsa = RSA.Create();
        rsa.ImportFromPem(UpdatePublicKeyPem);
        // The signature is Base64-decoded and checked as PKCS#1 v1.5 over SHA-256 of the UTF-8
        // canonical text.
        return rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(metadata.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private static bool TryNumericVersion(string text, out Version version)
    {
        // Only the text before the first '-' or '+' is parsed. Example: "2.1.0-beta+7" becomes
        // 2.1.0. A single number such as "5" fails, because Version needs two to four parts.
        return Version.TryParse(text.Split('-', '+')[0], out version!);
    }

    private static async Task<string> Sha256FileAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream);
        // Convert.ToHexString returns uppercase hex, so it is lowercased here. Example: 32 hash
        // bytes become 64 lowercase characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void LogUpdate(string message)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroNix");
            Directory.CreateDirectory(directory);
            // Each line starts with a round-trip ("O") local timestamp that includes the UTC
            // offset, and is appended to updater.log.
            File.AppendAllText(Path.Combine(directory, "updater.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch { /* Logging must never interrupt the time clock. */ }
    }

    internal static string? GetSelectedValue(ComboBox box)
    {
        var value = box.SelectedItem?.ToString();
        // Returns null when nothing is selected or the item text is exactly "None". This match is
        // case-sensitive, unlike GetSelectedOption.
        return value is null or "None" ? null : value;
    }

    internal static bool TryParseGallons(TextBox? box, out decimal? gallons)
    {
        gallons = null;
        // A null box counts as success with gallons set to null, so a form without the field still
        // validates.
        if (box is null) return true;
        var text = box.Text.Trim();
        // The current culture is tried first and the invariant culture second. An empty or
        // non-numeric entry fails both and returns false.
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                              System.Globalization.CultureInfo.CurrentCulture, out var value) &&
            !decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                              System.Globalization.CultureInfo.InvariantCulture, out value))
            return false;
        // Accepts 0 to 1000 with at most two decimals. Example: 12.50 passes, but 12.345 rounds to
        // 12.34, which differs from the input, so it is rejected.
        if (value < 0m || value > 1000m || decimal.Round(value, 2) != value) return false;
        gallons = value;
        return true;
    }

    internal static string? GetSelectedOption(ComboBox combo)
    {
        var value = combo.SelectedItem?.ToString();
        // Treats a missing selection, or "None" in any letter case, as no choice.
        return value is null || string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ? null : value;
    }

    private bool IsCurrentPunchHistoryRequest(ref PunchHistoryRequest request)
    {
        // A request is stale if a newer request has bumped the version counter, if the page is no
        // longer "Time Punches", or if the session token has changed. Results from a stale request
        // should be discarded.
        return request.version == punchHistoryRequestVersion && currentPage == "Time Punches" && sessionToken == request.token;
    }

    private sealed record AdminPunchItem(long Id, string Action, DateTimeOffset AtUtc)
    {
        public override string ToString()
        {
            // The stored UTC instant is shown in local time, followed by the punch ID after '#'.
            return $"{Action}  —  {AtUtc.ToLocalTime():ddd MMM d, yyyy h:mm:ss tt}  (#{Id})";
        }
    }

    private sealed record DispatchEmployeeOption(string EmployeeId, string DisplayName)
    {
        public override string ToString()
        {
            // Example: display name "Pat" with ID 42 shows as "Pat (ID 42)".
            return $"{DisplayName} (ID {EmployeeId})";
        }
    }

    private sealed record AdminDirectoryEmployee(
        string EmployeeId, string DisplayName, string MainTitle, bool IsActive, bool HasCredential,
        string[] DutyStatuses)
    {
        public override string ToString()
        {
            // Inactive employees get an "INACTIVE • " prefix. Active ones show only the name and
            // ID.
            return $"{(IsActive ? "" : "INACTIVE • ")}{DisplayName}  •  ID {EmployeeId}";
        }
    }

    /// <summary>
    /// Filled from the metadata JSON. Signature, SignatureAlgorithm and Platform are not themselves
    /// part of the signed text. Platform is still covered, because it must equal the literal that
    /// is signed.
    /// </summary>
    private sealed record UpdateMetadata(
        string Platform, string Filename, string Version, long VersionCode, string Sha256, string Signature,
        string SignatureAlgorithm, bool Required);

    /// <summary>
    /// Captures the version counter and session token at the moment a history load starts, for
    /// comparison by IsCurrentPunchHistoryRequest.
    /// </summary>
    private record struct PunchHistoryRequest(int version, string? token);

    private sealed partial record AdminEmployeeOption(
        string EmployeeId, string DisplayName, string MainTitle, bool HasCredential);
}
