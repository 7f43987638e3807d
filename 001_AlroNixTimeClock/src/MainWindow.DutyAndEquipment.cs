/*
 * Runs the duty-transfer dialog, derives admin rights and the duty workspace buttons from the
 * employee's approved titles, and edits and summarizes the employee's equipment assignment, next
 * to several simpler workspace screens. ShowDutyPopup opens a modal and stores its controls in
 * fields. LoadDutyStatusesAsync fills those fields with one button per title, and each button
 * calls TransferDutyStatusAsync. The async methods capture sessionToken (and the popup) before
 * awaiting and compare them afterwards, so a reply that arrives after sign-out or after the dialog
 * is reopened is dropped. The dutyTransferBusy and punchBusy flags keep a transfer and a punch
 * from overlapping.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns without opening a second dialog when one is already open, a punch or transfer is
    /// running, or there is no session.
    /// </summary>
    void ShowDutyPopup()
    {
        if (dutyPopup is not null || punchBusy || dutyTransferBusy || string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        var popup = new Window
        {
            Owner = this,
            Title = "Transfer Duty",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brush("#102A44"),
            ShowInTaskbar = false
        };
        // The field is set before loading starts, because LoadDutyStatusesAsync returns early when
        // dutyPopup is null and later compares its captured popup against this field.
        dutyPopup = popup;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Label("TRANSFER DUTY", 20, "#FFFFFF", true, 0));
        dutyTransferCurrentText = Label("Current duty: " + (currentDutyStatus ?? "not set"), 14, "#DCE8F0");
        panel.Children.Add(dutyTransferCurrentText);
        dutyTransferMessage = Label("Loading your approved titles...", 14, "#DCE8F0");
        dutyTransferMessage.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(dutyTransferMessage);
        dutyChoiceHost = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = dutyChoiceHost, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Cancel does nothing while a transfer request is in flight.
        panel.Children.Add(NavButton("CANCEL", "#526779", 150, () => { if (!dutyTransferBusy) popup.Close(); }));
        popup.Content = panel;
        // Cancelling Closing while busy also blocks the title-bar close button mid-request.
        // TransferDutyStatusAsync therefore clears dutyTransferBusy before it calls Close.
        popup.Closing += (_, e) => e.Cancel = dutyTransferBusy;
        // Nulling these fields makes later async completions see popup != dutyPopup and discard
        // their results. Clearing the list stops UpdateDutyTransferButton from touching buttons of
        // a closed window.
        popup.Closed += (_, _) => { dutyPopup = null; dutyChoiceHost = null; dutyChoiceButtons.Clear(); };
        // The load is not awaited. It runs up to its first await before ShowDialog blocks this
        // method, and it finishes inside the dialog's nested message loop.
        LoadDutyStatusesAsync();
        popup.ShowDialog();
    }

    /// <summary>
    /// Reads the same duty-status list without any dialog, for navigation only. A non-success
    /// status, a network failure or bad JSON all leave the current navigation unchanged.
    /// </summary>
    async Task LoadEmployeeNavigationAsync()
    {
        var token = sessionToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoot + "/api/time/duty-statuses");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return;
            // A JSON null body becomes an empty list.
            var statuses = await response.Content.ReadFromJsonAsync<List<string>>() ?? [];
            // Applied only if the session that made the request is still the current one.
            if (sessionToken == token) UpdateEmployeeNavigation(statuses);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    /// <summary>
    /// Rebuilds roles from the approved titles plus mainTitle, sets hasAdminPrivileges, shows or
    /// hides the Administration button, and redraws the duty workspace buttons.
    /// </summary>
    void UpdateEmployeeNavigation(List<string> statuses)
    {
        // Example: " Crane-Operator " becomes "crane operator", and "Root_Administrator" becomes
        // "root administrator".
        static string Normalize(string value) => value.Trim().Replace('_', ' ').Replace('-', ' ').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(sessionToken)) return;
        roles = statuses.Append(mainTitle).Select(Normalize).ToList();
        // Only exact matches after normalizing count, so "admin" grants rights but "admin
        // assistant" does not.
        hasAdminPrivileges = roles.Any(role => role is "admin" or "administration" or "administrator" or "root administrator" or "owner");
        if (administrationButton is not null)
        {
            administrationButton.Visibility = hasAdminPrivileges ? Visibility.Visible : Visibility.Collapsed;
        }
        // Workspace buttons exist only on the DutyTransfer and Home pages, so nothing is redrawn
        // on other pages or before the panel is built.
        if (dutyWorkspaceButtons is null || (currentPage != "DutyTransfer" && currentPage != "Home")) return;

        // Clearing first keeps repeated calls from stacking duplicate buttons. The trailing
        // strings are already in Normalize's lowercase, space-separated form.
        dutyWorkspaceButtons.Children.Clear();
        AddDutyWorkspaceButton("Operators", "#0875C2", "operator", "operators", "crane operator");
        AddDutyWorkspaceButton("Riggers", "#D96A0D", "rigger", "riggers", "rigging");
        AddDutyWorkspaceButton("Dispatch", "#07834D", "dispatch", "dispatcher");
        AddDutyWorkspaceButton("Shop", "#B32628", "shop", "mechanic", "shop mechanic");
    }

    /// <summary>
    /// Captures token, popup, host and message up front so results are written into the controls of
    /// the dialog that asked for them. Also called again after a 403 on transfer.
    /// </summary>
    async Task LoadDutyStatusesAsync() {
        var token = sessionToken; var popup = dutyPopup; var host = dutyChoiceHost; var message = dutyTransferMessage;
        if (string.IsNullOrWhiteSpace(token) || popup is null || host is null) return;
        // The host panel and dutyChoiceButtons are cleared together so they always hold the same
        // buttons.
        host.Children.Clear();
        dutyChoiceButtons.Clear();
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoot + "/api/time/duty-statuses");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request);
            // The body is read whatever the status, so ReadError can pull a server message out of
            // a failed reply.
            var body = await response.Content.ReadAsStringAsync();
            // Drops the reply if the user signed out or the dialog was closed or replaced during
            // the await.
            if (sessionToken != token || popup != dutyPopup) return;
            if (!response.IsSuccessStatusCode) { message.Text = ReadError(body) ?? "Could not load approved titles. Close and retry."; return; }
            var statuses = JsonSerializer.Deserialize<List<string>>(body) ?? [];
            // Blank titles are removed, and duplicates are removed ignoring case while the first
            // spelling is kept. Example: ["Driver", "driver", " "] becomes ["Driver"].
            statuses = statuses.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Roles and navigation are refreshed from the same cleaned list that the buttons use.
            UpdateEmployeeNavigation(statuses);
            foreach (var item in statuses) {
                var title = item;
                var button = NavButton(title, "#843ED0", 340, () => TransferDutyStatusAsync(title));
                button.Height = 48;
                button.Margin = new Thickness(0, 4, 0, 4);
                // Tag holds the title so UpdateDutyTransferButton can compare it with
                // currentDutyStatus.
                button.Tag = title;
                host.Children.Add(button);
                dutyChoiceButtons.Add(button);
            }
            message.Text = statuses.Count == 0 ? "No approved duty titles. Contact Administration." : "Tap a title to record your transfer. Your current duty is disabled.";
            // Runs after every button exists, so the current duty's button starts out disabled.
            UpdateDutyTransferButton();
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
            // The error text is shown only if the same session and dialog are still active.
            if (sessionToken == token && popup == dutyPopup) message.Text = "Could not load approved titles. Close and retry after reconnecting.";
        }
    }

    /// <summary>
    /// Example: with currentDutyStatus "Driver", a button tagged "DRIVER" stays disabled because
    /// the match ignores case. Every button is disabled while a punch or transfer is running.
    /// </summary>
    void UpdateDutyTransferButton() {
        if (dutyTransferSubmitButton is not null) dutyTransferSubmitButton.IsEnabled = !dutyTransferBusy && !punchBusy;
        foreach (var button in dutyChoiceButtons) button.IsEnabled = !dutyTransferBusy && !punchBusy && !string.Equals(button.Tag as string, currentDutyStatus, StringComparison.OrdinalIgnoreCase);
    }

    async Task TransferDutyStatusAsync(string dutyStatus) {
        // The busy flag is set before the first await, so a second tap during a transfer returns
        // here.
        if (dutyTransferBusy || punchBusy) return;
        // The ! assumes the duty dialog is open, since its message label is only created there.
        if (string.IsNullOrWhiteSpace(sessionToken)) { dutyTransferMessage!.Text = "Sign in again before transferring duty status."; return; }
        var token = sessionToken;
        dutyTransferBusy = true;
        // Punch buttons are switched off for the length of the transfer so a punch cannot overlap
        // it.
        SetPunchButtons(false, null);
        UpdateDutyTransferButton();
        dutyTransferMessage!.Text = "Recording your duty transfer…";
        try {
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiRoot + "/api/time/duty-transfer") {
                Content = JsonContent.Create(new { dutyStatus })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token!);
            using var response = await http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // If the session changed, results are discarded; the finally block still clears the
            // busy flag.
            if (sessionToken != token) return;
            if (!response.IsSuccessStatusCode) {
                // A 403 may mean the title is no longer approved, so the list is rebuilt first.
                // The reload writes its own message, and the next line then overwrites it with the
                // server's error.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) await LoadDutyStatusesAsync();
                dutyTransferMessage.Text = ReadError(body) ?? "The server did not accept this duty transfer.";
                return;
            }
            using var json = JsonDocument.Parse(body);
            // The server's reported duty is preferred; the requested title is used only when the
            // reply lacks currentDutyStatus.
            currentDutyStatus = ReadString(json.RootElement, "currentDutyStatus") ?? dutyStatus;
            // Must be cleared before Close, otherwise the Closing handler cancels the close.
            dutyTransferBusy = false;
            dutyPopup?.Close();
            currentPage = "Home";
            RenderPage();
            // The same transfer reply is handed to ApplyPunchState after the Home page is
            // rendered.
            ApplyPunchState(json.RootElement);
            punchMessageText!.Text = "Duty status changed to " + currentDutyStatus + " and added to the punch log.";
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
            // A failure after sending may still mean the server recorded the transfer, so the user
            // is told to check history instead of retrying blindly.
            if (sessionToken == token) dutyTransferMessage.Text = "Transfer confirmation unavailable. Check your punch history before retrying.";
        } finally {
            // Runs on every path, including the early returns, so the flag can never stay stuck.
            dutyTransferBusy = false;
            if (sessionToken == token && (currentPage == "DutyTransfer" || currentPage == "Home")) UpdateDutyTransferButton();
            // After a success currentPage is Home, so the punch state is refreshed from the server
            // as well.
            if (sessionToken == token && currentPage == "Home") await RefreshPunchStateAsync(true);
        }
    }

    /// <summary>
    /// The operator workspace is the equipment assignment screen.
    /// </summary>
    void RenderOperators(Panel host)
    {
        RenderEquipmentAssignment(host);
    }

    /// <summary>
    /// Builds the heading, a status label and an empty form synchronously, then fills the form in
    /// the background without awaiting.
    /// </summary>
    void RenderEquipmentAssignment(Panel host)
    {
        AddScreenHeading(host, "EQUIPMENT ASSIGNMENT", "Choose your truck, trailer, crane, or forklift. Your saved assignment appears on both PC and mobile.", true);
        var message = Label("Loading current assignment…", 14, "#DCE8F0");
        message.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(message);
        var form = new StackPanel { Margin = new Thickness(8, 8, 8, 12) };
        host.Children.Add(form);
        _ = LoadEquipmentAssignmentEditorAsync(form, message);
    }

    /// <summary>
    /// Loads the employee's assignment and unit lists, then replaces the form with four selectors
    /// and a submit button. Each failure is reported in message.
    /// </summary>
    async Task LoadEquipmentAssignmentEditorAsync(StackPanel form, TextBlock message)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            message.Text = "Sign in again to manage equipment.";
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoot + "/api/equipment/self");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            var payload = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                message.Text = ReadError(payload) ?? "Could not load equipment assignment.";
                return;
            }

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // Only a JSON literal true allows self-assignment; a missing, false or string "true"
            // value does not.
            var canSelfAssign = TryGetProperty(root, "canSelfAssign", out var can)
                && can.ValueKind == JsonValueKind.True;
            // Without an assignment, default(JsonElement), whose ValueKind is Undefined, is passed
            // to ReadString.
            var assignment = TryGetProperty(root, "assignment", out var current)
                ? current
                : default;
            // Binds root so every selector reads its unit list from this one response.
            ComboBox AddSelector(StackPanel host, string label, string key, string? selected) => EquipmentSelector(host, root, label, key, selected);
            form.Children.Clear();
            message.Text = canSelfAssign
                ? "Choose any equipment you will use, then select Submit Assignment."
                : "Only employees approved as Driver or Operator can choose equipment. Your current assignment is shown below.";
            var truck = AddSelector(form, "Truck", "trucks", ReadString(assignment, "truck"));
            var trailer = AddSelector(form, "Trailer", "trailers", ReadString(assignment, "trailer"));
            var crane = AddSelector(form, "Crane", "cranes", ReadString(assignment, "crane"));
            var forklift = AddSelector(form, "Forklift", "forklifts", ReadString(assignment, "forklift"));
            // The callback is empty because the real handler is attached through Click below,
            // where it can be async and refer to submit itself.
            var submit = NavButton("SUBMIT ASSIGNMENT", "#0D9A58", 230, () => { });
            submit.Margin = new Thickness(0, 18, 0, 0);
            submit.IsEnabled = canSelfAssign;
            submit.Click += async (_, _) =>
            {
                // This list is only used to require at least one choice. The POST sends all four
                // fields, including nulls for blank selectors.
                var assigned = new[]
                {
                    ("truck", truck.SelectedItem?.ToString()),
                    ("trailer", trailer.SelectedItem?.ToString()),
                    ("crane", crane.SelectedItem?.ToString()),
                    ("forklift", forklift.SelectedItem?.ToString())
                }.Where(item => !string.IsNullOrWhiteSpace(item.Item2)).ToList();
                if (assigned.Count == 0)
                {
                    message.Text = "Choose at least one truck, trailer, crane, or forklift before submitting.";
                    return;
                }

                // Disabled during the save to prevent repeat submits, and re-enabled in finally
                // whatever the outcome.
                submit.IsEnabled = false;
                message.Text = "Saving assigned equipment…";
                try
                {
                    using var post = new HttpRequestMessage(HttpMethod.Post, ApiRoot + "/api/equipment/self")
                    {
                        Content = JsonContent.Create(new
                        {
                            truck = truck.SelectedItem?.ToString(),
                            trailer = trailer.SelectedItem?.ToString(),
                            crane = crane.SelectedItem?.ToString(),
                            forklift = forklift.SelectedItem?.ToString()
                        })
                    };
                    // sessionToken is read when the button is clicked, not when the form was
                    // built.
                    post.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                    using var saved = await http.SendAsync(post);
                    var body = await saved.Content.ReadAsStringAsync();
                    // ?? binds tighter than ?:, so a failure shows the server's error text or, if
                    // none, the generic message.
                    message.Text = saved.IsSuccessStatusCode
                        ? "Assignment submitted."
                        : ReadError(body) ?? "Could not save equipment assignment.";
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
                {
                    message.Text = "Could not save equipment assignment. Check the server connection and try again.";
                }
                finally { submit.IsEnabled = true; }
            };
            form.Children.Add(submit);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            message.Text = "Could not load equipment assignment. Check the server connection and try again.";
        }
    }

    // A caption and a ComboBox of the unit list `key` of an /api/equipment/self answer; the empty first choice is null.
    ComboBox EquipmentSelector(Panel form, JsonElement source, string caption, string key, string? current)
    {
        form.Children.Add(Label(caption.ToUpperInvariant(), 14, "#FFFFFF", true, 10));
        // The leading null gives an empty choice, so a field can be left or made unassigned.
        var units = new List<string?> { null };
        // Non-string and blank entries are dropped; duplicates are kept.
        if (TryGetProperty(source, key, out var list) && list.ValueKind == JsonValueKind.Array)
            units.AddRange(list.EnumerateArray().Select(unit => unit.ValueKind == JsonValueKind.String ? unit.GetString() : null).Where(unit => !string.IsNullOrWhiteSpace(unit)));
        // A current value that is not in the list selects the empty choice. Example: current
        // "Truck 99" with list ["Truck 10"] selects null.
        var box = new ComboBox { ItemsSource = units, SelectedItem = units.Contains(current) ? current : null, Height = 42, FontSize = 16, Margin = new Thickness(0, 4, 0, 4) };
        form.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Updates the one-line equipment label, if it exists. Every failure shows the same "status
    /// unavailable" text.
    /// </summary>
    async Task RefreshEquipmentAssignmentAsync()
    {
        if (equipmentAssignmentText is null || string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoot + "/api/equipment/self");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                equipmentAssignmentText.Text = "Equipment: status unavailable";
                return;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var assignment = TryGetProperty(document.RootElement, "assignment", out var current)
                ? current
                : default;
            equipmentAssignmentText.Text = "Equipment: " + EquipmentSummary(assignment);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            equipmentAssignmentText.Text = "Equipment: status unavailable";
        }
    }

    /// <summary>
    /// Example: {"truck":"Truck 12","crane":"Crane 45"} gives "Truck 12 • Crane 45"; a missing or
    /// non-object assignment, or all blank values, gives "not assigned".
    /// </summary>
    static string EquipmentSummary(JsonElement assignment)
    {
        if (assignment.ValueKind != JsonValueKind.Object)
        {
            return "not assigned";
        }

        var parts = new[]
        {
            ReadString(assignment, "truck"),
            ReadString(assignment, "trailer"),
            ReadString(assignment, "crane"),
            ReadString(assignment, "forklift")
        }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        return parts.Length == 0 ? "not assigned" : string.Join(" • ", parts);
    }

    /// <summary>
    /// Shows fixed, built-in unit numbers in four tabs; nothing is loaded from the server.
    /// </summary>
    void RenderEquipmentTabs(Panel host)
    {
        var tabs = new TabControl { Margin = new Thickness(0, 12, 0, 12) };
        foreach (var (tabTitle, prefix, ids) in new[]
        {
            ("Trucks", "Truck", new[] { 10, 12, 74, 77, 78, 86, 87 }),
            ("Cranes", "Crane", new[] { 45, 70, 90, 96, 98, 99 }),
            ("Forklifts", "Forklift", new[] { 5, 8, 9, 15, 22 }),
            ("Trailers", "Trailer", new[] { 50, 65, 66 })
        })
        {
            var list = new StackPanel { Margin = new Thickness(16) };
            foreach (var id in ids)
            {
                list.Children.Add(Label($"{prefix} {id}", 20, "#10293F", false, 8));
            }
            tabs.Items.Add(new TabItem { Header = tabTitle, Content = new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        }
        host.Children.Add(tabs);
        // The count is a literal: 7 trucks + 6 cranes + 5 forklifts + 3 trailers = 21. It must be
        // edited by hand if the arrays above change.
        host.Children.Add(Label("21 listed units. Service status and assignments have not been verified.", 13, "#555555", false, 8));
    }

    void RenderRiggers(Panel host)
    {
        AddScreenHeading(host, "RIGGERS  •  WORKSPACE", "Rigging tools and job details for today's assignment.", true);
        AddPreviewBanner(host);
        // The single tile only opens the OpenFeature preview with this text.
        host.Children.Add(BuildTileGrid([("⚓", "Rigging Workspace", "Job details, equipment, and safety information.", "#E77B18", "#B95208")], item => OpenFeature(item, "The rigger workspace will show your authorized job details and rigging information after server role and assignment data are connected.")));
    }

    void RenderDispatch(Panel host)
    {
        AddScreenHeading(host, "DISPATCH  •  SELECT AN OPTION", "Manage schedules and job assignments.", true);
        // The only live dispatch action is this button to the Dispatch Equipment page; the tiles
        // below only open previews.
        host.Children.Add(NavButton("ASSIGN EMPLOYEE EQUIPMENT", "#14844E", 390, () => OpenPage("Dispatch Equipment")));
        AddPreviewBanner(host);
        host.Children.Add(BuildTileGrid([
            ("▦", "View Schedules", "See current and upcoming job assignments.", "#0B83A7", "#075C7D"),
            ("▤", "Job Assignments", "Create and update assignments with conflict checks.", "#14844E", "#075D39")
        ], item => OpenFeature(item, "Dispatch actions will require server-assigned permissions, live schedule data, and an audit trail. This preview does not change records.")));
    }

    void RenderShop(Panel host)
    {
        RenderShopStatus(host);
    }

    /// <summary>
    /// Tiles are routed by their title string. Remove Employee, Change Employee ID / Password and
    /// Reset Access all open the Admin Employees page.
    /// </summary>
    void RenderAdministrationLegacy(Panel host)
    {
        AddScreenHeading(host, "ADMINISTRATION  •  SELECT AN OPTION", "Manage employee accounts and system access.", true);
        var tiles = new[]
        {
            ("＋", "Add Employee", "Create an employee account.", "#137BC4", "#07518D"),
            ("−", "Remove Employee", "Deactivate an employee account.", "#C52C32", "#8D1C25"),
            ("▤", "Change Employee ID / Password", "Update employee credentials.", "#CC9A13", "#92700B"),
            ("⚿", "Reset Access", "Help with forgotten ID, password, or biometrics.", "#0D9AB0", "#087083"),
            ("#", "Generate Temporary PIN", "Issue a 24-hour first-login PIN for an employee.", "#14844E", "#075D39")
        };
        host.Children.Add(BuildTileGrid(tiles, item =>
        {
            if (item == "Generate Temporary PIN")
            {
                OpenPage("Admin Temporary PIN");
            }
            else if (item == "Add Employee")
            {
                // Cleared before opening the editor so that no employee chosen earlier carries
                // over into Add Employee.
                adminEditingEmployee = null;
                OpenPage("Admin Employee Editor");
            }
            else
            {
                OpenPage("Admin Employees");
            }
        }));
        // The time-record tile is in its own grid and only opens a preview.
        host.Children.Add(BuildTileGrid([("◷", "View / Edit Time Records", "Correct clock-in, clock-out, and lunch times.", "#7D3CC3", "#502182")], item => OpenFeature(item, "Time record corrections require server authorization and an audit trail. No punch records have been changed.")));
    }

    void RenderMessages(Panel host)
    {
        AddScreenHeading(host, "MESSAGES", "Send a message to Shop, Dispatch, Admin, or Owner and review messages sent to you.", true);
        var status = Label("Loading messages…", 14, "#DCE8F0", false, 6);
        status.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(status);

        var composer = new Border
        {
            Margin = new Thickness(8),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            Background = Brush("#102A44"),
            BorderBrush = Brush("#54718B"),
            BorderThickness = new Thickness(1)
        };
        var composerStack = new StackPanel();
        composerStack.Children.Add(Label("NEW MESSAGE", 17, "#FFFFFF", true, 0));
        var target = new ComboBox
        {
            ItemsSource = new[] { "Shop", "Dispatch", "Admin", "Owner" },
            SelectedIndex = 0,
            Height = 42,
            FontSize = 16,
            Margin = new Thickness(0, 10, 0, 8),
            Padding = new Thickness(8, 4, 8, 4)
        };
        composerStack.Children.Add(target);
        var body = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            MaxHeight = 180,
            FontSize = 16,
            Padding = new Thickness(10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = "Type your message"
        };
        composerStack.Children.Add(body);
        var send = NavButton("SEND MESSAGE", "#137BC4", 190, async () =>
        {
            // Whitespace-only messages are rejected before any request.
            var messageText = body.Text.Trim();
            if (messageText.Length == 0)
            {
                status.Text = "Type a message before sending.";
                return;
            }
            // Falls back to "Shop" if no target is selected.
            await SendMessageAsync(target.SelectedItem?.ToString() ?? "Shop", messageText, status, body);
        });
        send.Margin = new Thickness(0, 10, 0, 0);
        composerStack.Children.Add(send);
        composer.Child = composerStack;
        host.Children.Add(composer);

        host.Children.Add(Label("INBOX", 18, "#FFFFFF", true, 12));
        var inbox = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
        host.Children.Add(inbox);
        host.Children.Add(Label("SENT MESSAGES", 18, "#FFFFFF", true, 12));
        var sent = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
        host.Children.Add(sent);
        // Inbox and sent lists load at the same time and are not awaited. Only the inbox load
        // reports into the status label.
        _ = LoadMessagesAsync(inbox, status);
        _ = LoadSentMessagesAsync(sent);
    }

    /// <summary>
    /// Buttons of the open duty dialog, kept in step with its choice panel; cleared on reload and
    /// on close.
    /// </summary>
    private readonly List<Button> dutyChoiceButtons = new();
    /// <summary>
    /// Approved titles plus mainTitle, in normalized form.
    /// </summary>
    private List<string> roles = new();
}
