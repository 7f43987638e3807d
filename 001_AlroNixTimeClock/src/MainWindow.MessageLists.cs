/*
 * Loads the signed-in user's inbox, sent messages and receiving records from the server API and
 * fills the given panels with clickable buttons. Each loader sends a GET with the session token as
 * a bearer header, waits for the reply, and then checks the page or session so that a late reply
 * does not overwrite a view the user has left. Network, timeout and JSON parse failures become
 * status or label text, while other exceptions pass to the caller. The loaders share the fields
 * sessionToken, employeeId, currentPage and receivingCanAdminister.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlroNix.TimeClock;

public partial class MainWindow
{
    private async Task LoadMessagesAsync(TextBlock status,StackPanel inbox)
    {
        // With no session token the method returns without a request, leaving the status and inbox
        // untouched.
        if(string.IsNullOrWhiteSpace(sessionToken))return;
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,ApiRoot + "/api/messages");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);
            using var response=await http.SendAsync(request);
            var content=await response.Content.ReadAsStringAsync();
            // The user may have left the Messages page while the request was running, so the reply
            // is dropped before any text or list is changed.
            if(currentPage is not "Messages")return;
            if(!response.IsSuccessStatusCode)
            {
                status.Text=ReadError(content)??"Could not load messages.";
                return;
            }
            using var document=JsonDocument.Parse(content);
            inbox.Children.Clear();
            // A root that is not an array counts as empty, the same as [], and shows the
            // placeholder instead of buttons.
            var empty=document.RootElement.ValueKind!=JsonValueKind.Array||document.RootElement.GetArrayLength()==0;
            if(empty)inbox.Children.Add(Label("No messages yet.",14,"#DCE8F0",false,4));
            else foreach(var item in document.RootElement.EnumerateArray())
            {
                // A message counts as read only when isRead parses as true, so a missing or
                // malformed value shows the UNREAD prefix and the highlight colour.
                var isRead=bool.TryParse(ReadAdminValue(item,"isRead"),out var value)&&value;
                var destination=ReadString(item,"target")??"Message";
                var sender=ReadString(item,"senderDisplayName")??"Employee";
                var body=ReadString(item,"body")??"";
                // The timestamp is parsed with invariant culture, converted to local time and
                // shown as month, day and 12-hour time, and a missing or unparseable value shows
                // "Time unavailable".
                var created=DateTimeOffset.TryParse(ReadString(item,"createdAtUtc"),CultureInfo.InvariantCulture,DateTimeStyles.None,out var time)?time.ToLocalTime().ToString("MMM d • h:mm tt",CultureInfo.CurrentCulture):"Time unavailable";
                // Each click handler captures that item's body, sender and time, so every button
                // opens its own message in a box owned by this window.
                var button=NavButton((isRead?"":"UNREAD • ")+destination+" • "+sender+" • "+created,isRead?"#334C63":"#0D83A7",0,()=>System.Windows.MessageBox.Show(this,body,sender+" • "+created,MessageBoxButton.OK,MessageBoxImage.Information));
                // A NaN width is Auto in WPF, which removes any fixed width so long labels fit,
                // and the left alignment keeps the labels aligned down the list.
                button.HorizontalContentAlignment=HorizontalAlignment.Left;button.Width=double.NaN;button.Margin=new Thickness(0,0,0,7);inbox.Children.Add(button);
            }
            status.Text="Inbox is current.";
            // The unread check runs only after the list has been drawn, and the out-of-service
            // alert check runs only when the inbox is empty.
            await CheckUnreadMessagesAsync(false);
            if(empty)await CheckOutOfServiceAlertsAsync();
        }
        catch(Exception exception) when(exception is HttpRequestException or TaskCanceledException or JsonException) 
        {
            if(currentPage=="Messages")status.Text="Could not load messages. Check the connection and try again.";
        }
    }

    private async Task LoadReceivingConfigAsync(TextBlock status,Panel rows)
    {
        // The employee and token are saved before any await, so a sign-out or account switch
        // during the requests can be detected later.
        var requestEmployeeId=employeeId;
        var requestToken=sessionToken;
        try
        {
            using(var permissionRequest=new HttpRequestMessage(HttpMethod.Get,ApiRoot + "/api/receivables/permissions"))
            {
                permissionRequest.Headers.Authorization=new AuthenticationHeaderValue("Bearer",requestToken);
                using var permissionResponse=await http.SendAsync(permissionRequest);
                // The flag is reset before the check, so any non-success permission reply leaves
                // the user without admin rights.
                receivingCanAdminister=false;
                if(permissionResponse.IsSuccessStatusCode)
                {
                    using var permissionDocument=JsonDocument.Parse(await permissionResponse.Content.ReadAsStringAsync());
                    receivingCanAdminister=permissionDocument.RootElement.GetProperty("canAdminister").GetBoolean();
                }
            }
            // Non-admins get an explanation and no list, because they cannot reopen submitted
            // records.
            if(!receivingCanAdminister)
            {
                status.Text="Submitted receiving records are sent to Dispatch/Office/Administration. Employees can submit a new record but cannot reopen submitted records.";
                return;
            }
            using var request=new HttpRequestMessage(HttpMethod.Get,ApiRoot + "/api/receivables");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",requestToken);
            using var response=await http.SendAsync(request);
            if(!response.IsSuccessStatusCode)
            {
                status.Text="Could not load receiving records. Sign in again or retry.";
                return;
            }
            using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // If the employee or session changed while the list was loading, the results are
            // discarded rather than added to another user's view.
            if(employeeId!=requestEmployeeId||sessionToken!=requestToken)return;
            status.Text="Staff receiving records. View, correct, or delete submitted records.";
            foreach(var item in document.RootElement.EnumerateArray())
            {
                var number=item.GetProperty("number").GetInt64();
                var count=item.GetProperty("photoCount").GetInt32();
                var saved=DateTimeOffset.Parse(item.GetProperty("savedAtUtc").GetString()!).ToLocalTime();
                // D6 pads the record number to six digits, so 42 shows as 000042, and g gives the
                // short local date and time.
                var button=NavButton($"RECEIVING #{number:D6} • {count} photos • {saved:g}","#334C63",0,()=>ViewReceivingPhotos(number,count));
                button.Margin=new Thickness(0,8,0,0);
                rows.Children.Add(button);
            }
        }
        catch(Exception exception)when(exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            status.Text="Server unavailable. Drafts can be prepared now and submitted later.";
        }
    }

    private async Task LoadSentMessagesAsync(StackPanel sent)
    {
        // The token is saved so that a session change during the request can be detected after the
        // await.
        var token=sessionToken;
        if(string.IsNullOrWhiteSpace(token))return;
        // This placeholder is cleared once a reply arrives on the same page and session.
        sent.Children.Add(Label("Loading sent messages...",14,"#DCE8F0",false,3));
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,ApiRoot + "/api/messages/sent");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
            using var response=await http.SendAsync(request);
            var content=await response.Content.ReadAsStringAsync();
            if(currentPage!="Messages"||sessionToken!=token)return;
            sent.Children.Clear();
            if(!response.IsSuccessStatusCode){sent.Children.Add(Label(ReadError(content)??"Could not load sent messages.",14,"#DCE8F0",false,3));return;}
            using var document=JsonDocument.Parse(content);
            if(document.RootElement.ValueKind!=JsonValueKind.Array||document.RootElement.GetArrayLength()==0)
                sent.Children.Add(Label("No sent messages yet.",14,"#DCE8F0",false,3));
            else foreach(var item in document.RootElement.EnumerateArray())
                {
                    // A missing target falls back to "Group", which is shown upper-cased in the
                    // label.
                    var destination=ReadString(item,"target")??"Group";
                    var body=ReadString(item,"body")??"";
                    var created=DateTimeOffset.TryParse(ReadString(item,"createdAtUtc"),CultureInfo.InvariantCulture,DateTimeStyles.None,out var time)?time.ToLocalTime().ToString("MMM d • h:mm tt",CultureInfo.CurrentCulture):"Time unavailable";
                    var button=NavButton("SENT TO "+destination.ToUpperInvariant()+" • "+created,"#334C63",0,()=>System.Windows.MessageBox.Show(this,body,"Sent to "+destination+" • "+created,MessageBoxButton.OK,MessageBoxImage.Information));
                    button.Width=double.NaN;button.HorizontalContentAlignment=HorizontalAlignment.Left;button.Margin=new Thickness(0,0,0,7);sent.Children.Add(button);
                }
        }
        catch(Exception exception)when(exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The panel is cleared and given the error text only if the user is still on Messages
            // in the same session, so it stays as it was otherwise.
            if(currentPage=="Messages"&&sessionToken==token)
            {
                sent.Children.Clear();
                sent.Children.Add(Label("Could not load sent messages. Check the connection.",14,"#DCE8F0",false,3));
            }
        }
    }
}
