/*
 * Drives the Shop equipment-status page and a correction flow for submitted receiving records.
 * RenderShopStatus builds the page and starts LoadShopStatusAsync, which fetches the status list,
 * stores it in shopStatusRecords and fills expanders grouped by status and category.
 * ShowShopWorkbench reads that stored list, posts a new status, then re-renders the page and runs
 * CheckOutOfServiceAlertsAsync, which warns once per out-of-service name using
 * notifiedOutOfService. Each server call captures the session token, and the load and receiving
 * paths recheck it after awaiting so a changed session discards results. BeginReceivingEdit
 * downloads a record's photos into a fresh draft before switching to the Receiving page.
 */
using System.IO;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Http.Json;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a correction draft by downloading photos at indices 0 to count-1 for the record; for
    /// count 3 it requests photos/0, /1 and /2. The live draft is replaced only after every
    /// download succeeds.
    /// </summary>
    private async Task BeginReceivingEdit(long number, int count)
    {
        if (!receivingCanAdminister || receivingBusy) return;
        // A draft that already has photos is left untouched so the correction cannot overwrite
        // unsaved work.
        if (receivingDraft.Photos.Count > 0) { MessageBox.Show(this,"Finish or discard your current draft before correcting a submitted record.","Receiving"); return; }
        var editing=new ReceivingDraft { EditNumber=number };
        // Employee and token are captured here so a sign-out or user switch during the awaits
        // below can be detected afterwards.
        var owner=employeeId; var token=sessionToken;
        try
        {
            Directory.CreateDirectory(ReceivingFolder);
            for(int i=0;i<count;i++)
            {
                using var req=new HttpRequestMessage(HttpMethod.Get,$"{ApiRoot}/api/receivables/{number}/photos/{i}");
                req.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token!);
                using var response=await http.SendAsync(req); response.EnsureSuccessStatusCode();
                // The "N" format gives 32 hex digits without hyphens, so each downloaded photo
                // gets its own file name.
                var path=Path.Combine(ReceivingFolder,Guid.NewGuid().ToString("N")+".jpg");
                File.WriteAllBytes(path,await response.Content.ReadAsByteArrayAsync()); editing.Photos.Add(path);
            }
            // Throwing IOException routes a session change into the catch below, which deletes the
            // files already written.
            if(employeeId!=owner||sessionToken!=token) throw new IOException("Session changed. Sign in and retry.");
            // The draft is saved before the editing flag is set and the page switched, so the
            // render sees the new draft.
            receivingDraft=editing; SaveReceivingDraft(); receivingEditing=true; currentPage="Receiving"; RenderPage();
        }
        catch(Exception ex) when(ex is IOException or HttpRequestException or TaskCanceledException)
        { foreach(var p in editing.Photos) File.Delete(p); MessageBox.Show(this,"Could not prepare administrator correction. Retry.","Receiving"); }
    }

    /// <summary>
    /// Builds the page synchronously and leaves statusHost empty; the status groups arrive later
    /// from the unawaited load.
    /// </summary>
    private void RenderShopStatus(Panel host)
    {
        AddScreenHeading(host,"SHOP • EQUIPMENT STATUS","Select a status, then a category to review equipment and incident notes.",true);
        var status=Label("Loading live service conditions from the company server…",14,"#DCE8F0",false,8);
        status.Margin=new Thickness(9,8,9,9);
        status.TextWrapping=TextWrapping.Wrap;
        host.Children.Add(status);
        var details=Label("Choose equipment in the dropdowns to see the latest status report.",14,"#FFFFFF",false,5);
        details.Margin=new Thickness(9,8,9,8);details.TextWrapping=TextWrapping.Wrap;
        var statusHost=new StackPanel{Margin=new Thickness(5,3,5,3)};
        host.Children.Add(statusHost);host.Children.Add(details);
        var shopButton=new Button{Width=216,Height=51,Margin=new Thickness(10,10,10,8),HorizontalAlignment=HorizontalAlignment.Left,Background=Brushes.Transparent,BorderThickness=new Thickness(0),ToolTip="Record an equipment status or open an existing report"};
        var shopBorder=new Border{CornerRadius=new CornerRadius(10),Background=Brush("#C6282F"),BorderBrush=Brush("#8D1C25"),BorderThickness=new Thickness(1),Child=Label("SHOP WORKBENCH",17,"#FFFFFF",true,1,TextAlignment.Center)};
        // The template keeps only a ContentPresenter, so the button shows just the red border with
        // no default chrome, and hovering drops its opacity to 0.88.
        var shopTemplate=new ControlTemplate(typeof(Button));
        shopTemplate.VisualTree=new FrameworkElementFactory(typeof(ContentPresenter));
        shopTemplate.VisualTree.SetValue(ContentPresenter.ContentProperty,new TemplateBindingExtension(ContentControl.ContentProperty));
        var shopHover=new Trigger{Property=IsMouseOverProperty,Value=true};
        shopHover.Setters.Add(new Setter(OpacityProperty,0.88));
        shopTemplate.Triggers.Add(shopHover);
        shopButton.Template=shopTemplate;
        shopButton.Content=shopBorder;
        shopButton.Click+=(_,_)=>ShowShopWorkbench();
        host.Children.Add(shopButton);
        // The discard starts the load without awaiting it, so the page appears at once with the
        // loading message.
        _=LoadShopStatusAsync(statusHost,details,status);
    }

    private async Task LoadShopStatusAsync(Panel statusHost,TextBlock details,TextBlock message)
    {
        var token=sessionToken;
        // Without a token nothing is requested and the loading message stays as it is.
        if(string.IsNullOrWhiteSpace(token))return;
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,$"{ApiRoot}/api/equipment/service-status");
            request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
            using var response=await http.SendAsync(request);
            var body=await response.Content.ReadAsStringAsync();
            // If the user left the Shop page or the session changed while waiting, the response is
            // dropped so controls no longer shown are not updated.
            if(currentPage!="Shop"||sessionToken!=token)return;
            if(!response.IsSuccessStatusCode){message.Text=ReadError(body)??"Unable to load equipment status.";return;}
            var records=System.Text.Json.JsonSerializer.Deserialize<List<ShopStatusRecord>>(body,JsonOptions)??[];
            // Stored for the workbench dialog, which does nothing until this list has records.
            shopStatusRecords=records;
            statusHost.Children.Clear();
            // Groups appear in this fixed order; a record whose Status matches none of the three
            // strings appears in no group.
            AddShopStatusGroup(statusHost,details,"OUT OF SERVICE","OutOfService","#D64545",records);
            AddShopStatusGroup(statusHost,details,"IN SERVICE","InService","#159762",records);
            AddShopStatusGroup(statusHost,details,"STATUS NOT YET VERIFIED","Unverified","#B89C45",records);
            message.Text="Equipment is grouped by its last confirmed condition. Out-of-service units display who reported the problem and why.";
        }
        catch(Exception ex) when(ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // The error text is shown only while the Shop page is still current.
            if(currentPage=="Shop")message.Text="Could not load live equipment status. Check the server connection.";
        }
    }

    /// <summary>
    /// Fills one expander with a two-column grid of four category dropdowns for records whose
    /// Status exactly equals the given string.
    /// </summary>
    private void AddShopStatusGroup(Panel host,TextBlock details,string title,string status,string accent,List<ShopStatusRecord> records)
    {
        var statusRecords=records.Where(r=>r.Status==status).ToArray();
        // The header counts every unit with this status, including any whose category is not in
        // the list below; six records with one outside those categories show 6 here but 5 across
        // the dropdowns.
        var expander=new Expander{Header=$"{title}  •  {statusRecords.Length} units",FontSize=17,Foreground=Brush("#FFFFFF"),Background=Brush("#142D45"),BorderBrush=Brush(accent),BorderThickness=new Thickness(1),Padding=new Thickness(8,4,8,4),Margin=new Thickness(5,5,5,5),IsExpanded=false};
        var grid=new UniformGrid{Columns=2,Margin=new Thickness(7)};
        foreach(var category in new[]{"Trucks","Cranes","Forklifts","Trailers"})
        {
            var items=statusRecords.Where(r=>r.Category==category).ToList();
            var box=new StackPanel{Margin=new Thickness(8,6,8,5)};
            box.Children.Add(Label($"{category.ToUpperInvariant()} ({items.Count})",13,"#FFFFFF",true,2));
            // An empty category gets a disabled dropdown plus a "None" label below it.
            var choice=new ComboBox{ItemsSource=items,DisplayMemberPath=nameof(ShopStatusRecord.EquipmentName),Height=37,FontSize=14,IsEnabled=items.Count>0,ToolTip=items.Count==0?"No units with this status":"Select equipment"};
            choice.SelectionChanged+=(_,_)=>
            {
                // Clearing the selection raises this handler with no item, which is ignored.
                if (choice.SelectedItem is not ShopStatusRecord r) return;
                // A missing timestamp shows "Not available"; otherwise UTC is converted to local
                // time.
                var when=r.UpdatedAtUtc?.ToLocalTime().ToString("ddd MMM d, yyyy h:mm tt") ?? "Not available";
                // Unverified units get a one-line message instead of reporter, reason and time.
                details.Text=r.Status!="Unverified"
                    ? $"{r.EquipmentName}: {(r.Status=="OutOfService"?"OUT OF SERVICE":"IN SERVICE")}\n"
                      +$"Reported by: {r.UpdatedByName ?? "Not available"} ({r.UpdatedByRole ?? "role not available"})\n"
                      +$"Reason / Notes: {r.Reason ?? "No notes"}\nUpdated: {when}"
                    : r.EquipmentName+": Status has not yet been verified.";
            };
            box.Children.Add(choice);
            if(items.Count==0)box.Children.Add(Label("None",12,"#C4D3DE",false,3));
            grid.Children.Add(box);
        }
        expander.Content=grid;host.Children.Add(expander);
    }

    /// <summary>
    /// Returns silently when signed out or before a load has filled shopStatusRecords, so the
    /// button does nothing in those cases.
    /// </summary>
    private void ShowShopWorkbench()
    {
        if(string.IsNullOrWhiteSpace(sessionToken) || shopStatusRecords.Count==0)return;
        var dialog=new Window{Title="AlroNix • Shop Workbench",Owner=this,Width=525,Height=465,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brush("#102A43")};
        var host=new StackPanel{Margin=new Thickness(20)};
        host.Children.Add(Label("UPDATE EQUIPMENT CONDITION",20,"#FFFFFF",true,3));
        host.Children.Add(Label("EQUIPMENT",14,"#DDEAF2",true,12));
        // Sorting by category then name groups units of one category together in the dropdown.
        var equipmentItems=shopStatusRecords.OrderBy(r=>r.Category).ThenBy(r=>r.EquipmentName).ToArray();
        var equipment=new ComboBox{ItemsSource=equipmentItems,DisplayMemberPath=nameof(ShopStatusRecord.EquipmentName),SelectedIndex=0,Height=36,FontSize=15};
        host.Children.Add(equipment);
        host.Children.Add(Label("STATUS",14,"#DDEAF2",true,12));
        // Index 0 maps to "OutOfService" on save and any other index to "InService".
        var status=new ComboBox{ItemsSource=new[]{"Out of Service","In Service"},SelectedIndex=0,Height=36,FontSize=15};
        host.Children.Add(status);
        host.Children.Add(Label("REASON / NOTES (REQUIRED FOR OUT OF SERVICE)",13,"#DDEAF2",true,12));
        var note=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=84,FontSize=15,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        host.Children.Add(note);
        var feedback=Label("",13,"#FFF2D5",false,8);
        feedback.TextWrapping=TextWrapping.Wrap;
        host.Children.Add(feedback);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        var cancel=new Button{Content="Cancel",Width=97,Height=36,Margin=new Thickness(7)};
        var save=new Button{Content="Save Status",Width=130,Height=36,Margin=new Thickness(7)};
        cancel.Click+=(_,_)=>dialog.Close();
        save.Click+=async (_,_)=>
        {
            if (equipment.SelectedItem is not ShopStatusRecord record) return;
            var value=status.SelectedIndex==0?"OutOfService":"InService";
            var text=note.Text.Trim();
            // Only an out-of-service report needs a trimmed note of at least 3 characters; "ok" is
            // rejected, while an in-service report may send an empty reason.
            if(value=="OutOfService" && text.Length<3)
            {
                feedback.Text="Enter the reason the equipment is out of service.";return;
            }
            // The 1000-character limit applies to both statuses.
            if(text.Length>1000)
            {
                feedback.Text="Notes must be 1000 characters or less.";return;
            }
            // Declining the confirmation returns before anything is sent.
            if(MessageBox.Show(dialog,$"Record {record.EquipmentName} as {status.SelectedItem}?\n\nThe company will retain your name, role, time and reason.","Confirm Equipment Status",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
            // Disabling Save blocks repeat submissions while the request runs; the finally block
            // re-enables it on every outcome.
            save.IsEnabled=false;
            feedback.Text = "Saving on the company server…";
            try
            {
                using var request=new HttpRequestMessage(HttpMethod.Post,$"{ApiRoot}/api/equipment/service-status");
                request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",sessionToken!);
                // The server identifies the unit by name, sending the stored status string and the
                // trimmed note.
                request.Content=JsonContent.Create(new{equipmentName=record.EquipmentName,status=value,reason=text});
                using var response=await http.SendAsync(request);
                var body=await response.Content.ReadAsStringAsync();
                if(!response.IsSuccessStatusCode){feedback.Text=ReadError(body)??"The server could not save the change.";return;}

                // After a successful save the page re-renders, which fetches the list again, and
                // the alert check runs so a newly recorded out-of-service unit is announced.
                dialog.Close();
                if(currentPage=="Shop")RenderPage();
                CheckOutOfServiceAlertsAsync();
            }
            catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException)
            {
                feedback.Text="Could not reach the company server.";
            }
            finally{save.IsEnabled=true;}
        };
        buttons.Children.Add(cancel);buttons.Children.Add(save);
        host.Children.Add(buttons);
        dialog.Content=host;
        dialog.ShowDialog();
    }

    // Shows one message for each unit out of service that this sign-in has not been told about yet.
    private async Task CheckOutOfServiceAlertsAsync()
    {
        // The flag stops overlapping checks; it is cleared in finally so a failed check does not
        // block later ones.
        if(checkingOutOfServiceAlerts||string.IsNullOrWhiteSpace(sessionToken))return;
        checkingOutOfServiceAlerts=true;
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,$"{ApiRoot}/api/equipment/service-status");
            request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",sessionToken);
            using var response=await http.SendAsync(request);
            // Any failure ends the check quietly, with no message to the user.
            if(!response.IsSuccessStatusCode)return;
            var records=System.Text.Json.JsonSerializer.Deserialize<List<ShopStatusRecord>>(await response.Content.ReadAsStringAsync(),JsonOptions)??[];
            // HashSet.Add returns false for a name already present, so each name raises at most
            // one alert; names are only ever added here, so a unit going out of service again is
            // not announced again.
            foreach(var r in records.Where(r=>r.Status=="OutOfService"&&notifiedOutOfService.Add(r.EquipmentName)))
                MessageBox.Show(this,$"{r.EquipmentName} is OUT OF SERVICE.\n\nReason: {r.Reason ?? "No notes"}\nReported by: {r.UpdatedByName ?? "Not available"} ({r.UpdatedByRole ?? "role not available"})","Equipment out of service",MessageBoxButton.OK,MessageBoxImage.Warning);
        }
        catch(Exception ex) when(ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException){}
        finally{checkingOutOfServiceAlerts=false;}
    }

    /// <summary>
    /// Last list stored by LoadShopStatusAsync; the workbench builds its dropdown from it.
    /// </summary>
    private List<ShopStatusRecord> shopStatusRecords = new();
    private readonly HashSet<string> notifiedOutOfService = new();

    /// <summary>
    /// Status is compared against "OutOfService", "InService" and "Unverified"; the nullable fields
    /// are replaced with fallback text wherever they are shown.
    /// </summary>
    private sealed record ShopStatusRecord(string EquipmentName, string Category, string Status, string? Reason,
        string? UpdatedByName, string? UpdatedByRole, DateTimeOffset? UpdatedAtUtc);
}
