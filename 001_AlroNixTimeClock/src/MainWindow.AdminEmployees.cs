/*
 * Provides the administrator screens for the employee directory: listing employees, adding or
 * editing one, activating or deactivating one, and setting a credential. FetchAdminDirectoryAsync
 * calls the server's admin employee endpoint with the session's bearer token and turns the JSON
 * array into sorted AdminDirectoryEmployee records. RenderAdminEmployeeDirectory builds the list
 * page and starts that fetch without waiting for it. Its buttons pass control to the editor page,
 * the credential dialog, the ID-change dialog, the temporary-PIN page, or
 * ChangeAdminEmployeeActivationAsync. The pages share state through fields such as
 * adminEditingEmployee, which is set before opening the editor and tells it whether to add or
 * update a record.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace AlroNix.TimeClock;

public partial class MainWindow : Window
{
    /// <summary>
    /// A missing or blank sessionToken fails before any request is sent. Every failure here is
    /// thrown as an exception of a type the caller in LoadDirectoryForPageAsync catches and shows
    /// as text.
    /// </summary>
    private async Task<List<AdminDirectoryEmployee>> FetchAdminDirectoryAsync()
    {
        if(string.IsNullOrWhiteSpace(sessionToken))throw new InvalidOperationException("Please sign in again.");
        // On a non-success status, the text from ReadError is used, or a fallback that carries the
        // numeric code. A 403 with no readable error gives "...could not be loaded (HTTP 403)."
        using var req=new HttpRequestMessage(HttpMethod.Get,$"{ApiRoot}/api/admin/employees");req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);using var resp=await http.SendAsync(req);string payload=await resp.Content.ReadAsStringAsync();if(!resp.IsSuccessStatusCode)throw new InvalidOperationException(ReadError(payload)??$"The employee list could not be loaded (HTTP {(int)resp.StatusCode}).");
        using var doc=JsonDocument.Parse(payload);if(doc.RootElement.ValueKind!=JsonValueKind.Array)throw new JsonException("The server returned an invalid employee list.");
        // Each element is read defensively. A missing displayName becomes "Employee". isActive and
        // hasCredential count only when they are the JSON literal true. dutyStatuses keeps only
        // non-empty strings. Entries whose employeeId is missing or empty are dropped. Active
        // employees sort first, since OrderByDescending on a bool puts true before false, and then
        // by display name.
        return doc.RootElement.EnumerateArray().Select(x=>new AdminDirectoryEmployee(ReadString(x,"employeeId")??"",ReadString(x,"displayName")??"Employee",ReadString(x,"mainTitle")??"",TryGetProperty(x,"isActive",out var active)&&active.ValueKind==JsonValueKind.True,TryGetProperty(x,"hasCredential",out var hasCredential)&&hasCredential.ValueKind==JsonValueKind.True,TryGetProperty(x,"dutyStatuses",out var duties)&&duties.ValueKind==JsonValueKind.Array?duties.EnumerateArray().Where(v=>v.ValueKind==JsonValueKind.String).Select(v=>v.GetString()??"").Where(v=>v.Length>0).ToArray():Array.Empty<string>())).Where(x=>x.EmployeeId.Length>0).OrderByDescending(x=>x.IsActive).ThenBy(x=>x.DisplayName).ToList();
    }
    private void RenderAdminEmployeeDirectory(Panel host)
    {
        // The heading text depends on adminDirectoryAction. Any value other than the three listed
        // falls back to the plain employees heading.
        AddScreenHeading(host,adminDirectoryAction switch{"Remove"=>"ADMINISTRATION • REMOVE / REACTIVATE EMPLOYEE","Credentials"=>"ADMINISTRATION • CHANGE EMPLOYEE ID / PASSWORD","Reset"=>"ADMINISTRATION • RESET ACCESS",_=>"ADMINISTRATION • EMPLOYEES"},"Select an employee to manage records, credentials, duties, and access.",true);
        var message=Label("Loading company employee list…",14,"#DCE8F0",false,8,TextAlignment.Left);message.TextWrapping=TextWrapping.Wrap;host.Children.Add(message);
        // adminEditingEmployee is cleared first, so the editor opens in add mode rather than on a
        // record edited earlier.
        host.Children.Add(NavButton("＋ ADD NEW EMPLOYEE","#137BC4",230,() => { adminEditingEmployee=null; OpenPage("Admin Employee Editor"); }));
        var selector=new ListBox{Height=320,FontSize=16,Margin=new Thickness(8,12,8,6),Padding=new Thickness(8),DisplayMemberPath=""};
        host.Children.Add(selector);
        var details=Label("Choose an employee above.",14,"#DCE8F0",false,6,TextAlignment.Left);details.TextWrapping=TextWrapping.Wrap;details.Margin=new Thickness(10,8,10,10);host.Children.Add(details);
        var actionRow=new WrapPanel{Margin=new Thickness(0,4,0,6)};host.Children.Add(actionRow);
        var edit=NavButton("EDIT EMPLOYEE / DUTIES","#137BC4",225,() => { if(selector.SelectedItem is not AdminDirectoryEmployee e)return; adminEditingEmployee=e; OpenPage("Admin Employee Editor"); });
        var pin=NavButton("SET PIN / PASSWORD","#946F13",220,() => { if(selector.SelectedItem is AdminDirectoryEmployee e&&e.IsActive)ShowAdminCredentialDialog(e,message); });
        var changeId=NavButton("CHANGE EMPLOYEE ID","#CC9A13",220,() => { if(selector.SelectedItem is AdminDirectoryEmployee e&&e.EmployeeId!="01")ShowAdminEmployeeIdChangeDialog(e,message); });
        var temporaryPin=NavButton("GENERATE TEMPORARY PIN","#14844E",245,() => {OpenPage("Admin Temporary PIN");});
        var disable=NavButton("REMOVE / REACTIVATE","#B52F34",225,async () => { if(selector.SelectedItem is AdminDirectoryEmployee e)await ChangeAdminEmployeeActivationAsync(e,message); });
        foreach(var button in new[]{edit,pin,changeId,temporaryPin,disable}){button.Margin=new Thickness(5,6,5,6);actionRow.Children.Add(button);}
        // All actions start disabled. The selection handler enables the record actions, and the
        // temporary-PIN button is enabled only once the load returns at least one employee.
        edit.IsEnabled=false;changeId.IsEnabled=false;pin.IsEnabled=false;disable.IsEnabled=false;temporaryPin.IsEnabled=false;
        selector.SelectionChanged += (_,_)=>
        {
            var item=selector.SelectedItem as AdminDirectoryEmployee;
            // Employee ID "01" can never have its ID changed or be deactivated. The signed-in
            // employee can't deactivate themselves. A PIN can be set only for active employees.
            // The click handlers above check these same conditions again.
            edit.IsEnabled=item!=null;changeId.IsEnabled=item!=null&&item.EmployeeId!="01";pin.IsEnabled=item?.IsActive==true;disable.IsEnabled=item!=null&&item.EmployeeId!="01"&&item.EmployeeId!=employeeId;
            if(item!=null)details.Text=$"Employee ID: {item.EmployeeId}\nName: {item.DisplayName}\n"+$"Title: {(item.MainTitle.Length==0?"not set":item.MainTitle)}\n"+$"Duties: {(item.DutyStatuses.Length==0?"none":string.Join(", ",item.DutyStatuses))}\n"+$"Status: {(item.IsActive?"Active":"Inactive")}  •  PIN/password: {(item.HasCredential?"set":"not set")}";
        };
        // The load is started without awaiting it, so the page draws at once and the list fills in
        // when the request finishes.
        _=LoadDirectoryForPageAsync(selector,message,temporaryPin);
    }
    private async Task LoadDirectoryForPageAsync(ListBox selector,TextBlock message,Button temporaryPin)
    {
        try
        {
            var employees=await FetchAdminDirectoryAsync();
            // The user may have navigated away while the request was in flight. In that case the
            // controls belong to a discarded page and are left untouched.
            if(currentPage!="Admin Employees")return;
            selector.ItemsSource=employees;
            if(employees.Count>0)
            {
                // Selecting index 0 fires SelectionChanged, which fills the details text and
                // enables the matching buttons for the first employee.
                selector.SelectedIndex=0;
                temporaryPin.IsEnabled = true;
                message.Text=$"{employees.Count} employee records loaded. Select an employee to continue.";
            }
            else
                message.Text="No employee records were returned. You can add a new employee.";
        }
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException) { if(currentPage=="Admin Employees")message.Text=ex.Message; }
    }
    /// <summary>
    /// The editor runs in add mode when adminEditingEmployee is null and in edit mode otherwise. In
    /// edit mode the ID box is disabled, because the record's ID is used in the update URL.
    /// </summary>
    private void RenderAdminEmployeeEditor(Panel host)
    {
        var editing=adminEditingEmployee!=null;var target=adminEditingEmployee;
        AddScreenHeading(host,editing?"ADMINISTRATION • EDIT EMPLOYEE":"ADMINISTRATION • ADD EMPLOYEE","Edit the company employee record and assign multiple roles / duties.",true);
        var message=Label(editing?"Employee ID is fixed for an existing record; changing IDs requires a separate migration.":"Enter a new employee ID and name, then choose roles and duties.",14,"#DCE8F0",false,8,TextAlignment.Left);message.TextWrapping=TextWrapping.Wrap;host.Children.Add(message);
        TextBox Field(string caption,string value,bool enabled){host.Children.Add(Label(caption,14,"#FFFFFF",true,10,TextAlignment.Left,new Thickness(8,12,8,3)));var box=new TextBox{Text=value,IsEnabled=enabled,Height=42,FontSize=17,Margin=new Thickness(8,0,8,8),Padding=new Thickness(10,7,10,4)};host.Children.Add(box);return box;}
        var id=Field("EMPLOYEE ID",target?.EmployeeId??"",!editing);var name=Field("EMPLOYEE NAME",target?.DisplayName??"",true);var title=Field("JOB TITLE (OPTIONAL)",target?.MainTitle??"",true);
        host.Children.Add(Label("ROLES / DUTIES (SELECT ALL THAT APPLY)",15,"#FFFFFF",true,16,TextAlignment.Left));
        var currentDuties=new HashSet<string>(target?.DutyStatuses??Array.Empty<string>(),StringComparer.OrdinalIgnoreCase);
        var options=AdminEditableRoles();
        var roles=new WrapPanel{Margin=new Thickness(8,8,8,14)};var roleBoxes=new List<CheckBox>();
        // The offered roles are joined with the employee's current duties, so a duty outside
        // AdminEditableRoles still shows up checked and can be cleared. Distinct keeps the first
        // spelling it meets, which means the casing from AdminEditableRoles wins over a stored
        // duty that differs only in case.
        foreach(string role in options.Concat(currentDuties).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x))
        {
            var box=new CheckBox{Content=role,IsChecked=currentDuties.Contains(role),Foreground=Brushes.White,FontSize=15,Margin=new Thickness(10,8,10,8),MinWidth=130};
            roleBoxes.Add(box);roles.Children.Add(box);
        }
        host.Children.Add(roles);
        // save is declared before it is assigned so the click lambda can disable and re-enable its
        // own button.
        Button? save=null;save=NavButton(editing?"SAVE EMPLOYEE CHANGES":"ADD EMPLOYEE","#14844E",280, async () =>
        {
            // In edit mode the stored ID is used. In add mode the raw text from the ID box is
            // used, without trimming.
            var recordId=target?.EmployeeId??id.Text;
            // Disabling the button blocks double submission. The finally below re-enables it on
            // every path, including the early return for a prohibited profile.
            save!.IsEnabled=false;
            try{
                if(!editing){
                    // For new records only, the profile is refused if the first two characters of
                    // the ID parse as a number of 90 or more, or if any checked role contains
                    // "owner" or "admin" in any casing. For example, "925" is refused because 92 ≥
                    // 90, while "8X1" passes because "8X" does not parse.
                    bool isProhibited=(recordId.Length>=2 && int.TryParse(recordId[..2], out int prefix) && prefix >= 90) ||
                        roleBoxes.Any(box=>box.IsChecked==true &&
                        (box.Content?.ToString()?.ToLower().Contains("owner") == true ||
                         box.Content?.ToString()?.ToLower().Contains("admin") == true));
                    if(isProhibited){
                        message.Text="This employee type is prohibited. Please select a standard employee profile.";
                        return;
                    }
                }
                await using var op=new MaintenanceOperation($"{(editing?"Update":"Add")} employee {recordId}",
                    $"{(editing?$"Employee {recordId} was updated.":$"Employee {recordId} was added.")}",2400){ Owner=this };
                await op.StartAsync();
                try{
                    // A new record is sent as active. An edited record keeps its current active
                    // flag, so saving here never changes activation.
                    using var payload=JsonContent.Create(new{EmployeeId=recordId,DisplayName=name.Text,MainTitle=title.Text,DutyStatuses=roleBoxes.Where(b=>b.IsChecked==true).Select(b=>(string)b.Content).ToArray(),IsActive=target?.IsActive??true});
                    var method=editing?HttpMethod.Put:HttpMethod.Post;
                    // An edit is a PUT to the escaped existing ID, and an add is a POST to the
                    // collection URL.
                    using var req=new HttpRequestMessage(method,editing?$"{ApiRoot}/api/admin/employees/{Uri.EscapeDataString(target!.EmployeeId)}":$"{ApiRoot}/api/admin/employees")
                    {
                        Headers={Authorization=new AuthenticationHeaderValue("Bearer",sessionToken)},
                        Content=payload
                    };
                    using var resp=await http.SendAsync(req);string body=await resp.Content.ReadAsStringAsync();
                    if(!resp.IsSuccessStatusCode){ await op.FailAsync(ReadError(body)??"The employee could not be saved."); return; }
                    // The editing state is cleared only after the server accepts the save.
                    // EmployeeSetup runs only if the editor page is still the current page.
                    adminEditingEmployee=null;if(currentPage=="Admin Employee Editor")EmployeeSetup();
                }catch when(op.Cancelled){}catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException){await op.FailAsync("Could not save the employee.");}
            }finally{if(save!=null)save.IsEnabled=true;}
        });
        save.Margin=new Thickness(8,15,8,12);host.Children.Add(save);
    }
    private async Task ChangeAdminEmployeeActivationAsync(AdminDirectoryEmployee employee,TextBlock message)
    {
        // The same guard as the button state, so ID "01" and the signed-in employee are never sent
        // to the server even if this is called another way.
        if(employee.EmployeeId=="01"||employee.EmployeeId==employeeId)return;
        // The current status decides the endpoint. An active employee is posted to
        // ".../deactivate" and an inactive one to ".../reactivate". Anything other than a Yes
        // answer cancels without a request.
        string action=employee.IsActive?"deactivate":"reactivate";string label=employee.IsActive?"Deactivate":"Reactivate";var result=MessageBox.Show(this,$"{label} {employee.DisplayName} (ID {employee.EmployeeId})?\n\n"+(employee.IsActive?"The employee will lose access immediately. This does not delete their history.":"This restores the employee's account access."),label+" Employee",MessageBoxButton.YesNo,MessageBoxImage.Warning);if(result!=MessageBoxResult.Yes)return;
        message.Text=label+" in progress…";
        try
        {
            using var req=new HttpRequestMessage(HttpMethod.Post,$"{ApiRoot}/api/admin/employees/{Uri.EscapeDataString(employee.EmployeeId)}/{action}");req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);
            using var resp=await http.SendAsync(req);string body=await resp.Content.ReadAsStringAsync();if(!resp.IsSuccessStatusCode){message.Text=ReadError(body)??label+" failed.";return;}
            // The redraw happens only while the directory is still the current page. Errors
            // returned by the server stay in the message line instead.
            if(currentPage=="Admin Employees")RenderPage();
        }catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException) { message.Text="Could not update the employee's status. Check the server connection."; }
    }
    /// <summary>
    /// A modal dialog that replaces one employee's credential after the two entries match and a
    /// second confirmation is given. Success is reported on the calling page's message line.
    /// </summary>
    private void ShowAdminCredentialDialog(AdminDirectoryEmployee employee, TextBlock pageMessage)
    {
        var dialog = new Window{Title="Set PIN / Password — "+employee.DisplayName,Owner=this,Width=490,Height=335,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Brush("#112B43")};
        var panel = new StackPanel{Margin=new Thickness(22)};
        panel.Children.Add(Label("Employee ID "+employee.EmployeeId+": set a PIN (1–6 digits) or password (up to 16 characters).",15,"#FFFFFF",true,5,TextAlignment.Left));
        panel.Children.Add(Label("This immediately replaces their current credential and signs out existing sessions.",13,"#FFF2D5",false,8,TextAlignment.Left));
        var first=new PasswordBox{Height=38,Margin=new Thickness(0,10,0,4),FontSize=17};var second=new PasswordBox{Height=38,Margin=new Thickness(0,5,0,12),FontSize=17};
        panel.Children.Add(Label("NEW CREDENTIAL",13,"#FFFFFF",true,6,TextAlignment.Left));panel.Children.Add(first);panel.Children.Add(Label("CONFIRM CREDENTIAL",13,"#FFFFFF",true,6,TextAlignment.Left));panel.Children.Add(second);
        var status=Label("",13,"#FFF2D5",false,4,TextAlignment.Left);panel.Children.Add(status);
        var buttons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        var cancel=new Button{Content="Cancel",Width=95,Height=36,Margin=new Thickness(6)};var save=new Button{Content="Set Credential",Width=145,Height=36,Margin=new Thickness(6)};
        cancel.Click += (_,_)=>dialog.Close();
        save.Click += async (_,_)=>
        {
            var credential=first.Password;
            // The credential must pass ValidCredential and match the confirmation box exactly.
            // Both are checked before any confirmation prompt appears.
            if(!ValidCredential(credential)||credential!=second.Password){status.Text="Credential is invalid or does not match confirmation.";return;}
            var confirm=MessageBox.Show(dialog,"Replace the login credential for "+employee.DisplayName+"?","Confirm Credential Change",MessageBoxButton.YesNo,MessageBoxImage.Warning);
            if(confirm!=MessageBoxResult.Yes)return;
            // The save button stays disabled during the request so it can't be sent twice. The
            // finally re-enables it when the request fails.
            save.IsEnabled=false;
            try
            {
                using var req=new HttpRequestMessage(HttpMethod.Put,ApiRoot+"/api/admin/employees/"+Uri.EscapeDataString(employee.EmployeeId)+"/credential");
                req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);req.Content=JsonContent.Create(new{Credential=credential});
                using var resp=await http.SendAsync(req);string body=await resp.Content.ReadAsStringAsync();
                if(!resp.IsSuccessStatusCode){status.Text=ReadError(body)??"Credential change failed.";return;}
                // The dialog closes only on success. Server errors and connection errors stay
                // visible in its status line so the admin can retry.
                dialog.Close();
                pageMessage.Text="Credential updated for "+employee.DisplayName+".";
                // If the admin changed their own credential, they are told their session was
                // revoked.
                if(employee.EmployeeId==employeeId)MessageBox.Show(this,"Your session was revoked. Please sign in again.","Sign In Required",MessageBoxButton.OK,MessageBoxImage.Information);
            }
            catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException) { status.Text="Could not set the credential. Check the server connection."; }
            finally{ save.IsEnabled=true; }
        };
        // ShowDialog blocks until Cancel, a successful save, or the window being closed.
        buttons.Children.Add(cancel);buttons.Children.Add(save);panel.Children.Add(buttons);dialog.Content=panel;dialog.ShowDialog();
    }
}
