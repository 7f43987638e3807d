/*
 * Builds the admin and duty dialogs of the time-clock window and runs a background notification
 * poller, all against the HTTP API under ApiRoot. Each dialog is built in code as a card added to
 * RootGrid or as a separate modal window. Save handlers post JSON with a bearer sessionToken and
 * disable their button while the request runs. Failures are reported in the dialog's own status
 * text or a message box rather than thrown. Leaving a dialog works by setting page state fields
 * such as currentPage, adminEditingEmployee or duty and calling RenderPage.
 * MonitorApprovedMessages loops every three seconds until logout or until a newer call replaces
 * its cancellation source.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    private const string ApiBaseUrl = "https://api.timeclock.example";
    /// <summary>
    /// Owned by MonitorApprovedMessages: each call cancels and disposes the previous source, so
    /// only the newest polling loop keeps running.
    /// </summary>
    private System.Threading.CancellationTokenSource? notificationPollCts;

    /// <summary>
    /// Shows one form for both adding and editing; when editing is false, target may be null and
    /// every field starts empty.
    /// </summary>
    private void ShowAdminEmployeeDialog(bool editing, AdminDirectoryEmployee? target)
    {
        var card = Card();
        card.MaxWidth = 760;
        // Keeps a 30 px margin each side on narrow windows, e.g. a 700 px wide RootGrid gives a
        // 640 px card, while wide windows are capped at 760.
        card.Width = Math.Min(RootGrid.ActualWidth - 60, 760);
        card.VerticalAlignment = VerticalAlignment.Center;

        var form = new StackPanel();
        form.Children.Add(Label(editing ? "Edit employee" : "Add employee", 24, "#FFFFFF", true, 0, TextAlignment.Left));

        // Local helper that appends a caption and a TextBox to form in call order, so the order of
        // the Field calls below is the on-screen order.
        TextBox Field(string label, string initial, bool enabled = true)
        {
            var caption = Label(label, 14, "#FFFFFF", true, 10, TextAlignment.Left);
            caption.Margin = new Thickness(8, 12, 8, 3);
            form.Children.Add(caption);
            var input = new TextBox { Text = initial, IsEnabled = enabled, Height = 42, FontSize = 17, Margin = new Thickness(8, 0, 8, 8), Padding = new Thickness(10, 7, 10, 4) };
            form.Children.Add(input);
            return input;
        }

        // The ID is read-only when editing because the save URL is built from target's ID, not
        // from this box.
        var id = Field("Employee ID (numeric)", target?.EmployeeId ?? "", !editing);
        var name = Field("Name", target?.DisplayName ?? "");
        var title = Field("Job title (optional)", target?.MainTitle ?? "");
        var status = new TextBlock { Foreground = Brush("#FBBF24"), FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 8, 8, 0) };
        form.Children.Add(status);

        form.Children.Add(Label("Roles", 14, "#DCE8F0", true, 10, TextAlignment.Left, new Thickness(8, 16, 0, 6)));
        var roleStack = new StackPanel();
        var roleBoxes = new List<CheckBox>();
        foreach (var role in AdminEditableRoles())
        {
            // With a null target the comparison is null == true, which is false, so every role
            // starts unchecked when adding.
            var box = new CheckBox { Content = role, IsChecked = target?.DutyStatuses.Contains(role) == true, Foreground = Brush("#E8EDF5"), FontSize = 14, Margin = new Thickness(4, 2, 4, 2) };
            roleBoxes.Add(box); roleStack.Children.Add(box);
        }
        form.Children.Add(roleStack);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        var cancel = NavButton("Cancel", "#8393A6", 140, () => { adminEditingEmployee = null; currentPage = "Admin Employees"; RenderPage(); });
        // Declared before assignment so the save lambda can refer to its own button to disable and
        // re-enable it.
        System.Windows.Controls.Button save = null!;
        save = NavButton("Save", "#1F7A8C", 140, async () =>
        {
            var employeeId = id.Text.Trim();
            var displayName = name.Text.Trim();
            var jobTitle = title.Text.Trim();
            // IDs must be digits only after trimming, so "00123" passes and "12a" or an empty box
            // fails; the name must be 1 to 120 characters and the title at most 60. Failing input
            // returns before the button is disabled.
            if (employeeId.Length == 0 || !employeeId.All(char.IsDigit) || displayName.Length == 0 || displayName.Length > 120 || jobTitle.Length > 60)
            {
                status.Text = "Enter a numeric employee ID, name, and a job title under 60 characters.";
                return;
            }

            save.IsEnabled = false;
            status.Text = "Saving employee record…";
            try
            {
                // Sends the labels of checked boxes only, dropping any box whose content is null
                // or empty.
                var roles = roleBoxes.Where(b => b.IsChecked == true).Select(b => b.Content?.ToString() ?? "").Where(x => x.Length > 0).ToArray();
                // Editing sends PUT to the escaped per-employee URL; adding sends POST to the
                // collection URL.
                var url = editing
                    ? $"{ApiRoot}/api/admin/employees/{Uri.EscapeDataString(target!.EmployeeId)}"
                    : $"{ApiRoot}/api/admin/employees";
                using var request = new HttpRequestMessage(editing ? HttpMethod.Put : HttpMethod.Post, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                // An empty job title is sent as JSON null rather than an empty string.
                request.Content = JsonContent.Create(new { employeeId, displayName, jobTitle = jobTitle.Length == 0 ? (string?)null : jobTitle, roles });
                using var response = await http.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                // Prefers the server's error text from ReadError and otherwise shows the numeric
                // status, e.g. "Employee save failed (HTTP 409)."; the form stays open so the user
                // can correct and retry.
                if (!response.IsSuccessStatusCode) { status.Text = ReadError(body) ?? $"Employee save failed (HTTP {(int)response.StatusCode})."; return; }
                // On success, clearing the editing target before RenderPage returns the view to
                // the employee list.
                adminEditingEmployee = null;
                currentPage = "Admin Employees";
                RenderPage();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException) { status.Text = "Could not save the employee. Verify the connection and try again."; }
            finally { save.IsEnabled = true; }
        });
        actions.Children.Add(cancel); actions.Children.Add(save); form.Children.Add(actions);
        card.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form };
        RootGrid.Children.Add(card);
    }

    private void AddDutyWorkspaceButton(string page, string color, params string[] titles)
    {
        // The button is added only when at least one of the user's roles appears in titles; with
        // no titles it is never shown.
        if (!roles.Any(role => titles.Contains(role))) return;
        var button = NavButton(page, color, 170, () => OpenPage(page));
        button.Margin = new Thickness(0, 0, 8, 6);
        dutyWorkspaceButtons.Children.Add(button);
    }

    /// <summary>
    /// One uploaded credential document as listed by the credentials endpoint; ContentBytes is its
    /// size in bytes.
    /// </summary>
    private sealed record AdminCredential(string DocumentId, string CredentialType, long ContentBytes, DateTimeOffset UploadedAt);
    /// <summary>
    /// Equipment currently assigned to one employee; the unit-number fields are null or blank when
    /// nothing is assigned.
    /// </summary>
    private sealed record AdminAttendanceAssignment(
        string EmployeeId, string? Source, string? SourceSummary, bool CanSelfAssign,
        string? TruckUnitNumber, string? TrailerUnitNumber, string? CraneUnitNumber, string? ForkliftUnitNumber);

    /// <summary>
    /// async void, so only the exception types in the catch below are handled here; the response is
    /// disposed in finally on every path.
    /// </summary>
    private async void ShowAdminEmployeeCredentials(AdminDirectoryEmployee employee)
    {
        var targetEmployeeId = employee.EmployeeId;
        HttpResponseMessage? response = null;
        try
        {
            response = await http.GetAsync(new Uri($"{ApiRoot}/api/time/employees/{Uri.EscapeDataString(targetEmployeeId)}/credentials"));
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) { MessageBox.Show(this, ReadError(json) ?? "Could not retrieve credentials.", "Credentials", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            HandleHttpStatus(response);
            using var doc = JsonDocument.Parse(json);
            // Every entry must carry all four properties; a missing one throws
            // KeyNotFoundException, which is caught and reported as a load failure.
            var credentials = doc.RootElement.GetProperty("credentials").EnumerateArray().Select(x => new AdminCredential(x.GetProperty("documentId").GetString()!, x.GetProperty("credentialType").GetString()!, x.GetProperty("contentBytes").GetInt64(), x.GetProperty("uploadedAt").GetDateTimeOffset())).ToList();
            var details = new StringBuilder($"Employee {employee.EmployeeId}\n{employee.DisplayName}\n\nCredentials for job-site onboarding:");
            if (credentials.Count == 0) details.Append("\nNone uploaded.");
            // The N0 format groups digits, so 1234567 bytes shows as 1,234,567 under an en-US
            // culture.
            foreach (var credential in credentials) details.Append($"\n{credential.CredentialType} — {credential.UploadedAt.LocalDateTime:g}, {credential.ContentBytes:N0} bytes");
            var dialog = new Window { Title = "Credentials", Width = 520, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush("#0B111D"), Owner = this };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBox { Text = details.ToString(), Height = 300, AcceptsReturn = true, IsReadOnly = true, Background = Brush("#162036"), Foreground = Brush("#D7E1EC"), FontSize = 15, TextWrapping = TextWrapping.Wrap });
            // Adds one date picker and Attach button per distinct credential type, followed by a
            // View / Save button for each document of that type; with no credentials only the text
            // summary and Close are shown.
            foreach (var type in credentials.Select(x => x.CredentialType).Distinct())
            {
                var datePicker = new DatePicker { Margin = new Thickness(0, 10, 0, 4) };
                panel.Children.Add(datePicker);
                // The picker's date is read when the button is clicked, not when it is built, and
                // may be null if none was chosen.
                panel.Children.Add(NavButton("Attach Document", "#2E7D4F", 170, async () => await UploadEmployeeCredentialAsync(targetEmployeeId, type, datePicker.SelectedDate)));
                foreach (var credential in credentials.Where(x => x.CredentialType == type))
                {
                    var documentId = credential.DocumentId;
                    panel.Children.Add(NavButton("View / Save", "#1F7A8C", 190, async () => await ViewEmployeeCredentialAsync(targetEmployeeId, documentId)));
                }
            }
            panel.Children.Add(NavButton("Close", "#8393A6", 130, () => dialog.Close()));
            // ShowDialog is modal, so the method does not finish and the response is not disposed
            // until the dialog closes.
            dialog.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel }; dialog.ShowDialog();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or UnauthorizedAccessException) { MessageBox.Show(this, "Unable to load credentials.", "Credentials", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { response?.Dispose(); }
    }

    /// <summary>
    /// Lets the signed-in user pick their own equipment; without canSelfAssign the pickers and the
    /// save button are shown disabled.
    /// </summary>
    private void ShowDutyAssignmentDialog(string targetEmployeeId, JsonElement root, AdminAttendanceAssignment current, bool canSelfAssign)
    {
        var card = Card();
        card.VerticalAlignment = VerticalAlignment.Top;
        card.Margin = new Thickness(0, 120, 0, 0);
        card.MaxWidth = 640;
        var form = new StackPanel();
        form.Children.Add(Label("ASSIGN DUTY EQUIPMENT", 13, "#DCE8F0", true, 12, TextAlignment.Left));

        ComboBox UnitPicker(string label, string propertyName, string current)
        {
            form.Children.Add(Label(label.ToUpperInvariant(), 13, "#DCE8F0", true, 12, TextAlignment.Left));
            // "None" is always the first entry, so index 0 exists even when root has no units for
            // this property.
            var values = new List<string> { "None" };
            if (TryGetProperty(root, propertyName, out var units) && units.ValueKind == JsonValueKind.Array)
            {
                values.AddRange(units.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x))!);
            }
            // If current is not among the listed units, SelectedItem does not match and the index
            // stays -1, so the next line falls back to "None"; e.g. a current truck "T-12" missing
            // from the list shows as None.
            var box = new ComboBox { ItemsSource = values, SelectedItem = string.IsNullOrWhiteSpace(current) ? "None" : current, Height = 42, FontSize = 15, Margin = new Thickness(0, 4, 0, 4) };
            box.IsEnabled = canSelfAssign;
            if (box.SelectedIndex < 0) box.SelectedIndex = 0;
            form.Children.Add(box);
            return box;
        }

        var truck = UnitPicker("Truck", "equipment.trucks", current.TruckUnitNumber);
        var trailer = UnitPicker("Trailer", "equipment.trailers", current.TrailerUnitNumber);
        var crane = UnitPicker("Crane", "equipment.cranes", current.CraneUnitNumber);
        var forklift = UnitPicker("Forklift", "equipment.forklifts", current.ForkliftUnitNumber);
        var message = new TextBlock { Foreground = Brush("#FBBF24"), FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        form.Children.Add(message);
        var submit = Action(canSelfAssign ? "Save Equipment" : "Permission Required", "#1F7A8C");
        submit.IsEnabled = canSelfAssign;
        submit.Margin = new Thickness(0, 22, 0, 0);
        submit.Height = 58;
        submit.Click += async (_, _) =>
        {
            // Checked again in the handler so a click cannot post without permission or a session
            // token.
            if (!canSelfAssign || string.IsNullOrWhiteSpace(sessionToken)) return;
            submit.IsEnabled = false;
            message.Text = "Saving equipment assignment…";
            try
            {
                // Maps "None" and any value that is not 1 to 40 letters, digits or hyphens to
                // null, and uppercases the rest, so "t-12" is sent as "T-12" and "T 12" is sent as
                // null.
                string? SelectedUnit(ComboBox box) => (string?)box.SelectedItem is { } value && value != "None" && System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z0-9-]{1,40}$") ? value.ToUpperInvariant() : null;
                using var saveRequest = new HttpRequestMessage(HttpMethod.Post, $"{ApiRoot}/api/equipment/self");
                saveRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                saveRequest.Content = JsonContent.Create(new { truckUnitNumber = SelectedUnit(truck), trailerUnitNumber = SelectedUnit(trailer), craneUnitNumber = SelectedUnit(crane), forkliftUnitNumber = SelectedUnit(forklift) });
                using var saveResponse = await http.SendAsync(saveRequest);
                var body = await saveResponse.Content.ReadAsStringAsync();
                if (!saveResponse.IsSuccessStatusCode) { message.Text = ReadError(body) ?? "The assignment was not saved."; return; }
                using var savedJson = JsonDocument.Parse(body);
                // The summary comes from the server's reply, not from the pickers, so it reflects
                // what was actually stored.
                var summary = EquipmentSummary(savedJson.RootElement);
                message.Text = "Assignment saved: " + summary;
                // Also refreshes the equipment line elsewhere in the window when that element
                // exists.
                if (equipmentAssignmentText is not null) equipmentAssignmentText.Text = "Equipment: " + summary;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                message.Text = "Could not save the assignment. Check the server connection and try again.";
            }
            finally { submit.IsEnabled = canSelfAssign; }
        };
        form.Children.Add(submit);
        card.Child = form;
        RootGrid.Children.Add(card);
    }

    /// <summary>
    /// Admin variant that assigns equipment to another employee; returns silently when targetId is
    /// not in assignments.
    /// </summary>
    private async void ShowAdminDutyAssignmentDialog(string targetId, string employee, TextBlock feedback, IReadOnlyList<AdminAttendanceAssignment> assignments)
    {
        var target = assignments.FirstOrDefault(a => a.EmployeeId == targetId);
        if (target is null) return;
        HttpResponseMessage? optionsResponse = null;
        try
        {
            // The selectable units are fetched before any UI is built, so a failed load shows a
            // message box and no card.
            optionsResponse = await http.GetAsync(new Uri($"{ApiRoot}/api/admin/attendance/assignment-options"));
            var optionsJson = await optionsResponse.Content.ReadAsStringAsync();
            if (!optionsResponse.IsSuccessStatusCode) { MessageBox.Show(this, ReadError(optionsJson) ?? "Equipment loaded failed.", "Equipment", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            using var optionsDoc = JsonDocument.Parse(optionsJson);
            var options = optionsDoc.RootElement;
            var card = Card(); card.MaxWidth = 700; card.Width = Math.Min(RootGrid.ActualWidth - 60, 700); card.VerticalAlignment = VerticalAlignment.Center;
            var form = new StackPanel();
            form.Children.Add(Label("Assign equipment", 24, "#FFFFFF", true, 8, TextAlignment.Left));
            // A null source summary is shown as "none".
            form.Children.Add(new TextBlock { Text = "Current: " + (target.SourceSummary ?? "none"), Foreground = Brush("#8392A5"), FontSize = 13, Margin = new Thickness(0,0,0,12) });
            ComboBox Field(string title, string property, string? value) {
                form.Children.Add(Label(title, 14, "#FFFFFF", true, 9, TextAlignment.Left));
                var values = new List<string> { "None" };
                if (TryGetProperty(options, property, out var arr) && arr.ValueKind == JsonValueKind.Array) values.AddRange(arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x))!);
                var box = new ComboBox { ItemsSource = values, SelectedItem = string.IsNullOrWhiteSpace(value) ? "None" : value, Height = 42, FontSize = 15 };
                // Same fallback as in ShowDutyAssignmentDialog: a value missing from the options
                // list shows as "None".
                if (box.SelectedIndex < 0) box.SelectedIndex = 0;
                form.Children.Add(box); return box;
            }
            var truck = Field("Truck", "equipment.trucks", target.TruckUnitNumber);
            var trailer = Field("Trailer", "equipment.trailers", target.TrailerUnitNumber);
            var crane = Field("Crane", "equipment.cranes", target.CraneUnitNumber);
            var forklift = Field("Forklift", "equipment.forklifts", target.ForkliftUnitNumber);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            // Clearing duty and re-rendering closes this card without saving.
            actions.Children.Add(NavButton("Cancel", "#8393A6", 140, () => { duty = null; RenderPage(); }));
            System.Windows.Controls.Button save = null!;
            save = Action("Save", "#1F7A8C", 140, async (_, _) => {
                // Unlike the self-assignment dialog, the picked value is sent as listed; only
                // "None" becomes null.
                string? SelectedUnit(ComboBox box) => (string?)box.SelectedItem is { } value && value != "None" ? value : null;
                if (string.IsNullOrWhiteSpace(sessionToken)) return;
                save.IsEnabled = false;
                // Progress and results go to the caller's feedback TextBlock, so they stay visible
                // after the card is gone.
                feedback.Text = $"Saving equipment for {employee}…";
                try
                {
                    // The target ID is escaped into the path, so IDs with reserved characters
                    // still form a valid URL.
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiRoot}/api/equipment/assign/{Uri.EscapeDataString(targetId)}");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                    request.Content = JsonContent.Create(new { truckUnitNumber = SelectedUnit(truck), trailerUnitNumber = SelectedUnit(trailer), craneUnitNumber = SelectedUnit(crane), forkliftUnitNumber = SelectedUnit(forklift) });
                    using var response = await http.SendAsync(request);
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode) { feedback.Text = ReadError(body) ?? "Assignment was not saved."; return; }
                    using var doc = JsonDocument.Parse(body);
                    feedback.Text = $"Saved equipment for {employee}: {EquipmentSummary(doc.RootElement)}";
                }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
                {
                    feedback.Text = "Could not save equipment. Check connection and retry.";
                }
                finally { save.IsEnabled = true; }
            });
            actions.Children.Add(save);
            form.Children.Add(actions);
            card.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form };
            RootGrid.Children.Add(card);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            MessageBox.Show(this, "Could not load equipment. Check connection and retry.", "Equipment", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { optionsResponse?.Dispose(); }
    }
    /// <summary>
    /// Polls for notifications every three seconds while isAuthenticated stays true; a later call
    /// or a cancel of notificationPollCts ends this loop.
    /// </summary>
    private async void MonitorApprovedMessages()
    {
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        // Cancelling the previous source makes the older loop's pending Delay throw, so it breaks
        // out and two loops never poll together.
        notificationPollCts?.Cancel();
        notificationPollCts?.Dispose();
        notificationPollCts = new System.Threading.CancellationTokenSource();
        var token = notificationPollCts.Token;
        while (isAuthenticated && !token.IsCancellationRequested)
        {
            // The delay comes before each request, so the first poll happens three seconds after
            // the call.
            try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3), token); }
            catch (TaskCanceledException) { break; }
            // Network, timeout and parse errors are ignored while the token is live and the loop
            // retries after the next delay; once the token is cancelled, the
            // OperationCanceledException handler ends the loop instead.
            try
            {
                // Asks for at most 10 notifications per poll.
                using var poll = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/notifications/poll?limit=10");
                poll.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);
                using var response = await http.SendAsync(poll, token);
                // A non-success status skips this cycle silently and the loop tries again after
                // the next delay.
                if (!response.IsSuccessStatusCode) continue;
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (!json.RootElement.TryGetProperty("notifications", out var items)) continue;
                foreach (var item in items.EnumerateArray())
                {
                    // Items without an id, message or destination, or whose id is not a JSON
                    // number, are skipped.
                    if (!item.TryGetProperty("id", out var idElement) || !item.TryGetProperty("message", out var body)
                        || !item.TryGetProperty("destination", out var dest) || idElement.ValueKind != JsonValueKind.Number) continue;
                    var id = idElement.GetInt64();
                    var messageBody = body.GetString() ?? "";
                    // A null destination falls back to "Supervisor", and a missing or null sender
                    // to "Unknown", for the box title.
                    var destination = dest.GetString() ?? "Supervisor";
                    var sender = item.TryGetProperty("sender", out var s) ? s.GetString() ?? "Unknown" : "Unknown";
                    // Because the delegate is async, InvokeAsync completes once it first yields at
                    // MarkMessageReadAsync, so the loop does not wait for the message box to be
                    // dismissed.
                    await Dispatcher.InvokeAsync(new System.Action(async () =>
                    {
                        // The message is marked read before it is shown.
                        await MarkMessageReadAsync(id);
                        MessageBox.Show(this, messageBody, destination + " message from " + sender, MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        // Re-renders only when the Messages page is open, so its list picks up the
                        // change.
                        if (currentPage == "Messages") RenderPage();
                    }));
                }
            }
            catch (Exception exception) when (!token.IsCancellationRequested && exception is HttpRequestException or TaskCanceledException or JsonException) { }
            catch (OperationCanceledException) { break; }
        }
    }
}
