/*
 * Builds the employee home screen: a status card, the punch action buttons and a hidden
 * pending-lunch panel. It then starts background loads that fill these from the server. Punch data
 * from GET /api/time/punches or POST /api/time/punches/{action} flows into ApplyPunchState, which
 * rewrites the status texts, the recent punch list, the lunch panel and which buttons are enabled.
 * The shared flags punchBusy, dutyTransferBusy and clockOutFlowBusy stop overlapping requests.
 * Clock Out first checks equipment, may require an accepted fuel usage report, and asks a
 * Yes/No/Cancel question before the ClockOut punch is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlroNix.TimeClock;

public partial class MainWindow
{
    /// <summary>
    /// Stores the created text blocks and buttons in fields that later methods update.
    /// RefreshPunchStateAsync returns early while punchStatusText is still null, so these fields
    /// must be built before it starts.
    /// </summary>
    void RenderHome(Panel host)
    {
        // A blank or whitespace mainTitle is shown as "not assigned" rather than as an empty
        // string.
        AddScreenHeading(host, "EMPLOYEE TIME CLOCK", $"Welcome, {displayName}  •  Main title: {(string.IsNullOrWhiteSpace(mainTitle) ? "not assigned" : mainTitle)}", false);
        Border status = new() { Margin = new Thickness(8,0,8,10), Padding = new Thickness(16), CornerRadius = new CornerRadius(14), Background=Brush("#102A44"), BorderBrush=Brush("#54718B"), BorderThickness=new Thickness(1)};
        Grid statusGrid = new(); statusGrid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); statusGrid.ColumnDefinitions.Add(new(){Width=new GridLength(2,GridUnitType.Star)}); statusGrid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        StackPanel currentPanel=new(){VerticalAlignment=VerticalAlignment.Center};
        // Each placeholder text here stays until ApplyPunchState, an error path or the equipment
        // refresh replaces it.
        currentPanel.Children.Add(Label("CURRENT STATUS",12,"#9DC5DD",true)); punchStatusText=Label("Checking punch status…",24,"#FFFFFF",true,4); currentPanel.Children.Add(punchStatusText); dutyStatusText=Label(string.IsNullOrWhiteSpace(mainTitle)?"Assigned title: not assigned":$"Assigned title: {mainTitle}",14,"#DCE8F0",true,5); currentPanel.Children.Add(dutyStatusText); equipmentAssignmentText=Label("Equipment: loading…",14,"#DCE8F0",true,5); equipmentAssignmentText.TextWrapping=TextWrapping.Wrap; currentPanel.Children.Add(equipmentAssignmentText); Grid.SetColumn(currentPanel,0); statusGrid.Children.Add(currentPanel);
        // The recent punch list sits in a collapsed Expander whose ScrollViewer is capped at 200
        // px, so a long history scrolls instead of growing the card.
        StackPanel historyPanel=new(){VerticalAlignment=VerticalAlignment.Center}; punchMessageText=Label("Loading punches from the server…",14,"#DCE8F0"); punchMessageText.TextWrapping=TextWrapping.Wrap; historyPanel.Children.Add(punchMessageText); latestPunchText=Label("",14,"#FFFFFF",true,4); historyPanel.Children.Add(latestPunchText); recentPunchesText=Label("Recent punches loading…",12,"#BFD0DD",false,6); recentPunchesText.TextWrapping=TextWrapping.Wrap; historyPanel.Children.Add(new Expander{Header="View recent punches",IsExpanded=false,Foreground=Brush("#FFFFFF"),FontSize=15,Margin=new Thickness(0,6,0,0),Content=new ScrollViewer{MaxHeight=200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=recentPunchesText}}); Grid.SetColumn(historyPanel,1); statusGrid.Children.Add(historyPanel); status.Child=statusGrid; host.Children.Add(status);
        WrapPanel punchButtons = new() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,0,0,6) };
        // The handlers discard the returned tasks. Each async method catches its own network and
        // JSON errors and reports them in punchMessageText. Clock Out goes through
        // BeginClockOutAsync rather than a direct punch.
        clockInButton=SignInAction("↪","CLOCK IN","Start your shift","#0D9A58","#087341",() => _=PunchAsync("ClockIn"));
        clockOutButton=SignInAction("↩","CLOCK OUT","End your shift","#D73735","#A71F25",() => _=BeginClockOutAsync());
        lunchOutButton=SignInAction("☕","LUNCH OUT","Start lunch","#526779","#334C63",() => _=PunchAsync("LunchOut"));
        lunchInButton=SignInAction("＋","LUNCH IN","Return from lunch","#526779","#334C63",() => _=PunchAsync("LunchIn"));
        punchButtons.Children.Add(clockInButton); punchButtons.Children.Add(clockOutButton); punchButtons.Children.Add(lunchOutButton); punchButtons.Children.Add(lunchInButton);
        dutyTransferSubmitButton=SignInAction("↔","TRANSFER DUTY","Choose your duty title","#843ED0","#5D289C",ShowDutyPopup);
        punchButtons.Children.Add(dutyTransferSubmitButton);
        punchButtons.Children.Add(SignInAction("▣","ASSIGNMENTS","View dispatch assignments","#0D83A7","#075C7D",() => OpenFeature("Assignments","Dispatch assignments for today's work will appear here when the Dispatch system is connected.")));
        messageActionButton=SignInAction("✉","MESSAGE","Send or read messages","#40576C","#263B50",() => OpenPage("Messages"));
        punchButtons.Children.Add(messageActionButton);
        host.Children.Add(punchButtons);
        // The panel is created empty and kept in a field; this file adds no buttons to it.
        dutyWorkspaceButtons = new WrapPanel { Margin = new Thickness(8,4,8,0) };
        host.Children.Add(dutyWorkspaceButtons);
        // These loads start without being awaited, so the screen appears at once and they finish
        // in any order.
        _ = LoadEmployeeNavigationAsync();
        _ = RefreshEquipmentAssignmentAsync();
        _ = CheckUnreadMessagesAsync(true);
        // Stays collapsed until ApplyPunchState finds a lunchOutConfirmAfterUtc value in the
        // server state.
        pendingLunchPanel = new() { Margin = new Thickness(8,0,8,8), Padding = new Thickness(10), CornerRadius = new CornerRadius(10), Background=Brush("#433622"), BorderBrush=Brush("#D69B37"), BorderThickness=new Thickness(1), Visibility=Visibility.Collapsed };
        Grid pendingGrid=new(); pendingGrid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)}); pendingGrid.ColumnDefinitions.Add(new(){Width=GridLength.Auto}); pendingGrid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        TextBlock pendingText=Label("Lunch Out was tapped. Wait three minutes, then confirm or cancel.",13,"#FFF2D5",true); pendingText.TextWrapping=TextWrapping.Wrap; pendingGrid.Children.Add(pendingText);
        // Confirm and cancel are sent as ordinary punch actions, so they share PunchAsync's busy
        // guard and its error handling.
        confirmLunchOutButton=NavButton("CONFIRM LUNCH OUT","#0D9A58",190,() => _=PunchAsync("ConfirmLunchOut")); cancelLunchOutButton=NavButton("CANCEL","#526779",110,() => _=PunchAsync("CancelLunchOut")); Grid.SetColumn(confirmLunchOutButton,1); Grid.SetColumn(cancelLunchOutButton,2); pendingGrid.Children.Add(confirmLunchOutButton); pendingGrid.Children.Add(cancelLunchOutButton); pendingLunchPanel.Child=pendingGrid; host.Children.Add(pendingLunchPanel);
        // Started last, after pendingLunchPanel exists, because ApplyPunchState dereferences that
        // panel with the null-forgiving operator.
        _ = RefreshPunchStateAsync();
    }

    /// <summary>
    /// Fetches the current punch state and applies it. With preserveMessage, the message shown
    /// before ApplyPunchState (which overwrites it with the last punch time) is put back. Otherwise
    /// "Punch status is current." is shown, except while a lunch confirmation is pending, where the
    /// countdown message is kept.
    /// </summary>
    async Task RefreshPunchStateAsync(bool preserveMessage=false)
    {
        // Does nothing with no session or before the home screen has created its status text.
        if (string.IsNullOrWhiteSpace(sessionToken) || punchStatusText is null) return;
        // The body is read before the status check so that a server error message can be shown.
        // Any failure disables every punch button until a later refresh succeeds.
        try { using HttpRequestMessage request=new(HttpMethod.Get,ApiRoot + "/api/time/punches"); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken); using var response=await http.SendAsync(request); string body=await response.Content.ReadAsStringAsync(); if(!response.IsSuccessStatusCode){punchStatusText.Text="PUNCH STATUS UNAVAILABLE";punchMessageText!.Text=ReadError(body)??"Sign in again to view punch status.";SetPunchButtons(false,null);return;} using JsonDocument json=JsonDocument.Parse(body); string shownMessage=punchMessageText!.Text; ApplyPunchState(json.RootElement); if(preserveMessage) punchMessageText.Text=shownMessage; else if(lunchConfirmAfterUtc is null) punchMessageText.Text="Punch status is current."; }
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException){punchStatusText.Text="PUNCH STATUS UNAVAILABLE";punchMessageText!.Text="Could not load punch status. Check the server connection and retry.";SetPunchButtons(false,null);}
    }

    async Task BeginClockOutAsync()
    {
        // Ignores repeated taps while a clock-out flow or a punch is already running.
        if (clockOutFlowBusy || punchBusy || string.IsNullOrWhiteSpace(sessionToken)) return;
        clockOutFlowBusy = true;
        // The button stays disabled for the whole flow. The refresh in finally re-enables it
        // according to the server status.
        clockOutButton!.IsEnabled=false;
        try
        {
            using HttpRequestMessage assignmentRequest = new(HttpMethod.Get, ApiRoot + "/api/equipment/self");
            assignmentRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using HttpResponseMessage assignmentResponse = await http.SendAsync(assignmentRequest);
            // Without a confirmed equipment lookup the flow stops, so no ClockOut punch is sent.
            if (!assignmentResponse.IsSuccessStatusCode)
            {
                punchMessageText!.Text = "Could not check equipment assignment. Clock Out was not recorded.";
                return;
            }
            string assignmentBody = await assignmentResponse.Content.ReadAsStringAsync();
            using JsonDocument json = JsonDocument.Parse(assignmentBody);
            // If there is no "assignment" property, the element keeps its default (Undefined)
            // kind. ReadString then returns null for both units and the fuel dialog is skipped.
            JsonElement assignment = TryGetProperty(json.RootElement, "assignment", out JsonElement value) ? value : default;
            string? truck = ReadString(assignment, "truck");
            string? crane = ReadString(assignment, "crane");
            // The fuel dialog is required as soon as either a truck or a crane is assigned.
            if (!String.IsNullOrWhiteSpace(truck) || !String.IsNullOrWhiteSpace(crane))
            {
                // The dialog returns true only after the server accepted the fuel usage. Cancel,
                // or closing the window, gives false and ends the flow without a punch.
                if (ShowFuelUsageDialog(truck, crane) != true)
                {
                    return;
                }
            }
            // Yes reopens Home without recording anything. Cancel or closing the box also records
            // nothing.
            MessageBoxResult answer = MessageBox.Show(this,"Do you have anything else to do?\n\nYES returns to the dashboard without clocking out.\nNO records your Clock Out punch.","Anything else before clocking out?",MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
            // clockOutFlowBusy is still set here, but PunchAsync does not check it, so the punch
            // proceeds.
            if (answer == MessageBoxResult.No) await PunchAsync("ClockOut");
            else if (answer == MessageBoxResult.Yes) OpenPage("Home");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            punchMessageText!.Text = "Could not check equipment assignment. Clock Out was not recorded.";
        }
        finally
        {
            // The refresh keeps the message the flow left and runs only if the user is still on
            // Home.
            clockOutFlowBusy = false;
            if (currentPage=="Home") await RefreshPunchStateAsync(true);
        }
    }

    /// <summary>
    /// Shows a modal form with one gallons field per assigned unit. Its result is the window's
    /// DialogResult.
    /// </summary>
    bool? ShowFuelUsageDialog(string? truck, string? crane)
    {
        Window window = new()
        {
            Owner = this,
            Title = "Fuel used before Clock Out",
            Width = 455,
            Height = 370,
            MinHeight = 310,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
            Background = Brush("#F3F7FA")
        };
        StackPanel form = new() { Margin = new Thickness(22) };
        form.Children.Add(new TextBlock { Text = "Enter gallons used for each assigned unit (0 if none).", FontSize = 15, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#132B42"), Margin = new Thickness(0,0,0,10) });
        // A field stays null when its unit is not assigned. The Tag of each created field carries
        // the unit label, which is later sent as the truck or crane name.
        TextBox? truckField = null; TextBox? craneField = null;
        if (!String.IsNullOrWhiteSpace(truck)) truckField = FuelField(truck);
        if (!String.IsNullOrWhiteSpace(crane)) craneField = FuelField(crane);
        TextBlock notice = new() { Text = "Fill in the gallons and click Submit.", Foreground = Brush("#344E63"), TextWrapping = TextWrapping.Wrap, Margin=new Thickness(0,8,0,10) };
        form.Children.Add(notice);
        StackPanel actions = new() { Orientation = Orientation.Horizontal };
        Button submit = new() { Content = "Submit", MinWidth = 130, Height = 38, Margin = new Thickness(0,0,12,0) };
        Button cancel = new() { Content = "Cancel Clock Out", MinWidth = 140, Height = 38 };
        actions.Children.Add(submit);
        actions.Children.Add(cancel);
        form.Children.Add(actions);
        window.Content = new ScrollViewer { Content = form, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        cancel.Click += (_,_) => { window.DialogResult = false; };
        // Created once per dialog, so every Submit retry after a failure sends the same
        // submissionId.
        string submissionId = Guid.NewGuid().ToString("D");
        // The dialog stays open on invalid input or a rejected submission, so the user can correct
        // it and submit again.
        submit.Click += async (_,_) => await SubmitFuelUsageAsync(window, notice, submit, truckField, craneField, submissionId);
        return window.ShowDialog();

        // Appends the label and box to the form when called. That is why the fields appear above
        // the notice and the buttons added after them.
        TextBox FuelField(string label)
        {
            form.Children.Add(new TextBlock { Text = label.ToUpperInvariant() + " • GALLONS USED", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brush("#132B42"), Margin = new Thickness(0,8,0,3) });
            TextBox field = new() { Tag = label, Height = 36, FontSize = 16, Padding = new Thickness(8,4,8,4) };
            form.Children.Add(field);
            return field;
        }
    }

    async Task SubmitFuelUsageAsync(Window window, TextBlock notice, Button submit, TextBox? truckField, TextBox? craneField, string submissionId)
    {
        // Both fields must parse; a failure leaves the dialog open and shows the input rule.
        if (!TryParseGallons(truckField, out decimal? truckGallons) || !TryParseGallons(craneField, out decimal? craneGallons))
        {
            notice.Text = "Enter the gallons used as a number from 0 to 1000 with at most two decimals.";
            return;
        }
        // Disabled during the request to prevent double submission; finally re-enables it for
        // retries.
        submit.IsEnabled = false;
        notice.Text = "Sending fuel usage to the company server…";
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, $"{ApiRoot}/api/equipment/fuel-usage")
            {
                Content = JsonContent.Create(new { submissionId, truck = truckField?.Tag as string, truckGallons, crane = craneField?.Tag as string, craneGallons })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            using HttpResponseMessage response = await http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            // DialogResult is set only while the window is still shown, since the window may have
            // closed during the request.
            if (response.IsSuccessStatusCode) { if (window.IsVisible) window.DialogResult = true; return; }
            notice.Text = ReadError(body) ?? "The fuel usage was not accepted. Clock Out was not recorded.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            notice.Text = "Could not reach the company server. Clock Out was not recorded.";
        }
        finally { submit.IsEnabled = true; }
    }

    /// <summary>
    /// Maps the server status to allowed actions. OffClock enables Clock In; Working enables Clock
    /// Out and Lunch Out; OnLunch enables Lunch In. enabled=false, or any other status, disables
    /// all four. The null check covers calls made before the home screen exists.
    /// </summary>
    void SetPunchButtons(bool enabled, string? status)
    {
        if (clockInButton is null) return;
        clockInButton.IsEnabled = enabled && status == "OffClock";
        clockOutButton.IsEnabled = enabled && status == "Working";
        lunchOutButton.IsEnabled = enabled && status == "Working";
        lunchInButton.IsEnabled = enabled && status == "OnLunch";
    }

    async Task PunchAsync(string action)
    {
        // Taps during another punch or a duty transfer are dropped without any message.
        if (punchBusy || dutyTransferBusy || string.IsNullOrWhiteSpace(sessionToken)) return;
        punchBusy = true; SetPunchButtons(false,null); punchMessageText!.Text="Sending punch to the company server…";
        try
        {
            using HttpRequestMessage request=new(HttpMethod.Post,$"{ApiRoot}/api/time/punches/{action}");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);
            using HttpResponseMessage response=await http.SendAsync(request); string body=await response.Content.ReadAsStringAsync();
            using JsonDocument json=JsonDocument.Parse(body);
            if(response.IsSuccessStatusCode){ApplyPunchState(json.RootElement);punchMessageText.Text=action=="LunchOut"?"Lunch Out is pending. Confirm after the three-minute wait, or cancel if tapped by mistake.":action=="ConfirmLunchOut"?"Lunch Out recorded.":action=="CancelLunchOut"?"Pending Lunch Out canceled. No lunch punch was recorded.":$"{ActionLabel(action)} recorded.";
                // Clock Out can change equipment assignment, so that text is reloaded.
                if(action=="ClockOut") await RefreshEquipmentAssignmentAsync();
            }
            else{if(TryGetProperty(json.RootElement,"state",out JsonElement state))ApplyPunchState(state);string text=ReadError(body)??$"The server rejected the punch (HTTP {(int)response.StatusCode}).";if(text.Contains("already clocked",StringComparison.OrdinalIgnoreCase)&&TryGetProperty(json.RootElement,"state",out state)&&DateTimeOffset.TryParse(ReadString(state,"lastPunchAtUtc"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var last))text+=$" Last punch: {last.ToLocalTime():dddd, MMMM d, yyyy 'at' h:mm tt}.";punchMessageText.Text=text;}
        }
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException){punchMessageText.Text="Could not reach the time clock server. The punch was not recorded.";}
        finally{punchBusy=false;await RefreshPunchStateAsync(true);}
    }

    void ApplyPunchState(JsonElement root)
    {
        // A missing status is treated as OffClock. Any unrecognized status displays CLOCKED OUT
        // and leaves every punch button disabled.
        string status=ReadString(root,"status")??"OffClock";
        punchStatusText!.Text=status=="Working"?"CLOCKED IN":status=="OnLunch"?"ON LUNCH":"CLOCKED OUT";
        currentDutyStatus=ReadString(root,"currentDutyStatus");
        if(dutyTransferCurrentText is not null) dutyTransferCurrentText.Text="Current duty: "+(currentDutyStatus??"not set");
        UpdateDutyTransferButton();
        // A self-assigned duty status takes precedence over the main title in the status card.
        if(dutyStatusText is not null)dutyStatusText.Text=!string.IsNullOrWhiteSpace(currentDutyStatus)?$"Self-assigned title: {currentDutyStatus}":(string.IsNullOrWhiteSpace(mainTitle)?"Assigned title: not assigned":$"Assigned title: {mainTitle}");
        if(dutyTransferCurrentText is not null)dutyTransferCurrentText.Text="Current duty status: "+(currentDutyStatus??"not set");
        // Timestamps without an offset are read as UTC, then shown in local time.
        if(DateTimeOffset.TryParse(ReadString(root,"lastPunchAtUtc"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var last))punchMessageText!.Text=$"Last punch: {last.ToLocalTime():dddd, MMMM d, yyyy 'at' h:mm tt}."; else if(status=="OffClock")punchMessageText!.Text="No punch has been recorded yet.";
        // Null when the field is absent or unparsable. It drives the pending panel's visibility
        // and the countdown.
        lunchConfirmAfterUtc=DateTimeOffset.TryParse(ReadString(root,"lunchOutConfirmAfterUtc"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var confirmAfter)?confirmAfter:null;
        // Takes at most 20 entries, in server order. rows[0][2..] removes the leading "• " for the
        // latest-punch line. A DutyTransfer row names the new duty, and an unparsable time shows
        // as blank.
        if(TryGetProperty(root,"recentPunches",out JsonElement recentElement)&&recentElement.ValueKind==JsonValueKind.Array){var rows=recentElement.EnumerateArray().Take(20).Select(item=>{string action=ReadString(item,"action")??"Punch";string when=DateTimeOffset.TryParse(ReadString(item,"atUtc"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var d)?d.ToLocalTime().ToString("ddd, MMM d  h:mm tt",System.Globalization.CultureInfo.CurrentCulture):"";string? dutyStatus=ReadString(item,"dutyStatus");string label=action=="DutyTransfer"?"Duty Transfer → "+dutyStatus:ActionLabel(action);return $"• {label}  {when}";}).ToList();latestPunchText!.Text=rows.Count>0?"Latest punch: "+rows[0][2..]:"No recent punches.";var body=string.Join(Environment.NewLine,rows);recentPunchesText!.Text=string.IsNullOrEmpty(body)?"No recent punches.":"Recent punches"+Environment.NewLine+body;}else recentPunchesText!.Text="No recent punches.";
        pendingLunchPanel!.Visibility=lunchConfirmAfterUtc is null?Visibility.Collapsed:Visibility.Visible;
        UpdateLunchCountdown();
        // Buttons follow the status only when no punch or duty transfer is in flight.
        SetPunchButtons(!punchBusy && !dutyTransferBusy,status);
    }

    /// <summary>
    /// Computes the wait once per call. For example, 2 min 5.7 s remaining gives TotalMinutes 2
    /// (truncated) and Seconds 5, so the button shows "WAIT 2:05" and stays disabled.
    /// </summary>
    void UpdateLunchCountdown()
    {
        // No effect when no lunch confirmation is pending or when the panel's buttons do not
        // exist.
        if(lunchConfirmAfterUtc is not {} confirmAfter || confirmLunchOutButton is null)return;
        TimeSpan remaining=confirmAfter-DateTimeOffset.UtcNow;
        // Once the wait has passed, Confirm is enabled unless a punch is in flight.
        if(remaining<=TimeSpan.Zero){confirmLunchOutButton.Content="CONFIRM LUNCH OUT";confirmLunchOutButton.IsEnabled=!punchBusy;punchMessageText!.Text="Three-minute wait complete. Confirm Lunch Out or cancel if this was a mistake.";}
        else{confirmLunchOutButton.Content=$"WAIT {(int)remaining.TotalMinutes}:{remaining.Seconds:00}";confirmLunchOutButton.IsEnabled=false;punchMessageText!.Text="Accidental tap safeguard: wait for the timer, then confirm, or cancel now.";}
    }

    /// <summary>
    /// Unknown actions are returned unchanged, so new server actions still display.
    /// </summary>
    static string ActionLabel(string action)=>action switch{"ClockIn"=>"Clock In","ClockOut"=>"Clock Out","LunchOut"=>"Lunch Out","LunchIn"=>"Lunch In","DutyTransfer"=>"Duty Transfer","ConfirmLunchOut"=>"Confirm Lunch Out","CancelLunchOut"=>"Cancel Lunch Out",_=>action};
    /// <summary>
    /// Returns null for missing properties and for non-string values such as numbers or JSON null.
    /// </summary>
    static string? ReadString(JsonElement element,string name)=>TryGetProperty(element,name,out JsonElement v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;

    void RenderDutyTransfer(Panel host)
    {
        AddScreenHeading(host,"TRANSFER DUTY STATUS","Choose an approved duty title.",true);
        host.Children.Add(NavButton("TRANSFER DUTY","#843ED0",190,ShowDutyPopup));
    }

    /// <summary>
    /// Matches property names case-insensitively by linear scan, and the first match wins. For
    /// non-objects, including default elements, it returns false, so chained lookups on a missing
    /// parent are harmless.
    /// </summary>
    static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind != JsonValueKind.Object) { value = default; return false; }
        foreach (JsonProperty p in element.EnumerateObject()) if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
        value = default; return false;
    }
}
