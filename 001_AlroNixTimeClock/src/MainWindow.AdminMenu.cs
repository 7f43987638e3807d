/*
 * Builds several admin and dispatch screens for the main window: a six-tile administration menu, a
 * time-record correction screen and an employee equipment assignment screen. Each screen builds
 * its controls in code and adds them to a host panel. Loads start without waiting and call the API
 * under ApiRoot with the session token. After every await, a loader checks currentPage and the
 * selected employee again so that a late response never writes into a page that has been replaced.
 * Menu tiles route through OpenAdminAction, which sets shared fields such as adminDirectoryAction
 * and adminEditingEmployee before it calls OpenPage.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the employee the editor page should load. Null means the editor opens blank for a new
    /// account, which is why "Add Employee" clears it.
    /// </summary>
    private AdminDirectoryEmployee? adminEditingEmployee;
    private bool checkingOutOfServiceAlerts;
    /// <summary>
    /// The value is read once, when the type initializes. The ALRONIX_API_ROOT environment variable
    /// wins whenever it is set, and ApiBaseUrl is used only when the variable is absent.
    /// </summary>
    private static readonly string ApiRoot = Environment.GetEnvironmentVariable("ALRONIX_API_ROOT") ?? ApiBaseUrl;
    private TextBox employeeIdBox = default!;
    private PasswordBox credentialBox = default!;
    private Button signInButton = default!;
    private TextBlock loginMessage = default!;
    private TextBlock punchStatusText = default!;
    private TextBlock dutyStatusText = default!;
    private TextBlock equipmentAssignmentText = default!;
    private TextBlock dutyTransferMessage = default!;
    private TextBlock dutyTransferCurrentText = default!;
    private Window? dutyPopup;
    private StackPanel dutyChoiceHost = default!;
    private Button dutyTransferSubmitButton = default!;
    private bool dutyTransferBusy;
    /// <summary>
    /// Starts as "INSIDE_OFFICE" until other code assigns a status.
    /// </summary>
    private string currentDutyStatus = "INSIDE_OFFICE";
    private TextBlock punchMessageText = default!;
    private TextBlock recentPunchesText = default!;
    private TextBlock latestPunchText = default!;
    private Border pendingLunchPanel = default!;
    private Button clockInButton = default!;
    private Button clockOutButton = default!;
    private Button lunchOutButton = default!;
    private Button lunchInButton = default!;
    private Button confirmLunchOutButton = default!;
    private Button cancelLunchOutButton = default!;
    private bool punchBusy;
    private DateTimeOffset? lunchConfirmAfterUtc;
    private bool busy;
    private string? sessionToken;
    private Button messageActionButton = default!;
    private WrapPanel dutyWorkspaceButtons = default!;
    private bool hasAdminPrivileges;
    private ComboBox employeeDocumentEmployeePicker = default!;
    private TextBlock employeeDocumentsMessage = default!;
    private StackPanel employeeDocumentsList = default!;
    private bool employeeDocumentsBusy;
    private bool clockOutFlowBusy;
    private int punchHistoryRequestVersion;
    private bool receivingBusy;
    private bool receivingCanAdminister;
    private bool receivingEditing;
    private const string UpdateMetadataUrl = "https://download.timeclock.example/test/windows-latest.json";
    private const string UpdateBaseUrl = "https://download.timeclock.example/test/";
    private const string UpdatePublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApErGmsDuspOFV9XSEF4P
7uYkYX54N1CJJxgiPAZsu0N0XoElPJwJbIVRjqSWSI2ploVKjvLRRtqp1668Bdln
8SrKfFVlyPNqMmqRWybrZ5ZOsjc2Q5xvdO/t2alqsuBfgQ/mkJ7r+Isx2QgEp1ZO
jNGs602miVC5sFQsPf2iGKX9mUKDeO1Yjtg4FCSiRoevz5NBDYwkdrIxQB+Bvb7N
8RCYZEzxLeJZDfv0k3useqOuQw2xfeKOu9dbLm4QTEiUpns0rDWXMnH7jvXKo3Q0
mAf3ogs13h+z7og9KMbGreoH4SJLy7YlSDRSfRyDtjtSsBvLhiH1ne6R3rADZDvo
ibLfD7H0EgUko3suo4xTwVl4he0/r5cQ0ZzuXCG2mC39r5i0QV2kORK4K93TJDF1
0079Bt6mcwXX4OYch3tY5+mLupRaikvAMarelgv9FTZk+16AqsMIwBY3yfNaVSnT
SR8XzNz1p2AESvn8B87ldB5nE+fttX5kD9Qyoo0qXeh5AgMBAAE=
-----END PUBLIC KEY-----
""";
    private bool updateCheckStarted;

    /// <summary>
    /// Draws the administration menu. Each tile's title is also the key that OpenAdminAction
    /// switches on, so renaming a title here without changing the matching case makes that tile do
    /// nothing when clicked.
    /// </summary>
    private void RenderCompactAdministration(Panel host)
    {
        AddScreenHeading(host, "ADMINISTRATION • SELECT AN OPTION",
            "Employee accounts, credentials, and authorized time-record corrections.", true);

        (string Icon, string Title, string Description, string Start, string End)[] tiles =
        [
            ("＋", "Add Employee", "Create an employee account.", "#137BC4", "#07518D"),
            ("−", "Remove Employee", "Deactivate / reactivate an account.", "#C52C32", "#8D1C25"),
            ("▤", "Change Employee ID / Password", "Update ID or login credential.", "#CC9A13", "#92700B"),
            ("⚿", "Reset Access", "Reset forgotten credentials.", "#0D9AB0", "#087083"),
            ("#", "Generate Temporary PIN", "Issue a 24-hour setup PIN.", "#14844E", "#075D39"),
            ("◷", "View / Edit Time Records", "Correct punches with an audit trail.", "#7D3CC3", "#502182")
        ];
        // Three columns by two rows gives exactly six cells for the six tiles. A seventh tile
        // would need Rows or Columns raised.
        UniformGrid grid = new() { Columns = 3, Rows = 2, Margin = new Thickness(5, 0, 5, 0) };
        foreach ((string icon, string title, string description, string start, string end) in tiles)
        {
            // The foreach variable is new on each pass, so each lambda captures its own tile's
            // title rather than the last one.
            grid.Children.Add(AdminMenuButton(icon, title, description, start, end,
                () => OpenAdminAction(title)));
        }
        host.Children.Add(grid);
    }

    /// <summary>
    /// Returns a flat button whose whole look comes from the card: a gradient from start to end, a
    /// bold heading with the icon, a thin translucent divider and the description text.
    /// </summary>
    private Button AdminMenuButton(string icon, string title, string description, string start, string end, Action action)
    {
        Border card = new()
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = Brush("#82C4E8"),
            BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush(Brush(start).Color, Brush(end).Color, 90),
            Padding = new Thickness(12, 8, 12, 8)
        };
        StackPanel panel = new();
        TextBlock heading = new()
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        };
        heading.Inlines.Add(new Run(icon + "  ") { FontSize = 20 });
        heading.Inlines.Add(new Run(title));
        panel.Children.Add(heading);
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)),
            Margin = new Thickness(0, 6, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 12,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        card.Child = panel;
        Button button = new()
        {
            Content = card,
            Height = 116,
            Margin = new Thickness(6),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = title,
            FocusVisualStyle = null,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // A template holding only a ContentPresenter drops the default button chrome, so the card
        // alone is drawn. The TemplateBinding is what makes the card show up. Without it the
        // presenter would be empty.
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentProperty,
            new TemplateBindingExtension(ContentControl.ContentProperty));
        ControlTemplate template = new(typeof(Button)) { VisualTree = content };
        // With the chrome gone there is no built-in hover look, so this trigger dims the whole
        // button to 0.87 opacity while the mouse is over it.
        Trigger hover = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.87));
        template.Triggers.Add(hover);
        button.Template = template;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Maps a tile title to a page. Three titles share the "Admin Employees" page, and
    /// adminDirectoryAction is set first so that page knows whether to remove, change credentials
    /// or reset. A title with no matching case is ignored.
    /// </summary>
    private void OpenAdminAction(string name)
    {
        switch (name)
        {
            case "Add Employee":
                adminEditingEmployee = null;
                OpenPage("Admin Employee Editor");
                break;
            case "Remove Employee": adminDirectoryAction = "Remove"; OpenPage("Admin Employees"); break;
            case "Change Employee ID / Password": adminDirectoryAction = "Credentials"; OpenPage("Admin Employees"); break;
            case "Reset Access": adminDirectoryAction = "Reset"; OpenPage("Admin Employees"); break;
            case "Generate Temporary PIN": OpenPage("Admin Temporary PIN"); break;
            case "View / Edit Time Records": OpenPage("Admin Time Records"); break;
        }
    }

    /// <summary>
    /// Reads a property as text whatever its JSON kind. For example, 42 gives "42", "E7" gives "E7"
    /// and true gives "true". Null, objects, arrays and missing properties give null.
    /// </summary>
    private static string? ReadAdminValue(JsonElement element, string name) =>
        TryGetProperty(element, name, out JsonElement value)
            ? value.ValueKind switch
            {
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.String => value.GetString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            }
            : null;

    /// <summary>
    /// Builds the correction screen. The local functions below capture these controls directly, and
    /// every handler works through them: the directory load fills the employee picker, View loads
    /// one day's punches, selecting a punch fills the editor, and Save submits and then refreshes
    /// both the punches and the audit log.
    /// </summary>
    private void RenderAdminTimeRecords(Panel host)
    {
        AddScreenHeading(host, "ADMINISTRATION • VIEW / EDIT TIME RECORDS",
            "Select an employee and date; changes require a reason and are permanently audited.", true);
        TextBlock message = Label("Loading employee directory...", 14, "#FFFFFF", false);
        message.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(message);
        WrapPanel filters = new() { Margin = new Thickness(8, 2, 8, 7) };
        ComboBox employeePicker = new()
        {
            Width = 330, Height = 40, FontSize = 15,
            Margin = new Thickness(0, 0, 15, 0)
        };
        DatePicker datePicker = new() { Width = 180, Height = 40, SelectedDate = DateTime.Today };
        filters.Children.Add(employeePicker); filters.Children.Add(datePicker);
        host.Children.Add(filters);
        // The no-op action is a placeholder. The real async handler is attached to Click further
        // down.
        Button refresh = NavButton("VIEW TIME RECORDS", "#137BC4", 205, () => { });
        refresh.Margin = new Thickness(8, 2, 8, 9);
        host.Children.Add(refresh);
        ListBox recordPicker = new()
        {
            MinHeight = 110, MaxHeight = 200, FontSize = 15,
            Margin = new Thickness(8, 2, 8, 8)
        };
        host.Children.Add(recordPicker);
        StackPanel editor = new() { Margin = new Thickness(8, 3, 8, 6) };
        editor.Children.Add(Label("CORRECTED LOCAL DATE / TIME (yyyy-MM-dd HH:mm:ss)", 14, "#FFFFFF", true, 4));
        TextBox corrected = new() { Height = 37, FontSize = 16, Padding = new Thickness(9, 5, 9, 4) };
        editor.Children.Add(corrected);
        editor.Children.Add(Label("REASON FOR CORRECTION (REQUIRED)", 14, "#FFFFFF", true, 9));
        TextBox reason = new()
        {
            Height = 56, FontSize = 14, TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true, MaxLength = 500,
            Padding = new Thickness(9, 5, 9, 4)
        };
        editor.Children.Add(reason);
        Button save = NavButton("SAVE TIME CORRECTION", "#14844E", 250, () => { });
        save.Margin = new Thickness(0, 10, 0, 5);
        editor.Children.Add(save);
        host.Children.Add(editor);
        host.Children.Add(Label("PREVIOUS CORRECTIONS (AUDIT LOG)", 14, "#FFFFFF", true, 9));
        TextBlock audits = Label("Select an employee to view correction history.", 13, "#D7E5EE", false, 6);
        audits.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(audits);
        // Fills the editor with the punch's local time in the same invariant pattern that
        // SavePunchCorrectionAsync parses. An unedited value therefore round-trips without a
        // format error.
        recordPicker.SelectionChanged += (_, _) =>
        {
            if (recordPicker.SelectedItem is AdminPunchItem record)
            {
                corrected.Text = record.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
        };
        // Punches listed for the previous employee no longer apply, so the list is cleared. The
        // audit log reload starts without being awaited.
        employeePicker.SelectionChanged += (_, _) => { recordPicker.ItemsSource = null; _ = RefreshAuditsAsync(); };
        refresh.Click += async (_, _) => await LoadYearPunchesAsync();
        save.Click += async (_, _) => await SavePunchCorrectionAsync();
        // Started without awaiting so the screen appears at once. The message reads "Loading…"
        // until this finishes.
        _ = LoadAdminDirectoryAsync();

        async Task LoadAdminDirectoryAsync()
        {
            try
            {
                List<AdminDirectoryEmployee> employees = await FetchAdminDirectoryAsync();
                // The user may have left the page during the await. In that case the controls are
                // detached and nothing is updated.
                if (currentPage != "Admin Time Records") return;
                employeePicker.ItemsSource = employees;
                if (employees.Count > 0) employeePicker.SelectedIndex = 0;
                message.Text = employees.Count > 0 ? "Select an employee and date, then choose View Time Records." : "No employee records were returned.";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
            {
                if (currentPage == "Admin Time Records")
                    message.Text = ex is InvalidOperationException ? ex.Message : "Could not load the employee directory. Check the server connection.";
            }
        }

        async Task LoadYearPunchesAsync()
        {
            if (employeePicker.SelectedItem is not AdminDirectoryEmployee employee || datePicker.SelectedDate is not DateTime day)
            {
                message.Text = "Select an employee and a date.";
                return;
            }
            message.Text = $"Loading time records for {employee.DisplayName}...";
            try
            {
                using JsonDocument json = await AuthorizedJsonAsync(
                    $"{ApiRoot}/api/admin/time-records/{Uri.EscapeDataString(employee.EmployeeId)}?year={day.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture)}");
                // Drops the response if the page changed or another employee was picked while
                // waiting. Without this check, punches for one employee could appear under
                // another.
                if (currentPage != "Admin Time Records" || !ReferenceEquals(employeePicker.SelectedItem, employee)) return;
                // Rows whose id does not parse become 0, and unparseable times become default. The
                // Where clause discards both. The rest are kept only when their time, converted to
                // local, falls on the chosen date. A UTC timestamp early in the day can therefore
                // land on the previous local date.
                AdminPunchItem[] punches = json.RootElement.EnumerateArray()
                    .Select(x => new AdminPunchItem(long.TryParse(ReadAdminValue(x, "id"), out long id) ? id : 0, ReadString(x, "action") ?? "",
                        DateTimeOffset.TryParse(ReadString(x, "atUtc"), out DateTimeOffset at) ? at : default))
                    .Where(x => x.Id > 0 && x.AtUtc != default && x.AtUtc.ToLocalTime().Date == day.Date).ToArray();
                recordPicker.ItemsSource = punches;
                message.Text = punches.Length == 0
                    ? $"No punches for {employee.DisplayName} on {day:ddd MMM d, yyyy}."
                    : $"{punches.Length} punch(es) for {employee.DisplayName} on {day:ddd MMM d, yyyy}. Select one to correct.";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // An exception carrying an HTTP status code shows its own message. Failures with
                // no status, such as a lost connection, timeouts and bad JSON, fall back to the
                // generic text.
                message.Text = ex is HttpRequestException { StatusCode: not null } ? ex.Message : "Could not load time records. Check the server connection.";
            }
        }

        // Checks in order that a punch is selected, the time parses and a reason is given, and
        // stops at the first failure with a message. Only then does it send a PUT for that punch
        // id.
        async Task SavePunchCorrectionAsync()
        {
            if (recordPicker.SelectedItem is not AdminPunchItem punch)
            {
                message.Text = "Select a punch to correct.";
                return;
            }
            // DateTimeStyles.None leaves the result's Kind as Unspecified. ToUniversalTime then
            // treats it as local time, so the typed value is converted from this machine's zone
            // before it is sent.
            if (!DateTime.TryParseExact(corrected.Text.Trim(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime local))
            {
                message.Text = "Enter the corrected local date and time as yyyy-MM-dd HH:mm:ss.";
                return;
            }
            if (string.IsNullOrWhiteSpace(reason.Text))
            {
                message.Text = "Enter a reason for the correction.";
                return;
            }
            // Disabling Save blocks a second submit while this one is in flight. The finally block
            // re-enables it on every path, including the early return after a failed response.
            save.IsEnabled = false;
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Put, $"{ApiRoot}/api/admin/time-records/{punch.Id}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                request.Content = JsonContent.Create(new { atUtc = local.ToUniversalTime(), reason = reason.Text.Trim() });
                using HttpResponseMessage response = await http.SendAsync(request);
                string payload = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // Uses the server's error text when ReadError can extract it, otherwise a
                    // fixed fallback.
                    message.Text = ReadError(payload) ?? "The correction was not saved.";
                    return;
                }
                reason.Text = "";
                // Both reloads write to the message and audit text, so the success message is set
                // only after they finish. Setting it earlier would let the reload's punch-count
                // message overwrite it.
                await LoadYearPunchesAsync();
                await RefreshAuditsAsync();
                message.Text = $"Punch #{punch.Id} corrected to {local:yyyy-MM-dd HH:mm:ss}. The change is recorded in the audit log.";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                message.Text = "Could not save the time correction. Check the server connection.";
            }
            finally { save.IsEnabled = true; }
        }

        // Loads the selected employee's correction history and formats one line per entry. Each
        // line shows when the change was made, who made it, the action, the punch id, the old and
        // new times, and the reason.
        async Task RefreshAuditsAsync()
        {
            // With no employee selected there is nothing to load, and the audit text is left as it
            // was.
            if (employeePicker.SelectedItem is not AdminDirectoryEmployee employee) return;
            audits.Text = "Loading correction history...";
            try
            {
                using JsonDocument json = await AuthorizedJsonAsync(
                    $"{ApiRoot}/api/admin/time-records/{Uri.EscapeDataString(employee.EmployeeId)}/audits");
                if (currentPage != "Admin Time Records" || !ReferenceEquals(employeePicker.SelectedItem, employee)) return;
                // Missing or unparseable timestamps print as "—" instead of failing the whole
                // list.
                static string When(JsonElement x, string name) =>
                    DateTimeOffset.TryParse(ReadString(x, name), out DateTimeOffset at) ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "—";
                string[] lines = json.RootElement.EnumerateArray().Select(x =>
                    $"{When(x, "correctedAtUtc")} • {ReadAdminValue(x, "correctedBy")}: {ReadString(x, "action")} punch #{ReadAdminValue(x, "punchId")} " +
                    $"{When(x, "oldAtUtc")} → {When(x, "newAtUtc")} — {ReadString(x, "reason")}").ToArray();
                audits.Text = lines.Length == 0 ? "No corrections recorded for this employee." : string.Join("\n", lines);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // On failure the audit text is blanked so stale history is not shown, and the
                // error goes to the shared message line.
                audits.Text = "";
                message.Text = ex is HttpRequestException { StatusCode: not null } ? ex.Message : "Could not load the correction history. Check the server connection.";
            }
        }
    }
    /// <summary>
    /// Builds the dispatch screen shell and starts the roster load without awaiting. The loader
    /// fills the form and reports progress through feedback.
    /// </summary>
    private void RenderDispatchEquipment(Panel host)
    {
        AddScreenHeading(host, "DISPATCH • EMPLOYEE EQUIPMENT",
            "Choose an active employee, then assign their truck, trailer, crane or forklift. " +
            "Employees can change these selections. All active fields clear when they Clock Out.", true);

        TextBlock feedback = Label("Loading employee roster…", 15, "#DCE8F0", false, 10);
        host.Children.Add(feedback);
        StackPanel form = new() { Margin = new Thickness(8) };
        host.Children.Add(form);
        _ = LoadDispatchEquipmentRosterAsync(form, feedback);
    }

    /// <summary>
    /// Fetches the assignable employees and builds a picker. Each selection change reloads the
    /// equipment fields for that employee.
    /// </summary>
    private async Task LoadDispatchEquipmentRosterAsync(StackPanel form, TextBlock feedback)
    {
        try
        {
            using HttpRequestMessage rosterRequest = new(HttpMethod.Get, ApiRoot + "/api/equipment/assignable-employees");
            rosterRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using HttpResponseMessage response = await http.SendAsync(rosterRequest);
            string payload = await response.Content.ReadAsStringAsync();
            // A refused request shows the server's reason when present. Otherwise it is assumed to
            // be a permissions problem.
            if (!response.IsSuccessStatusCode)
            {
                feedback.Text = ReadError(payload) ?? "Dispatch permission required.";
                return;
            }
            using JsonDocument json = JsonDocument.Parse(payload);
            var employees = json.RootElement.EnumerateArray().Select(x => new DispatchEmployeeOption(
                ReadString(x, "employeeId") ?? "", ReadString(x, "displayName") ?? "")).Where(x => x.EmployeeId.Length > 0).ToArray();
            if (employees.Length == 0)
            {
                feedback.Text = "No active employees.";
                return;
            }
            form.Children.Add(Label("EMPLOYEE", 14, "#FFFFFF", true, 8));
            ComboBox picker = new()
            {
                ItemsSource = employees,
                SelectedIndex = 0,
                Height = 42,
                FontSize = 16,
                Margin = new Thickness(0, 4, 0, 10)
            };
            form.Children.Add(picker);
            StackPanel choices = new();
            form.Children.Add(choices);
            // The handler is attached after SelectedIndex = 0 was set in the initializer, so the
            // first selection raises no event. That is why the first employee is loaded explicitly
            // below.
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.SelectedItem is DispatchEmployeeOption employee)
                {
                    _ = LoadDispatcherEmployeeEquipmentAsync(choices, feedback, employee);
                }
            };
            feedback.Text = "Select the employee and the equipment to assign.";
            if (picker.SelectedItem is DispatchEmployeeOption selected)
            {
                await LoadDispatcherEmployeeEquipmentAsync(choices, feedback, selected);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            feedback.Text = "Unable to load dispatch employees. Check your connection.";
        }
    }

    /// <summary>
    /// Rebuilds the equipment fields for one employee. form.Tag records which employee was
    /// requested last, so a response that arrives after the dispatcher has moved on is thrown away
    /// rather than drawn.
    /// </summary>
    private async Task LoadDispatcherEmployeeEquipmentAsync(
        StackPanel form, TextBlock feedback, DispatchEmployeeOption employee)
    {
        // Clearing first removes the previous employee's pickers at once, so their values cannot
        // be saved against the new employee while the load runs.
        form.Children.Clear();
        form.Tag = employee;
        // Without a session token nothing is requested, and the form stays empty.
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }
        string targetId = employee.EmployeeId;
        try
        {
            using JsonDocument unitLists = await AuthorizedJsonAsync(ApiRoot + "/api/equipment/self");
            using JsonDocument assignment = await AuthorizedJsonAsync(
                ApiRoot + "/api/equipment/assign/" + Uri.EscapeDataString(targetId));
            // Stops if the page changed, the session ended, or a newer selection replaced form.Tag
            // during either await.
            if (currentPage != "Dispatch Equipment" || string.IsNullOrWhiteSpace(sessionToken) || !ReferenceEquals(form.Tag, employee))
            {
                return;
            }
            JsonElement selection = assignment.RootElement;
            JsonElement sources = unitLists.RootElement;
            form.Children.Clear();
            // The heading uses the employee option's string form.
            form.Children.Add(Label($"EQUIPMENT FOR: {employee}", 18, "#B9E9E0", true, 9));
            // Each picker is added to the form by EquipmentSelector. It is given the unit list
            // under key and the employee's current value from the assignment.
            ComboBox AssignmentPicker(JsonElement units, string caption, string key, string? current) => EquipmentSelector(form, units, caption, key, current);
            var truck = AssignmentPicker(sources, "TRUCK", "trucks", ReadString(selection, "truck"));
            var trailer = AssignmentPicker(sources, "TRAILER", "trailers", ReadString(selection, "trailer"));
            var crane = AssignmentPicker(sources, "CRANE", "cranes", ReadString(selection, "crane"));
            var forklift = AssignmentPicker(sources, "FORKLIFT", "forklifts", ReadString(selection, "forklift"));
            Button save = NavButton("SAVE EMPLOYEE EQUIPMENT", "#14844E", 360, () => { });
            save.Margin = new Thickness(0, 14, 0, 5);
            // Serializes an anonymous object and parses it back to get the JsonElement that
            // PostAsync accepts. An unselected picker's SelectedValue is sent as null.
            save.Click += async (_, _) =>
            {
                using JsonDocument payload = JsonDocument.Parse(JsonSerializer.Serialize(new
                {
                    truckId = truck.SelectedValue,
                    trailerId = trailer.SelectedValue,
                    craneId = crane.SelectedValue,
                    forkliftId = forklift.SelectedValue
                }));
                var (success, message) = await PostAsync(
                    ApiRoot + "/api/equipment/assign/" + Uri.EscapeDataString(targetId), payload.RootElement);
                // A message returned by PostAsync takes priority. The fixed success or failure
                // text is used only when none came back.
                feedback.Text = message ?? (success ? $"Saved equipment for {employee}." : "Unable to save.");
                // Reloads the form so the pickers show what the server now holds. This rebuilds
                // every control, including this Save button.
                await LoadDispatcherEmployeeEquipmentAsync(form, feedback, employee);
            };
            form.Children.Add(save);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Load failures are reported in feedback. Any pickers already added by an earlier pass
            // have been cleared.
            feedback.Text = $"Unable to load equipment for {employee}.";
        }
    }
}
