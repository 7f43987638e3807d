using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes the unread count shown on the Message button and, when asked, offers to open
    /// Messages. Network, timeout and bad-JSON failures are swallowed, so a failed poll leaves the
    /// caption unchanged and shows nothing.
    /// </summary>
    private async Task CheckUnreadMessagesAsync(bool showAlert)
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/messages/unread-count");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing or non-numeric count becomes 0, which resets the caption to plain
            // "MESSAGE".
            int unreadCount = int.TryParse(ReadAdminValue(json.RootElement, "unreadCount"), out int parsed) ? parsed : 0;
            // The caption is updated only when the button still holds a Border whose StackPanel
            // has the title TextBlock second. Any other layout skips the update.
            if (messageActionButton is { Content: Border { Child: StackPanel card } } && card.Children[1] is TextBlock title)
                title.Text = unreadCount > 0 ? $"MESSAGE • {unreadCount} UNREAD" : "MESSAGE";
            // The prompt appears only on Home, so it never interrupts another page. Calls with
            // showAlert false only refresh the caption.
            if (showAlert && unreadCount > 0 && currentPage == "Home")
            {
                var open = MessageBox.Show(this,
                    unreadCount == 1 ? "You have 1 unread message. Open Messages now?" : $"You have {unreadCount} unread messages. Open Messages now?",
                    "Unread messages", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (open == MessageBoxResult.Yes) OpenPage("Messages");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    /// <summary>
    /// The typed body is cleared only after the server accepts it, so a failed send keeps the text
    /// for a retry.
    /// </summary>
    private async Task SendMessageAsync(string target, string messageBody, TextBlock status, TextBox bodyBox)
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        status.Text = "Sending message…";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiRoot}/api/messages")
            {
                Content = JsonContent.Create(new { target, body = messageBody })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) { status.Text = ReadError(content) ?? "The message was not sent."; return; }
            bodyBox.Clear();
            status.Text = "Message sent.";
            // The list is re-rendered only if the user is still on Messages after the await.
            if (currentPage == "Messages") RenderPage();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { status.Text = "Could not send the message. Check the connection and try again."; }
    }

    /// <summary>
    /// Renders up to 20 messages. The status line counts every message the server returned, not
    /// just the rendered ones.
    /// </summary>
    private async Task LoadMessagesAsync(StackPanel inbox, TextBlock status)
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/messages");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            // The user may have left Messages during the request. These controls are then no
            // longer on screen, so the response is dropped.
            if (currentPage != "Messages") return;
            // A 403 here is reported as a server that needs the message service, not as a
            // permission problem.
            if (response.StatusCode == HttpStatusCode.Forbidden) { status.Text = "The message service must be upgraded on the server."; return; }
            if (!response.IsSuccessStatusCode) { status.Text = ReadError(content) ?? "Messages could not be loaded."; return; }
            using var json = JsonDocument.Parse(content);
            var messages = json.RootElement.EnumerateArray().ToList();
            if (messages.Count == 0) status.Text = "No messages yet.";
            else status.Text = messages.Count == 1 ? "1 message" : $"{messages.Count} messages";
            inbox.Children.Clear();
            foreach (var m in messages.Take(20))
            {
                // A missing or non-integer id becomes 0. MarkMessageReadAsync ignores ids of 0 or
                // less, so clicking such a row only re-renders.
                long messageId = TryGetProperty(m, "id", out var idElement) && idElement.TryGetInt64(out long parsedId) ? parsedId : 0;
                string sender = ReadString(m, "senderName") ?? "Crane Company";
                string text = ReadString(m, "body") ?? "";
                string sentAt = ReadString(m, "sentAtUtc") ?? "";
                // Only a literal JSON true counts as read. A missing flag shows the message as
                // unread, with the dot and highlight colour.
                bool isRead = TryGetProperty(m, "isRead", out var readElement) && readElement.ValueKind == JsonValueKind.True;
                var row = new Button
                {
                    Width = 840, Margin = new Thickness(8,5,8,5), Padding = new Thickness(16,10,16,10), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Background = Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                    Content = new TextBlock { Text = $"{(isRead ? "" : "● ")}{sender}\n{text}\n{FormatSentAtForDisplay(sentAt)}", Foreground = Brush(isRead ? "#0A2740" : "#0D83A7"), FontSize = 16, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
                };
                // The page re-renders even if marking as read failed, so the row then shows
                // whatever state the server reports.
                row.Click += async (_, _) => { await MarkMessageReadAsync(messageId); RenderPage(); };
                inbox.Children.Add(row);
            }
            // Brings the button caption in line with the list that was just loaded, without
            // raising the prompt.
            await CheckUnreadMessagesAsync(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { status.Text = "Could not reach the message service."; }
    }

    /// <summary>
    /// The response status is not checked. The unread count is refreshed after every attempt,
    /// including ones that failed on the network.
    /// </summary>
    private async Task MarkMessageReadAsync(long id)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(sessionToken)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiRoot}/api/messages/{id}/read");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        await CheckUnreadMessagesAsync(false);
    }

    /// <summary>
    /// DateTimeStyles.AssumeUniversal reads a timestamp with no offset as UTC before converting it
    /// to local time. For example, "15:00" with no offset shows as 8:00 AM on a machine at UTC−7.
    /// Text that cannot be parsed shows "Time not available".
    /// </summary>
    private static string FormatSentAtForDisplay(string sentAtUtc) =>
        DateTimeOffset.TryParse(sentAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var sent)
            ? sent.ToLocalTime().ToString("dddd, MMMM d, yyyy 'at' h:mm tt", CultureInfo.CurrentCulture)
            : "Time not available";

    private void RenderAdminTemporaryPin(Panel host)
    {
        AddScreenHeading(host, "ADMINISTRATION • TEMPORARY PIN", "Select an active employee and issue a 24-hour first-login PIN.", true);
        var warning = new Border
        {
            Margin = new Thickness(8, 0, 8, 10), Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
            Background = Brush("#433622"), BorderBrush = Brush("#D69B37"), BorderThickness = new Thickness(1)
        };
        warning.Child = Label("Generating a temporary PIN immediately invalidates that employee's current PIN/password. The employee must use the temporary PIN to complete first-login setup and choose a new permanent credential.", 14, "#FFF2D5", true, 0);
        ((TextBlock)warning.Child).TextWrapping = TextWrapping.Wrap;
        host.Children.Add(warning);

        var message = Label("Loading active employees…", 14, "#DCE8F0", false, 6);
        message.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(message);

        var picker = new ComboBox { Height = 44, FontSize = 17, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(8), MinWidth = 480 };
        host.Children.Add(picker);
        var details = Label("", 14, "#DCE8F0", false, 4);
        details.TextWrapping = TextWrapping.Wrap;
        details.Margin = new Thickness(8, 4, 8, 8);
        host.Children.Add(details);

        var result = new StackPanel { Margin = new Thickness(8, 10, 8, 8) };
        host.Children.Add(result);

        // The server replaces the employee's credential as soon as the PIN is generated, so both a
        // selection and an explicit Yes are required first.
        var generateButton = NavButton("GENERATE TEMPORARY PIN", "#14844E", 260, async () =>
        {
            if (picker.SelectedItem is not AdminEmployeeOption employee) { message.Text = "Select an employee first."; return; }
            var confirm = MessageBox.Show(this,
                $"Employee: {employee.DisplayName}\nID: {employee.EmployeeId}\n\n" +
                "Generate a new temporary PIN? Their current login credential will stop working immediately.",
                "Generate Temporary PIN", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            await GenerateTemporaryPinAsync(employee, message, result);
        });
        generateButton.Margin = new Thickness(8, 6, 8, 8);
        host.Children.Add(generateButton);

        // Fills the detail lines for the chosen employee. The loader's SelectedIndex = 0 also
        // raises this event, so the first employee's details appear without a click.
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is AdminEmployeeOption employee)
            {
                var title = string.IsNullOrWhiteSpace(employee.MainTitle) ? "not assigned" : employee.MainTitle;
                var credentialStatus = employee.HasCredential ? "set" : "not set";
                details.Text = $"Employee ID: {employee.EmployeeId}\n" +
                               $"Title: {title}\n" +
                               $"Current credential: {credentialStatus}";
            }
        };

        // Fire-and-forget: the loader checks currentPage itself before touching these controls.
        _ = LoadAdminEmployeesAsync(picker, message);
    }

    /// <summary>
    /// Lists only employees whose isActive is literally true and whose employeeId is non-empty,
    /// sorted by display name.
    /// </summary>
    private async Task LoadAdminEmployeesAsync(ComboBox picker, TextBlock message)
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/admin/employees");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            // The response is discarded if the user navigated away while it was in flight.
            if (currentPage != "Admin Temporary PIN") return;
            if (!response.IsSuccessStatusCode)
            {
                message.Text = ReadError(content) ?? "Administrator or Owner access is required.";
                return;
            }

            using var json = JsonDocument.Parse(content);
            var employees = json.RootElement.EnumerateArray()
                .Where(element => TryGetProperty(element, "isActive", out var active) && active.ValueKind == JsonValueKind.True)
                .Select(element => new AdminEmployeeOption(
                    ReadString(element, "employeeId") ?? "",
                    ReadString(element, "displayName") ?? "Employee",
                    ReadString(element, "mainTitle") ?? "",
                    TryGetProperty(element, "hasCredential", out var hasCredential) && hasCredential.ValueKind == JsonValueKind.True))
                .Where(employee => employee.EmployeeId.Length > 0)
                .OrderBy(employee => employee.DisplayName)
                .ToList();
            picker.ItemsSource = employees;
            picker.DisplayMemberPath = "Label";
            if (employees.Count == 0)
            {
                message.Text = "No active employees were returned by the server.";
                return;
            }
            picker.SelectedIndex = 0;
            message.Text = "Choose an employee, then select Generate Temporary PIN.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (currentPage == "Admin Temporary PIN") message.Text = "Could not load employee records. Check the server connection and retry.";
        }
    }

    /// <summary>
    /// The previous PIN panel is cleared before the request, so an old PIN is never left on screen
    /// next to a new attempt.
    /// </summary>
    private async Task GenerateTemporaryPinAsync(AdminEmployeeOption employee, TextBlock message, StackPanel result)
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        message.Text = "Generating a temporary PIN for " + employee.DisplayName + "…";
        result.Children.Clear();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{ApiRoot}/api/admin/employees/{Uri.EscapeDataString(employee.EmployeeId)}/temporary-pin");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                message.Text = ReadError(content) ?? "The temporary PIN could not be generated.";
                return;
            }

            using var json = JsonDocument.Parse(content);
            string? pin = ReadString(json.RootElement, "temporaryPin");
            // Unlike sent-at times, DateTimeStyles.None is used here, so an expiry without an
            // offset is taken as local time. An expiry that is missing or cannot be parsed is
            // shown as "24 hours from now".
            string expiresDisplay = DateTimeOffset.TryParse(
                ReadString(json.RootElement, "expiresAtUtc"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var expiresAt) ? expiresAt.ToLocalTime().ToString("dddd, MMMM d, yyyy 'at' h:mm tt", CultureInfo.CurrentCulture) : "24 hours from now";
            message.Text = employee.DisplayName + " • Employee ID " + employee.EmployeeId +
                           "\nPrevious credential invalidated. First-login setup is now required.";

            // A response without temporaryPin shows an empty PIN line, and Copy then puts an empty
            // string on the clipboard.
            var pinLabel = Label(pin ?? "", 36, "#FFFFFF", true, 8, TextAlignment.Center);
            pinLabel.Margin = new Thickness(0, 8, 0, 8);
            result.Children.Add(pinLabel);
            result.Children.Add(Label("Expires: " + expiresDisplay + "\nGive this PIN only to the employee.", 15, "#DCE8F0", false, 4, TextAlignment.Center));
            var copyButton = NavButton("COPY TEMPORARY PIN", "#0D83A7", 230, () =>
            {
                Clipboard.SetText(pin ?? "");
                MessageBox.Show(this, "Temporary PIN copied to the clipboard.", "Temporary PIN", MessageBoxButton.OK, MessageBoxImage.Information);
            });
            copyButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            copyButton.Margin = new Thickness(0, 12, 0, 0);
            result.Children.Add(copyButton);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            message.Text = "Could not generate the temporary PIN. Check the connection and try again.";
        }
    }

    /// <summary>
    /// The employee picker and Load button start hidden. They appear only if the server lets this
    /// user list employees.
    /// </summary>
    private void RenderEmployeeDocuments(Panel host)
    {
        AddScreenHeading(host, "EMPLOYEE DOCUMENTS", "Review credential expiration dates and upload a clear photo of a renewed document.", true);

        var toolbar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 8), VerticalAlignment = VerticalAlignment.Center };
        employeeDocumentEmployeePicker = new ComboBox { Width = 500, Height = 44, FontSize = 17, Padding = new Thickness(10, 6, 10, 6), Visibility = Visibility.Collapsed };
        toolbar.Children.Add(employeeDocumentEmployeePicker);
        var loadButton = NavButton("LOAD EMPLOYEE", "#0D83A7", 210, () =>
        {
            if (employeeDocumentEmployeePicker?.SelectedValue is string selectedEmployeeId)
                _ = LoadEmployeeCredentialDocumentsAsync(selectedEmployeeId);
        });
        loadButton.Visibility = Visibility.Collapsed;
        toolbar.Children.Add(loadButton);
        host.Children.Add(toolbar);

        employeeDocumentsMessage = Label("Checking document access…", 15, "#DDEAF2", false, 4);
        employeeDocumentsMessage.Margin = new Thickness(8);
        employeeDocumentsMessage.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(employeeDocumentsMessage);
        employeeDocumentsList = new StackPanel { Margin = new Thickness(4, 4, 4, 10) };
        host.Children.Add(employeeDocumentsList);
        _ = LoadEmployeeDocumentEmployeesAsync(loadButton);
    }

    /// <summary>
    /// A successful employee list means the staff view, with the picker shown. A 403 means the user
    /// may only see their own records. Any other status shows the server's error.
    /// </summary>
    private async Task LoadEmployeeDocumentEmployeesAsync(Button loadButton)
    {
        if (string.IsNullOrWhiteSpace(sessionToken) || employeeDocumentsMessage is null) return;
        employeeDocumentsMessage.Text = "Checking employee document permissions…";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/employee-documents/employees");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (currentPage != "Employee Documents" || employeeDocumentsMessage is null) return;
            if (response.IsSuccessStatusCode)
            {
                using var json = JsonDocument.Parse(content);
                var employees = json.RootElement.EnumerateArray()
                    .Select(element => new EmployeeDocumentOption(ReadString(element, "employeeId") ?? "", ReadString(element, "displayName") ?? "Employee"))
                    .Where(employee => employee.EmployeeId.Length > 0).ToList();
                employeeDocumentEmployeePicker!.ItemsSource = employees;
                employeeDocumentEmployeePicker.DisplayMemberPath = "Label";
                employeeDocumentEmployeePicker.SelectedValuePath = "EmployeeId";
                employeeDocumentEmployeePicker.Visibility = Visibility.Visible;
                loadButton.Visibility = Visibility.Visible;
                if (employees.Count == 0)
                {
                    employeeDocumentsMessage.Text = "No active employees are available.";
                    return;
                }
                // Preselects the signed-in employee when they are in the list, otherwise the first
                // entry.
                employeeDocumentEmployeePicker.SelectedValue = employees.FirstOrDefault(employee => employee.EmployeeId == employeeId)?.EmployeeId ?? employees[0].EmployeeId;
                employeeDocumentsMessage.Text = "Admins, Office, and Dispatch can select an employee. Employees can view and update their own credentials.";
                var selectedEmployeeId = employeeDocumentEmployeePicker.SelectedValue as string ?? employees[0].EmployeeId;
                await LoadEmployeeCredentialDocumentsAsync(selectedEmployeeId);
            }
            else if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                employeeDocumentsMessage.Text = "Showing your own credential records.";
                await LoadEmployeeCredentialDocumentsAsync(employeeId!);
            }
            else employeeDocumentsMessage.Text = ReadError(content) ?? "Could not open Employee Documents.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (employeeDocumentsMessage is not null) employeeDocumentsMessage.Text = "Could not reach the credential document service.";
        }
    }

    /// <summary>
    /// Builds the list in a fixed order: expiration reminders, then credential cards, then legacy
    /// file cards. The list is emptied before the request, so a failed load leaves it blank.
    /// </summary>
    private async Task LoadEmployeeCredentialDocumentsAsync(string targetEmployeeId)
    {
        if (string.IsNullOrWhiteSpace(sessionToken) || employeeDocumentsList is null || employeeDocumentsMessage is null) return;
        employeeDocumentsList.Children.Clear();
        employeeDocumentsMessage.Text = "Loading credential documents…";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/employee-documents/employees/{Uri.EscapeDataString(targetEmployeeId)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            if (currentPage != "Employee Documents") return;
            if (!response.IsSuccessStatusCode) { employeeDocumentsMessage.Text = ReadError(content) ?? "Credential documents could not be loaded."; return; }
            using var json = JsonDocument.Parse(content);
            var root = json.RootElement;
            // The summary counts come from "documents" and "activeCredentialReminders".
            // "documents" is not the array rendered below, so the counted records can differ from
            // the cards shown.
            int documentCount = TryGetProperty(root, "documents", out var docsElement) ? docsElement.EnumerateArray().Count() : 0;
            int reminderCount = TryGetProperty(root, "activeCredentialReminders", out var remindersElement) ? remindersElement.EnumerateArray().Count() : 0;
            string employeeName = ReadString(root, "displayName") ?? "Employee";
            // Compared without regard to case, so IDs that differ only in letter case still count
            // as the user's own record.
            bool isOwnRecord = string.Equals(employeeId, targetEmployeeId, StringComparison.OrdinalIgnoreCase);
            if (TryGetProperty(root, "activeCredentialReminders", out var reminders))
            {
                foreach (var reminder in reminders.EnumerateArray()) AddEmployeeCredentialReminder(reminder);
            }
            if (TryGetProperty(root, "credentialStatuses", out var statuses))
            {
                // Cards are awaited one at a time so they are added in server order.
                foreach (var status in statuses.EnumerateArray()) await AddEmployeeCredentialCardAsync(status, targetEmployeeId, isOwnRecord);
            }
            if (TryGetProperty(root, "files", out var files))
            {
                foreach (var file in files.EnumerateArray()) await AddEmployeeLegacyFileCardAsync(file);
            }
            // The placeholder is shown only when no reminder, card or file was added.
            if (employeeDocumentsList.Children.Count == 0)
                employeeDocumentsList.Children.Add(Label((isOwnRecord ? "No credential records are available for your account." : "No credential records are available for this employee.") + "\nRequirements appear here as the computer originally required them.", 20, "#A9C3CF", false, 18));
            employeeDocumentsMessage.Text = $"Showing records for {employeeName}. {documentCount} credential record{(documentCount == 1 ? "" : "s")}; {reminderCount} active expiration reminder{(reminderCount == 1 ? "" : "s")}.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            employeeDocumentsMessage.Text = "Could not load credential documents. Check the server connection and try again.";
        }
    }

    /// <summary>
    /// Adds one reminder card. monthsBefore is inserted as its raw JSON text: a value of 3 gives
    /// "is within 3 months of expiration", and a missing value leaves a blank where the number
    /// goes.
    /// </summary>
    private void AddEmployeeCredentialReminder(JsonElement reminder)
    {
        if (employeeDocumentsList is null) return;
        string type = ReadString(reminder, "credentialType") ?? "Credential";
        string reminderEmployeeName = ReadString(reminder, "employeeName") ?? "Employee";
        string reminderEmployeeId = ReadString(reminder, "employeeId") ?? "";
        string months = TryGetProperty(reminder, "monthsBefore", out var monthsElement)
            ? monthsElement.ToString()
            : "";
        string reminderId = ReadString(reminder, "id") ?? "";
        var border = new Border
        {
            Margin = new Thickness(8, 5, 8, 7), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(10),
            Background = Brush("#FFF1D6"), BorderBrush = Brush("#D8B45C"), BorderThickness = new Thickness(1)
        };
        var stack = new StackPanel();
        stack.Children.Add(Label($"EXPIRATION REMINDER  •  {reminderEmployeeName} (ID {reminderEmployeeId})", 15, "#5B4215", true, 0));
        stack.Children.Add(Label(CredentialLabel(type) + " is within " + months + " months of expiration.", 13, "#5B4215", false, 3));
        var acknowledge = NavButton("MARK REVIEWED", "#926C1A", 180, async () => await AcknowledgeEmployeeCredentialReminderAsync(reminderId));
        acknowledge.Height = 42;
        acknowledge.Margin = new Thickness(0, 9, 0, 0);
        stack.Children.Add(acknowledge);
        border.Child = stack;
        employeeDocumentsList.Children.Add(border);
    }

    /// <summary>
    /// On success, reloads the employee selected in the picker, or the signed-in employee when
    /// there is no selection. A non-success status changes nothing on screen.
    /// </summary>
    private async Task AcknowledgeEmployeeCredentialReminderAsync(string reminderId)
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{ApiRoot}/api/employee-documents/reminders/{Uri.EscapeDataString(reminderId)}/acknowledge");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                await LoadEmployeeCredentialDocumentsAsync(employeeDocumentEmployeePicker?.SelectedValue as string ?? employeeId!);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (employeeDocumentsMessage is not null) employeeDocumentsMessage.Text = "Could not update the reminder.";
        }
    }

    /// <summary>
    /// Uploads in three steps: start an upload session with metadata, PUT each 256 KB chunk by
    /// zero-based index, then finish. Any failed step stops there, and a retry starts a new
    /// session.
    /// </summary>
    private async Task UploadEmployeeCredentialAsync(string targetEmployeeId, string credentialType, DateTime? expirationDate)
    {
        if (string.IsNullOrWhiteSpace(sessionToken) || employeeDocumentsMessage is null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Select " + CredentialLabel(credentialType),
            Filter = "Credential images or PDFs|*.jpg;*.jpeg;*.png;*.heic;*.pdf;*.jpf|All files|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;

        byte[] bytes;
        try
        {
            // A compressed copy is used when the helper returns one, otherwise the file's raw
            // bytes. Any read or conversion error is reported with its message, and nothing is
            // sent.
            var compressed = CreateCompressedImageBytesIfNeeded(dialog.FileName);
            bytes = compressed ?? File.ReadAllBytes(dialog.FileName);
            if (bytes.Length == 0) { employeeDocumentsMessage.Text = "The selected credential image is empty."; return; }
            // 25 MB is 26,214,400 bytes, which caps an upload at 100 chunks.
            if (bytes.Length > 25 * 1024 * 1024) { employeeDocumentsMessage.Text = "Please select a credential image smaller than 25 MB."; return; }
        }
        catch (Exception ex)
        {
            employeeDocumentsMessage.Text = "Could not read or prepare the selected credential image: " + ex.Message;
            return;
        }

        try
        {
            // Rounded up to whole MB: 5.2 MB shows as 6.
            int totalInputMB = (int)Math.Ceiling(bytes.Length / 1024.0 / 1024.0);
            employeeDocumentsMessage.Text = totalInputMB > 5
                ? $"Uploading compressed image ({totalInputMB} MB originally)…"
                : "Uploading credential photo…";
            const int chunkSize = 256 * 1024;
            string extension = NormalizeEmployeeDocumentExtension(dialog.FileName);
            using var start = new HttpRequestMessage(HttpMethod.Post, $"{ApiRoot}/api/employee-documents/employees/{Uri.EscapeDataString(targetEmployeeId)}/uploads")
            { Content = JsonContent.Create(new { credentialType, expirationDate = expirationDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), extension, byteLength = bytes.Length, totalChunks = (bytes.Length + chunkSize - 1) / chunkSize }) };
            start.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var startResponse = await http.SendAsync(start);
            var startText = await startResponse.Content.ReadAsStringAsync();
            if (!startResponse.IsSuccessStatusCode) { employeeDocumentsMessage.Text = ReadError(startText) ?? "The upload could not be started."; return; }
            // A start response without uploadId leaves it empty, and the chunk URLs are then built
            // with an empty segment.
            using var startJson = JsonDocument.Parse(startText); string uploadId = ReadString(startJson.RootElement, "uploadId") ?? ""; int index = 0;
            for (int offset = 0; offset < bytes.Length; offset += chunkSize, index++)
            {
                int length = Math.Min(chunkSize, bytes.Length - offset); byte[] chunk = bytes.AsSpan(offset, length).ToArray();
                // Progress counts the chunk about to be sent. In the 600,000-byte example, the
                // first chunk shows 44% (262,144 × 100 / 600,000 ≈ 43.7).
                employeeDocumentsMessage.Text = $"Uploading credential photo… {Math.Min(100, (int)Math.Round((offset + length) * 100.0 / bytes.Length))}%";
                using var content = new ByteArrayContent(chunk); content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using var chunkRequest = new HttpRequestMessage(HttpMethod.Put, $"{ApiRoot}/api/employee-documents/uploads/{Uri.EscapeDataString(uploadId)}/chunks/{index}") { Content = content };
                chunkRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                using var chunkResponse = await http.SendAsync(chunkRequest);
                if (!chunkResponse.IsSuccessStatusCode) { employeeDocumentsMessage.Text = ReadError(await chunkResponse.Content.ReadAsStringAsync()) ?? "The upload failed. Check your connection and retry."; return; }
            }
            using var finish = new HttpRequestMessage(HttpMethod.Post, $"{ApiRoot}/api/employee-documents/uploads/{Uri.EscapeDataString(uploadId)}/finish"); finish.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var finishResponse = await http.SendAsync(finish); var finishText = await finishResponse.Content.ReadAsStringAsync();
            if (!finishResponse.IsSuccessStatusCode) { employeeDocumentsMessage.Text = ReadError(finishText) ?? "The credential record could not be finalized."; return; }
            employeeDocumentsMessage.Text = $"Uploaded compressed credential record ({(int)Math.Ceiling(bytes.Length / 1024.0 / 1024.0)} MB).";
            // Reloads so the new record and any changed reminders appear.
            await LoadEmployeeCredentialDocumentsAsync(targetEmployeeId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { employeeDocumentsMessage.Text = "Could not upload the credential record. Keep this page open and retry with a stable connection."; }
    }
}
