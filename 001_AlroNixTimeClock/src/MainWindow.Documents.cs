/*
 * Builds the cards of the employee documents panel from server JSON and handles downloading a
 * stored document. A credential card maps the server's status to a label and accent colour and
 * formats the expiration date. It adds a VIEW button when a document exists, plus a date picker
 * and an upload button. Earlier files get a plain card showing their upload time in the pay-week
 * offset. Viewing downloads the bytes with the session token, asks where to save them and opens
 * the saved file with its associated program. Photos are prepared for upload by re-encoding them
 * as JPEG, while PDFs are left alone.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace AlroNix.TimeClock;

// Employee documents: credential cards, renewed-document uploads and viewing a stored document.
public partial class MainWindow : Window
{
    private sealed record EmployeeDocumentOption(string EmployeeId, string DisplayName)
    {
        public string Label => $"{DisplayName} (ID {EmployeeId})";
        /// <summary>
        /// List and combo controls that show items without a template display ToString, so they
        /// show Label.
        /// </summary>
        public override string ToString() => Label;
    }

    // "CDL" stays, "MedicalCard" / "medical_card" / "medical-card" -> "Medical Card".
    private static string CredentialLabel(string credentialType)
    {
        // Inserts a space where a lowercase letter or digit meets an uppercase letter, and inside
        // an uppercase run before a capital followed by a lowercase letter. For example,
        // "MedicalCard" becomes "Medical Card", "CDLCard" becomes "CDL Card" and "CDL" is
        // unchanged. A null type is treated as "".
        var words = Regex.Replace(credentialType ?? "", "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        // Collapses each run of whitespace, underscores or hyphens into one space, so
        // "medical_card" and "medical-card" both become "medical card".
        words = Regex.Replace(words, @"[\s_\-]+", " ").Trim();
        // ToTitleCase capitalises first letters but leaves all-uppercase words as they are, which
        // keeps "CDL" intact. Input that is empty after cleaning gives "Credential".
        return words.Length == 0 ? "Credential" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words);
    }

    /// <summary>
    /// Runs synchronously and returns a completed Task. Nothing is added when the list panel is
    /// absent or the JSON has no credentialType.
    /// </summary>
    private Task AddEmployeeCredentialCardAsync(JsonElement status, string targetEmployeeId, bool isOwnRecord)
    {
        string credentialType = ReadString(status, "credentialType") ?? "";
        if (employeeDocumentsList is null || credentialType.Length == 0) return Task.CompletedTask;
        string? documentId = ReadString(status, "documentId");
        string? expirationDate = ReadString(status, "expirationDate");
        // An unknown status is spaced and upper-cased through CredentialLabel and drawn in grey;
        // for example, "UnderReview" becomes "UNDER REVIEW". A missing status becomes "" and so
        // reads "CREDENTIAL".
        var (statusText, accent) = (ReadString(status, "status") ?? "") switch
        {
            "Current" => ("CURRENT", "#3FAE6A"),
            "ExpiringSoon" => ("EXPIRING SOON", "#D8B45C"),
            "Expired" => ("EXPIRED", "#D64545"),
            "Missing" => ("MISSING", "#D64545"),
            var other => (CredentialLabel(other).ToUpperInvariant(), "#8FA3B5")
        };
        // The date is parsed with the invariant culture and printed as abbreviated month, day and
        // year. A value that cannot be parsed is still shown, as the raw text after "Expires".
        string expires = string.IsNullOrWhiteSpace(expirationDate) ? "No expiration date on file"
            : DateTime.TryParse(expirationDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? $"Expires {date:MMM d, yyyy}" : $"Expires {expirationDate}";

        var stack = new StackPanel();
        stack.Children.Add(Label(CredentialLabel(credentialType), 17, "#FFFFFF", true, 0));
        // Without a document ID, the line says "No document on file" even when an expiration date
        // was sent.
        stack.Children.Add(Label($"{statusText}  •  {(documentId is null ? "No document on file" : expires)}", 14, accent, true, 3));
        var hint = Label((isOwnRecord ? "Renewed yours? " : "Renewed? ") + "Pick the new expiration date, then upload a clear photo or PDF of the "
            + (isOwnRecord ? "renewed document." : "employee's renewed document."), 13, "#C9DAE6", false, 6);
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);

        var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        if (documentId is not null)
        {
            var view = NavButton("VIEW", "#1F7A8C", 110, async () => await ViewEmployeeCredentialAsync(targetEmployeeId, documentId));
            view.Margin = new Thickness(0, 6, 10, 6);
            actions.Children.Add(view);
        }
        // The picker is not checked here. The upload lambda reads SelectedDate when the button is
        // clicked, so the date chosen just before the click is used, and it may be null.
        var datePicker = new DatePicker { Width = 190, Height = 40, FontSize = 15, Margin = new Thickness(0, 6, 10, 6), VerticalContentAlignment = VerticalAlignment.Center };
        actions.Children.Add(datePicker);
        actions.Children.Add(NavButton(documentId is null ? "UPLOAD DOCUMENT" : "UPLOAD RENEWED DOCUMENT", "#14844E", 280,
            async () => await UploadEmployeeCredentialAsync(targetEmployeeId, credentialType, datePicker.SelectedDate)));
        stack.Children.Add(actions);

        // The border takes the status accent, so expired and missing credentials are outlined in
        // red.
        employeeDocumentsList.Children.Add(new Border
        {
            Margin = new Thickness(8, 5, 8, 7), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(10),
            Background = Brush("#102A44"), BorderBrush = Brush(accent), BorderThickness = new Thickness(1), Child = stack
        });
        return Task.CompletedTask;
    }

    private Task AddEmployeeLegacyFileCardAsync(JsonElement file)
    {
        if (employeeDocumentsList is null) return Task.CompletedTask;
        string uploadedAtUtc = ReadString(file, "uploadedAtUtc") ?? "";
        // AssumeUniversal makes a timestamp without an offset count as UTC before it is shifted to
        // PayWeekArizonaOffset for display.
        string uploaded = DateTimeOffset.TryParse(uploadedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? $"Uploaded {at.ToOffset(PayWeekArizonaOffset):MMM d, yyyy h:mm tt} (Arizona time)" : "Upload date not available";
        var stack = new StackPanel();
        stack.Children.Add(Label("EARLIER FILE  •  " + (ReadString(file, "fileName") ?? "Unnamed file"), 15, "#FFFFFF", true, 0));
        stack.Children.Add(Label(uploaded, 13, "#C9DAE6", false, 3));
        employeeDocumentsList.Children.Add(new Border
        {
            Margin = new Thickness(8, 5, 8, 7), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(10),
            Background = Brush("#102A44"), BorderBrush = Brush("#54718B"), BorderThickness = new Thickness(1), Child = stack
        });
        return Task.CompletedTask;
    }

    // Photos are re-encoded as JPEG the way receiving does it; a PDF is sent as it is (null).
    private static byte[]? CreateCompressedImageBytesIfNeeded(string path)
    {
        // Only a ".pdf" extension, in any letter case, skips re-encoding. Every other file is
        // treated as a photo, which is why the extension helper reports "jpg".
        if (NormalizeEmployeeDocumentExtension(path) == "pdf") return null;
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        // DecodePixelWidth makes the decode 2000 pixels wide, with the height scaled in proportion
        // because only the width is set.
        var source = new BitmapImage(); source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.DecodePixelWidth = 2000; source.UriSource = new(path); source.EndInit();
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 }; encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream(); encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// ".PDF" and ".pdf" both give "pdf". Every other extension, including ".png" or none at all,
    /// gives "jpg", because such files are re-encoded as JPEG before sending.
    /// </summary>
    private static string NormalizeEmployeeDocumentExtension(string path) =>
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) ? "pdf" : "jpg";

    private async Task ViewEmployeeCredentialAsync(string employeeId, string documentId)
    {
        // Without a session token, nothing is requested and nothing is reported.
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        // Reports a problem both in the page message, when the documents page is still shown, and
        // in a warning box.
        void Report(string text)
        {
            if (currentPage == "Employee Documents" && employeeDocumentsMessage is not null) employeeDocumentsMessage.Text = text;
            MessageBox.Show(this, text, "Employee documents", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        string? savedPath = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{ApiRoot}/api/employee-documents/employees/{Uri.EscapeDataString(employeeId)}/documents/{Uri.EscapeDataString(documentId)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // A server error sentence wins. Without one, 401 and 403 get the access sentence
                // and every other failure gets the download sentence.
                Report(ReadError(await response.Content.ReadAsStringAsync()) ?? (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "You do not have access to this document." : "The document could not be downloaded."));
                return;
            }
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The extension follows the response Content-Type. A missing or unlisted type, such as
            // image/jpeg, becomes ".jpg".
            string extension = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() switch
            {
                "application/pdf" => ".pdf",
                "image/png" => ".png",
                _ => ".jpg"
            };
            // Any character that is not allowed in a file name, whether it comes from the employee
            // or document ID, becomes '_' in the suggested name.
            var invalid = Path.GetInvalidFileNameChars();
            var dialog = new SaveFileDialog
            {
                Title = "Save credential document",
                FileName = string.Concat($"credential-{employeeId}-{documentId}{extension}".Select(c => invalid.Contains(c) ? '_' : c)),
                DefaultExt = extension,
                Filter = extension == ".pdf" ? "PDF document|*.pdf" : $"Image|*{extension}",
                AddExtension = true
            };
            // Cancelling the save dialog ends quietly, and the downloaded bytes are dropped.
            if (dialog.ShowDialog(this) != true) return;
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            // savedPath is set before the file is opened, so the Win32Exception handler can name
            // where the file went.
            savedPath = dialog.FileName;
            if (currentPage == "Employee Documents" && employeeDocumentsMessage is not null) employeeDocumentsMessage.Text = "Saved the document to " + savedPath + ".";
            // UseShellExecute opens the file with the program associated with its extension. When
            // none exists, Process.Start throws a Win32Exception, which is caught below.
            Process.Start(new ProcessStartInfo(savedPath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Report("Could not download the document. Check the connection and try again."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report("Could not save the document: " + ex.Message); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception) { Report($"The document was saved to {savedPath}, but no program on this PC could open it."); }
    }

    // ShowAdminEmployeeCredentials catches UnauthorizedAccessException for a refused request.
    private static void HandleHttpStatus(HttpResponseMessage response)
    {
        // Only 401 and 403 throw here. Other failed statuses return normally and are left to the
        // caller.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException($"The server refused access (HTTP {(int)response.StatusCode}).");
    }
}
