/*
 * Builds two screens of the main window: a punch history by day or pay week, and a receiving
 * screen for photographing incoming goods. RenderPunchHistory lays out navigation and empty
 * placeholders from punchHistoryWeekly and punchHistoryDate, then LoadPunchHistoryAsync fills them
 * from the time API with the bearer token. Receiving keeps a per-employee draft of up to ten
 * recompressed JPEGs under local app data, and draft.json is rewritten after every change.
 * SubmitReceiving fixes a record number and locks the draft before uploading it as multipart form
 * data, so a retry resends the same record. On success it deletes the folder, while the list,
 * viewer and admin-only correct and delete actions work against the receivables endpoints.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the placeholders created by RenderPunchHistory. In weekly mode it first fetches the
    /// pay-week summary into total. It then fetches shift history and daily totals for [start, end)
    /// and writes one heading and punch list per day into records. version is the
    /// punchHistoryRequestVersion captured at render time. After each await, a mismatch means a
    /// newer screen owns these controls, and the result is dropped.
    /// </summary>
    private async Task LoadPunchHistoryAsync(Panel records, TextBlock message, TextBlock total, DateTime start, DateTime end, DateTime monday, bool weekly, int version, string token)
    {
        try
        {
            if (weekly)
            {
                // The week is keyed by its Monday in invariant yyyy-MM-dd form, so the culture
                // cannot change the digits or separators.
                using var weeklyRequest = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/time/pay-week?weekStart={monday.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}");
                weeklyRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var weeklyResponse = await http.SendAsync(weeklyRequest);
                weeklyResponse.EnsureSuccessStatusCode();
                using var weeklyJson = JsonDocument.Parse(await weeklyResponse.Content.ReadAsStringAsync());
                // Checked before touching any control: a newer render may have started while the
                // request was in flight.
                if (version != punchHistoryRequestVersion) return;
                var root = weeklyJson.RootElement;
                // A missing or unparsable value leaves the default: false for incomplete and 0 for
                // the minute counts.
                bool.TryParse(ReadAdminValue(root, "hasIncompletePunches"), out var incomplete);
                long.TryParse(ReadAdminValue(root, "completedWorkedMinutes"), out var completed);
                long.TryParse(ReadAdminValue(root, "totalWorkedMinutes"), out var totalMinutes);
                // Minutes are split by integer division, so 125 reads as 2 hours, 5 minutes. While
                // a shift is incomplete, only the completed minutes are shown, with a note that
                // the weekly total is pending.
                total.Text = incomplete
                    ? $"COMPLETED HOURS: {completed / 60} hours, {completed % 60} minutes\nPAY-WEEK TOTAL PENDING — a shift or punch needs review."
                    : $"TOTAL WORKED THIS WEEK: {totalMinutes / 60} hours, {totalMinutes % 60} minutes";
            }

            // Both ends of the range are sent as midnight at the Arizona pay-week offset, so the
            // server window lines up with local days rather than UTC days.
            var localStart = ArizonaMidnight(start);
            var localEnd = ArizonaMidnight(end);
            using var punchesRequest = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/time/shift-history?start={Uri.EscapeDataString(localStart)}&end={Uri.EscapeDataString(localEnd)}");
            punchesRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var punchesResponse = await http.SendAsync(punchesRequest);
            punchesResponse.EnsureSuccessStatusCode();
            using var punchesJson = JsonDocument.Parse(await punchesResponse.Content.ReadAsStringAsync());
            using var totalsRequest = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/time/daily-totals?start={Uri.EscapeDataString(localStart)}&end={Uri.EscapeDataString(localEnd)}");
            totalsRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var totalsResponse = await http.SendAsync(totalsRequest);
            totalsResponse.EnsureSuccessStatusCode();
            using var totalsJson = JsonDocument.Parse(await totalsResponse.Content.ReadAsStringAsync());
            // Both responses are parsed before this check, so a stale result is discarded without
            // any control having been changed.
            if (version != punchHistoryRequestVersion) return;

            var entries = punchesJson.RootElement.EnumerateArray().ToArray();
            // Each daily total is keyed by its date string, and a total without a date is keyed by
            // the empty string.
            var dailyTotals = totalsJson.RootElement.EnumerateArray().ToDictionary(x => ReadString(x, "date") ?? "");
            message.Text = $"{entries.Length} punches • Times displayed in Arizona time (UTC−7).";
            // In day mode the single day's total goes into the header line, with its two lines
            // joined by a bullet separator.
            if (!weekly && dailyTotals.TryGetValue(start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), out var daily))
                total.Text = PunchDailyTotalText(daily).Replace(Environment.NewLine, "   •   ");
            else if (!weekly) total.Text = "Daily total unavailable.";
            // end is exclusive, so this runs once in day mode and seven times in week mode.
            for (var date = start; date < end; date = date.AddDays(1))
            {
                records.Children.Add(Label(date.ToString("dddd, MMMM d, yyyy"), 20, "#FFFFFF", true, 16));
                // Punches are grouped by the server's shiftDate, not by the timestamp, so a shift
                // crossing midnight stays under the day it started.
                var dayEntries = entries.Where(x => ReadString(x,"shiftDate") == date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Each punch is converted to the Arizona offset and labelled. A punch whose local
                // date differs from the shift day gets a weekday and date note, so a Monday shift
                // punched out after midnight shows a Tuesday suffix. If atUtc fails to parse, the
                // default timestamp is shown.
                var lines = dayEntries.Select(x => { DateTimeOffset.TryParse(ReadString(x, "atUtc"), out var at); var type = ReadString(x, "action") ?? "Punch"; var label = type == "DutyTransfer" ? "Transfer Duty - " + ReadString(x, "dutyStatus") : ActionLabel(type); var mountain = at.ToOffset(PayWeekArizonaOffset); var dateNote = mountain.Date == date ? "" : $" ({mountain:ddd MMM d})"; return $"{label} - {mountain:h:mm:ss tt}{dateNote}"; });
                records.Children.Add(Label(dayEntries.Length == 0 ? "No punches recorded." : string.Join(Environment.NewLine, lines), 17, "#D7E5EE", false, 5));
                // In week mode each day gets its own lunch and worked summary under its punches.
                if (weekly && dailyTotals.TryGetValue(date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), out var day))
                    records.Children.Add(Label(PunchDailyTotalText(day), 17, "#B9E9E0", true, 8));
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A failed request from a superseded screen is ignored, just like a stale success.
            if (version != punchHistoryRequestVersion) return;
            total.Text = "Could not load worked hours.";
            message.Text = "Could not load punches. Check the connection or sign in again, then retry with Previous, Current, or Next.";
        }
    }

    /// <summary>
    /// Chooses pay-week mode (true) or single-day mode (false) on the next render.
    /// </summary>
    private bool punchHistoryWeekly;
    /// <summary>
    /// The day being viewed; null means today in Arizona time, which is what CURRENT sets.
    /// </summary>
    private DateTime? punchHistoryDate;

    private void RenderPunchHistory(Panel host)
    {
        AddScreenHeading(host, "TIME PUNCHES", "Your punches by day or by pay week (Monday to Sunday).", true);
        // Today is taken as the current UTC instant shifted to the pay-week offset, so the day
        // does not depend on the PC's time zone.
        var day = punchHistoryDate ?? DateTimeOffset.UtcNow.ToOffset(PayWeekArizonaOffset).Date;
        // Steps back to Monday: Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3) gives 2
        // days back.
        var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
        var weekly = punchHistoryWeekly;
        var start = weekly ? monday : day;
        var end = start.AddDays(weekly ? 7 : 1);
        var choices = new WrapPanel { Margin = new Thickness(8, 0, 8, 8) };
        // Each button stores its mode and date in the fields and re-renders the whole page, which
        // starts a fresh load.
        void Choice(string text, bool week, DateTime? date) => choices.Children.Add(NavButton(text, week == weekly && text is "DAY" or "WEEK" ? "#0D83A7" : "#526779", 140, () => { punchHistoryWeekly = week; punchHistoryDate = date; RenderPage(); }));
        Choice("DAY", false, day);
        Choice("WEEK", true, day);
        // PREVIOUS and NEXT move by a whole week or a single day and keep the current mode.
        Choice("PREVIOUS", weekly, start.AddDays(weekly ? -7 : -1));
        Choice("CURRENT", weekly, null);
        Choice("NEXT", weekly, start.AddDays(weekly ? 7 : 1));
        host.Children.Add(choices);
        // end is exclusive, so the last day shown in the week label is end minus one day.
        host.Children.Add(Label(weekly ? $"PAY WEEK {start:MMMM d} – {end.AddDays(-1):MMMM d, yyyy}" : start.ToString("dddd, MMMM d, yyyy"), 18, "#FFFFFF", true, 4));
        var message = Label("Loading punches…", 14, "#DCE8F0", false, 6); message.TextWrapping = TextWrapping.Wrap; host.Children.Add(message);
        var total = Label("", 16, "#B9E9E0", true, 6); total.TextWrapping = TextWrapping.Wrap; host.Children.Add(total);
        var records = new StackPanel { Margin = new Thickness(8, 0, 8, 8) }; host.Children.Add(records);
        // Started without awaiting; the captured version lets the load tell whether this screen is
        // still current when it finishes.
        _ = LoadPunchHistoryAsync(records, message, total, start, end, monday, weekly, punchHistoryRequestVersion, sessionToken!);
    }

    /// <summary>
    /// Formats the date's midnight with the Arizona pay-week offset appended in ±hh:mm form, for
    /// use as a range bound in query strings.
    /// </summary>
    private static string ArizonaMidnight(DateTime date) =>
        new DateTimeOffset(date.Date, PayWeekArizonaOffset).ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Expects lunchSeconds on every day, and deductedLunchSeconds and workedMinutes unless status
    /// is Incomplete. For an incomplete day only lunch is reported, because worked time is not
    /// final.
    /// </summary>
    private static string PunchDailyTotalText(JsonElement day)
    {
        if (ReadString(day, "status") == "Incomplete")
        {
            var lunchTaken = day.GetProperty("lunchSeconds").GetInt64();
            return "Lunch taken: " + PunchLunchDuration(lunchTaken) + Environment.NewLine + "Worked hours pending — shift open or missing punch.";
        }
        var taken = day.GetProperty("lunchSeconds").GetInt64(); var deducted = day.GetProperty("deductedLunchSeconds").GetInt64(); var worked = day.GetProperty("workedMinutes").GetInt64();
        // workedMinutes of 485 renders as 8 hours, 5 minutes.
        return "Lunch taken: " + PunchLunchDuration(taken) + "; Lunch deducted: " + PunchLunchDuration(deducted) + Environment.NewLine + $"Worked: {worked / 60} hours, {worked % 60} minutes";
    }
    /// <summary>
    /// 1800 seconds gives "30 minutes", and 1830 gives "30 minutes, 30 seconds".
    /// </summary>
    private static string PunchLunchDuration(long seconds) => seconds % 60 == 0 ? $"{seconds / 60} minutes" : $"{seconds / 60} minutes, {seconds % 60} seconds";
    /// <summary>
    /// Each employee has a separate folder holding draft.json and the draft's photo files.
    /// </summary>
    private string ReceivingFolder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroNix", "receiving", employeeId!);
    private string ReceivingDraftPath => System.IO.Path.Combine(ReceivingFolder, "draft.json");
    /// <summary>
    /// Writes to a .tmp file and then moves it over draft.json with overwrite, so an interrupted
    /// write damages only the temporary file.
    /// </summary>
    private void SaveReceivingDraft()
    {
        System.IO.Directory.CreateDirectory(ReceivingFolder);
        System.IO.File.WriteAllText(ReceivingDraftPath + ".tmp", System.Text.Json.JsonSerializer.Serialize(receivingDraft));
        System.IO.File.Move(ReceivingDraftPath + ".tmp", ReceivingDraftPath, true);
    }
    private void RenderReceiving(Panel host)
    {
        // The draft is reloaded from disk only when the signed-in employee differs from the last
        // owner. An unreadable draft.json falls back to an empty draft, and editing resumes on its
        // own only if the saved draft has photos.
        if (receivingOwner != employeeId)
        {
            receivingOwner = employeeId;
            receivingDraft = new();
            receivingEditing = false;
            if (System.IO.File.Exists(ReceivingDraftPath))
                try
                {
                    receivingDraft = System.Text.Json.JsonSerializer.Deserialize<ReceivingDraft>(System.IO.File.ReadAllText(ReceivingDraftPath)) ?? new();
                    receivingEditing = receivingDraft.Photos.Count > 0;
                }
                catch (System.Text.Json.JsonException) { }
        }
        AddScreenHeading(host, "RECEIVING", "Photograph invoices, bills of lading, and incoming items.", true);
        // While a draft is being edited, the editor replaces the whole list view.
        if (receivingEditing) { RenderReceivingDraft(host); return; }
        // An existing draft with photos is kept and reopened; only an empty draft is replaced and
        // saved fresh.
        var start = NavButton("+ NEW RECEIVING", "#0D83A7", 260, () => { if (receivingDraft!.Photos.Count == 0) { receivingDraft = new(); SaveReceivingDraft(); } receivingEditing = true; RenderPage(); });
        host.Children.Add(start);
        if (receivingDraft!.Photos.Count > 0) host.Children.Add(NavButton("RESUME DRAFT", "#526779", 260, () => { receivingEditing = true; RenderPage(); }));
        var status = Label("Loading your recent receivables…", 15, "#DBE9F3", margin: 12); host.Children.Add(status);
        // The recent-receivables list and the permissions check load in parallel after the screen
        // is shown.
        StackPanel rows = new(); host.Children.Add(rows); _ = LoadReceivingList(rows, status);
        var staffStatus = Label("Checking receiving permissions…", 15, "#DBE9F3", margin: 12); staffStatus.TextWrapping = TextWrapping.Wrap; host.Children.Add(staffStatus);
        StackPanel staffRows = new(); host.Children.Add(staffRows); _ = LoadReceivingConfigAsync(staffStatus, staffRows);
    }
    /// <summary>
    /// Lists up to twelve recent receivables as buttons that open the photo viewer. Rows whose
    /// syncState is Uploaded or Synced get a blue colour, and any other state gets amber.
    /// </summary>
    private async Task LoadReceivingList(Panel rows, TextBlock status)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/receivables?limit=12");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        try
        {
            using var response = await http.SendAsync(req); response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            foreach (var item in doc.RootElement.GetProperty("receipts").EnumerateArray())
            {
                var number = item.GetProperty("number").GetInt64(); var count = item.GetProperty("photoCount").GetInt32(); var who = item.GetProperty("employeeName").GetString();
                // receivedAtUtc is parsed with the invariant culture and shown as UTC without
                // converting to local time.
                var receivedUtc = DateTimeOffset.Parse(item.GetProperty("receivedAtUtc").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
                rows.Children.Add(NavButton($"VIEW #{number:D6} • {number % 1000:D3}    {who}    {count} photo{(count == 1 ? "" : "s")}\n" + $"Received {receivedUtc:M/d/yyyy h:mm tt} (UTC)    • {item.GetProperty("syncState").GetString()}", item.GetProperty("syncState").GetString() is "Uploaded" or "Synced" ? "#136DA6" : "#704B00", 680, 20, () => _ = ViewReceivingPhotos(number, count)));
            }
            status.Text = rows.Children.Count == 0 ? "No receivables submitted yet." : "Select a receivable to view submitted photos.";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { status.Text = "Could not load receivables. Check the connection and retry."; }
    }
    /// <summary>
    /// Draws the draft editor from receivingDraft. The ten-photo cap, the busy flag and the Locked
    /// flag decide which buttons are enabled, and every change saves the draft and re-renders.
    /// </summary>
    private void RenderReceivingDraft(Panel host)
    {
        if (receivingDraft.EditNumber is { } editNumber) host.Children.Add(Label($"Administrator correction: receiving #{editNumber:D6}. Originals remain in the audit history.", 16, "#FFD890", true, 10));
        var status = Label($"{receivingDraft.Photos.Count} / 10 photos • Draft stays on this PC until Done.", 16, "#DBE9F3", margin: 10);
        status.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(status);
        // Locked is set when a submit starts and is kept if it fails. Adding, removing, replacing
        // and discarding stay disabled so a retry sends the same photos under the same number.
        if (receivingDraft.Locked) host.Children.Add(Label("Save was attempted. Retry Done with the same photos to avoid duplicates.", 14, "#FFD890", margin: 8));
        var controls = new WrapPanel(); host.Children.Add(controls);
        var camera = NavButton("OPEN CAMERA", "#0D83A7", 210, () => {
            // Launches the Windows Camera app through its URI scheme; photos taken there still
            // have to be attached with Add Photos.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true }); status.Text = "Take photos in Windows Camera, then use Add Photos to attach them."; }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { status.Text = "Windows Camera is unavailable. Add photos taken on another device."; }
        }); camera.IsEnabled = !receivingBusy && !receivingDraft.Locked && receivingDraft.Photos.Count < 10; controls.Children.Add(camera);
        var browse = NavButton("ADD PHOTOS", "#0D83A7", 210, () => {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Photos|*.jpg;*.jpeg;*.png", Multiselect = true };
            if (dialog.ShowDialog(this) != true) return;
            // The whole selection is rejected if it would push the draft past ten photos; for
            // example, 8 existing plus 3 selected is refused.
            if (receivingDraft.Photos.Count + dialog.FileNames.Length > 10) { status.Text = "Each receiving record allows ten photos total."; return; }
            try
            {
                // Every file is checked and re-encoded in memory before any is written. One bad
                // file aborts the whole batch and leaves the draft unchanged.
                var buffers = new List<byte[]>();
                foreach (var file in dialog.FileNames)
                {
                    // Rejects originals over 32 MiB before decoding. Each image is then decoded at
                    // most 2000 pixels wide and re-encoded as JPEG at quality 85, and the result
                    // must be 2 MiB or less.
                    if (new System.IO.FileInfo(file).Length > 32 * 1024 * 1024) throw new System.IO.IOException("Photo is too large.");
                    var source = new BitmapImage(); source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.DecodePixelWidth = 2000; source.UriSource = new(file); source.EndInit();
                    var encoder = new JpegBitmapEncoder { QualityLevel = 85 }; encoder.Frames.Add(BitmapFrame.Create(source));
                    using var ms = new System.IO.MemoryStream(); encoder.Save(ms);
                    if (ms.Length > 2 * 1024 * 1024) throw new System.IO.IOException("Choose a smaller photo (up to 2 MB after compression).");
                    buffers.Add(ms.ToArray());
                }
                System.IO.Directory.CreateDirectory(ReceivingFolder);
                // Each photo gets a random file name in the employee's folder, and the draft
                // stores the full path.
                foreach (var buffer in buffers) { var path = System.IO.Path.Combine(ReceivingFolder, $"{Guid.NewGuid():N}.jpg"); System.IO.File.WriteAllBytes(path, buffer); receivingDraft.Photos.Add(path); }
                SaveReceivingDraft(); RenderPage();
            }
            catch (Exception e) when (e is System.IO.IOException or NotSupportedException or ArgumentException) { status.Text = e.Message; }
        }); browse.IsEnabled = camera.IsEnabled; controls.Children.Add(browse);
        for (var index = 0; index < receivingDraft.Photos.Count; index++)
        {
            // Copied so each button's handler keeps its own index rather than the loop variable.
            var i = index;
            // OnLoad reads the whole file at EndInit and releases it, so Remove and Retake can
            // delete the file while its thumbnail is on screen.
            var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 320; image.UriSource = new(receivingDraft.Photos[i]); image.EndInit();
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) }; item.Children.Add(new Image { Source = image, Width = 240, Height = 160, Stretch = Stretch.UniformToFill });
            // Deletes the file, drops the path and saves the draft, then re-renders so later
            // photos are renumbered.
            var remove = NavButton($"REMOVE PHOTO {i + 1}", "#63342F", 210, () => { System.IO.File.Delete(receivingDraft!.Photos[i]); receivingDraft.Photos.RemoveAt(i); SaveReceivingDraft(); RenderPage(); }); remove.IsEnabled = !receivingBusy && !receivingDraft.Locked; item.Children.Add(remove);
            var retake = NavButton("RETAKE / REPLACE", "#0D83A7", 210, () => RetakeReceiving(i)); retake.IsEnabled = remove.IsEnabled; item.Children.Add(retake);
            host.Children.Add(item);
        }
        // Done stays enabled on a locked draft so a failed submission can be retried.
        var done = NavButton(receivingBusy ? "SUBMITTING…" : "DONE — SUBMIT RECEIVING", "#217C55", 310, () => SubmitReceiving(status)); done.IsEnabled = !receivingBusy && receivingDraft.Photos.Count > 0; host.Children.Add(done);
        var back = NavButton("PREVIOUS MENU", "#526779", 260, () => { receivingEditing = false; RenderPage(); }); back.IsEnabled = !receivingBusy; host.Children.Add(back);
        // After confirmation, deletes every draft photo file and saves an empty draft in place of
        // the old one.
        var discard = NavButton("DISCARD DRAFT", "#63342F", 260, () => { if (MessageBox.Show(this, "Discard these draft photos?", "Receiving", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; foreach (var path in receivingDraft!.Photos) System.IO.File.Delete(path); receivingDraft = new(); SaveReceivingDraft(); receivingEditing = false; RenderPage(); }); discard.IsEnabled = !receivingBusy && !receivingDraft.Locked; host.Children.Add(discard);
    }
    /// <summary>
    /// Uploads the draft as one receiving record, or as replacement photos for an existing record
    /// when EditNumber is set. It returns early if already busy, if there are no photos, or if
    /// there is no session token.
    /// </summary>
    private async Task SubmitReceiving(TextBlock status)
    {
        if (receivingBusy || receivingDraft.Photos.Count == 0 || string.IsNullOrEmpty(sessionToken)) return;
        // Saving and re-rendering before any await shows the busy state and disables the editor
        // while the upload runs.
        receivingBusy = true; SaveReceivingDraft(); RenderPage();
        try
        {
            var photos = new List<ByteArrayContent>();
            foreach (var path in receivingDraft.Photos) { var content = new ByteArrayContent(await System.IO.File.ReadAllBytesAsync(path)); content.Headers.ContentType = new("image/jpeg"); photos.Add(content); }
            // A saved Number is reused, so retries submit the same record. A new one is the
            // employee id times 10^13 plus the current Unix milliseconds. Employee 42 at
            // 1,234,567,890,123 ms gives 420,001,234,567,890,123, which leaves the id in the high
            // digits.
            var receivingNumber = receivingDraft.Number ?? long.Parse(employeeId!, System.Globalization.CultureInfo.InvariantCulture) * 10_000_000_000_000L + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The number and lock are written to disk before sending, so they survive a failed or
            // interrupted upload.
            receivingDraft.Number = receivingNumber; receivingDraft.Locked = true; SaveReceivingDraft();
            // A correction uses PUT to the existing record's photos; a new record uses POST to the
            // collection.
            using var req = new HttpRequestMessage(receivingDraft.EditNumber.HasValue ? HttpMethod.Put : HttpMethod.Post, receivingDraft.EditNumber.HasValue ? $"{ApiRoot}/api/receivables/{receivingDraft.EditNumber}/photos" : $"{ApiRoot}/api/receivables"); req.Headers.Authorization = new("Bearer", sessionToken);
            using var multipart = new MultipartFormDataContent { { new StringContent(receivingNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)), "number" } };
            // Photos are sent in draft order as parts named photos with file names 0.jpg, 1.jpg
            // and so on.
            for (var i = 0; i < photos.Count; i++) multipart.Add(photos[i], "photos", i + ".jpg");
            req.Content = multipart; using var response = await http.SendAsync(req);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Upload failed (HTTP {(int)response.StatusCode}).", null, response.StatusCode);
            // On success the employee's folder is deleted, taking draft.json and all photo files
            // with it.
            await (System.IO.Directory.Exists(ReceivingFolder) ? Task.Run(() => System.IO.Directory.Delete(ReceivingFolder, true)) : Task.CompletedTask);
            // Clearing receivingOwner makes the next RenderReceiving reload state for the
            // signed-in employee.
            var wasEdit = receivingDraft.EditNumber.HasValue; receivingDraft = new(); receivingEditing = false; receivingOwner = null;
            receivingBusy = false;
            RenderPage(); MessageBox.Show(this, wasEdit ? "Receiving corrections saved." : $"Receiving saved.\nRecord #{receivingNumber:D6}", "Receiving", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.IO.IOException) { receivingBusy = false; SaveReceivingDraft(); RenderPage(); MessageBox.Show(this, $"{e.Message}\n\nThe draft is preserved for retry.", "Receiving", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    /// <summary>
    /// Opens a window at once and then downloads photos one at a time by index from 0 to count
    /// minus 1. A failure adds a message below any photos already shown. Correct and Delete buttons
    /// appear only when receivingCanAdminister is set.
    /// </summary>
    private async Task ViewReceivingPhotos(long number, int count)
    {
        var window = new Window { Title = $"Receiving #{number:D6}", Owner = this, Width = 780, Height = 680, Background = Brush("#102A44") };
        var panel = new StackPanel(); window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Show();
        // Closes the viewer before starting the correction so the draft editor takes over.
        if (receivingCanAdminister) panel.Children.Add(NavButton("ADMINISTRATOR: CORRECT PHOTOS", "#0D83A7", 360, () => { window.Close(); BeginReceivingEdit(number, count); }));
        if (receivingCanAdminister) panel.Children.Add(NavButton("DELETE RECEIVING RECORD", "#B32628", 360, () => _ = DeleteReceiving(number, window)));
        try
        {
            for (var i = 0; i < count; i++)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/api/receivables/{number}/photos/{i}"); req.Headers.Authorization = new("Bearer", sessionToken);
                using var response = await http.SendAsync(req);
                response.EnsureSuccessStatusCode(); using var ms = new System.IO.MemoryStream(await response.Content.ReadAsByteArrayAsync());
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = ms; image.EndInit();
                panel.Children.Add(new Image { Source = image, MaxHeight = 560, Margin = new Thickness(12), Stretch = Stretch.UniformToFill });
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { panel.Children.Add(Label("Could not load photos. Close and retry.", 16, margin: 10)); }
    }

    /// <summary>
    /// Deletes a record after a confirmation prompt, holding receivingBusy during the call. The
    /// finally block clears the flag on every path after it is set, including a failed status.
    /// </summary>
    private async Task DeleteReceiving(long number, Window window)
    {
        if (!receivingCanAdminister || receivingBusy || string.IsNullOrEmpty(sessionToken)) return;
        if (MessageBox.Show(this, $"Delete receiving #{number:D6}?\n\nThis removes the submitted record from active server records. This action is limited to Dispatch, Office, Administration, and Owner.", "Delete receiving record", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        receivingBusy = true;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, $"{ApiRoot}/api/receivables/{number}");
            req.Headers.Authorization = new("Bearer", sessionToken);
            using var response = await http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
            {
                MessageBox.Show(this, $"Delete failed (HTTP {(int)response.StatusCode}).", "Receiving", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            window.Close();
            MessageBox.Show(this, $"Receiving #{number:D6} deleted.", "Receiving", MessageBoxButton.OK, MessageBoxImage.Information);
            // Re-renders only if the Receiving screen is still showing, so the list drops the
            // deleted record.
            if (currentPage == "Receiving") RenderPage();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            MessageBox.Show(this, "Could not delete the receiving record. Check the connection and retry.", "Receiving", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            receivingBusy = false;
        }
    }
    /// <summary>
    /// Replaces one draft photo with a single chosen file, checked and recompressed with the same
    /// limits as Add Photos. The new file is written and the draft saved before the old file is
    /// deleted, so the draft never points at a missing file.
    /// </summary>
    private void RetakeReceiving(int index)
    {
        if (receivingBusy || receivingDraft.Locked) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the retaken replacement photo (use Open Camera first)", Filter = "Photos|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (new System.IO.FileInfo(dialog.FileName).Length > 32 * 1024 * 1024) throw new System.IO.IOException("Photo is too large.");
            var source = new BitmapImage(); source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.DecodePixelWidth = 2000; source.UriSource = new(dialog.FileName); source.EndInit();
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 }; encoder.Frames.Add(BitmapFrame.Create(source));
            using var ms = new System.IO.MemoryStream(); encoder.Save(ms);
            if (ms.Length > 2 * 1024 * 1024) throw new System.IO.IOException("Choose a smaller replacement photo.");
            var path = System.IO.Path.Combine(ReceivingFolder, $"{Guid.NewGuid():N}.jpg"); System.IO.File.WriteAllBytes(path, ms.ToArray());
            var old = receivingDraft.Photos[index]; receivingDraft.Photos[index] = path; SaveReceivingDraft(); System.IO.File.Delete(old); RenderPage();
        }
        catch (Exception e) when (e is System.IO.IOException or ArgumentException or NotSupportedException) { MessageBox.Show(this, e.Message, "Receiving"); }
    }

    /// <summary>
    /// The current draft; RenderReceiving reloads it from the employee's draft.json when the owner
    /// changes.
    /// </summary>
    private ReceivingDraft receivingDraft = new();
    /// <summary>
    /// The employee id the loaded draft belongs to; null forces a reload on the next render.
    /// </summary>
    private string? receivingOwner;

    /// <summary>
    /// The draft as written to draft.json: the local photo paths, the record number fixed at the
    /// first submit attempt, the record being corrected if any, and the lock set during submission.
    /// </summary>
    private sealed class ReceivingDraft
    {
        /// <summary>
        /// Full paths of the photo files, in upload order.
        /// </summary>
        public List<string> Photos { get; set; } = new();
        /// <summary>
        /// Null until the first submit attempt, then reused on every retry.
        /// </summary>
        public long? Number { get; set; }
        /// <summary>
        /// Set when an existing record is being corrected; it switches SubmitReceiving to a PUT
        /// against that record.
        /// </summary>
        public long? EditNumber { get; set; }
        public bool Locked { get; set; }
    }
}
