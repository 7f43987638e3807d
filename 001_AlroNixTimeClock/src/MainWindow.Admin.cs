/*
 * Holds administration helpers of the main window: a fixed role list, a jump to the employee
 * directory page, the employee ID change dialog and a small progress window. The ID change dialog
 * checks the new ID locally and asks for confirmation, then closes itself. It then posts the
 * change with the session token and writes the outcome into a TextBlock supplied by the calling
 * page. MaintenanceOperation is a non-modal window whose caller calls StartAsync first, then
 * FailAsync or disposal; its done, failed and closed flags decide whether a close counts as a
 * cancel and which message stays visible.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlroNix.TimeClock;

// Administration: directory heading, shared role list, employee ID change, the maintenance progress window
// and the members used by the temporary-PIN picker and the duty assignment dialog.
public partial class MainWindow : Window
{
    private AdminAttendanceAssignment? duty;
    private string adminDirectoryAction="";
    /// <summary>
    /// Role names an administrator may pick. A new array is built on every call, so a caller that
    /// edits its copy does not change what the next caller gets.
    /// </summary>
    private static string[] AdminEditableRoles()=>new[]{"Driver","Rigger","Rigging","Operator","Crane Operator","Shop","Dispatch","Sales","Admin","Administration","Owner","Rig","Accountant"};
    /// <summary>
    /// Unlike OpenPage, this sets currentPage without pushing the current page onto pageHistory, so
    /// Back goes to whatever page was last pushed.
    /// </summary>
    private void EmployeeSetup(){currentPage="Admin Employees";RenderPage();}
    /// <summary>
    /// message is a TextBlock on the calling page. It receives progress and the result, because the
    /// dialog closes before the request is sent.
    /// </summary>
    private void ShowAdminEmployeeIdChangeDialog(AdminDirectoryEmployee employee, TextBlock message)
    {
        var dialog=new Window{Title="Change Employee ID — "+employee.DisplayName,Owner=this,Width=490,Height=290,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Brush("#112B43")};
        var panel=new StackPanel{Margin=new Thickness(22)};
        panel.Children.Add(Label("Employee ID "+employee.EmployeeId+": enter the new numeric employee ID.",15,"#FFFFFF",true,5,TextAlignment.Left));
        panel.Children.Add(Label("Punches, messages and documents follow the employee to the new ID.",13,"#FFF2D5",false,8,TextAlignment.Left));
        var newIdBox=new TextBox{Height=38,Margin=new Thickness(0,10,0,12),FontSize=17};panel.Children.Add(newIdBox);
        var status=Label("",13,"#FFF2D5",false,4,TextAlignment.Left);panel.Children.Add(status);
        var buttons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        var cancel=new Button{Content="Cancel",Width=95,Height=36,Margin=new Thickness(6)};var save=new Button{Content="Change ID",Width=145,Height=36,Margin=new Thickness(6)};
        cancel.Click += (_,_)=>dialog.Close();
        save.Click += async (_,_)=>
        {
            var newId=newIdBox.Text.Trim();
            // Trim runs first, so " 42 " becomes "42". Empty text, any character outside 0-9 (for
            // example "12a") and the current ID all stay in the dialog with a hint. Leading zeros
            // such as "0042" pass this check.
            if(newId.Length==0||!newId.All(char.IsAsciiDigit)||newId==employee.EmployeeId){status.Text="Enter a new numeric employee ID.";return;}
            // The confirmation box is owned by the dialog, so it stays on top of it. Any answer
            // but Yes leaves the dialog open for another try.
            if(MessageBox.Show(dialog,$"Change the employee ID of {employee.DisplayName} from {employee.EmployeeId} to {newId}?","Confirm Employee ID Change",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
            // Once the dialog is closed, status can no longer be seen, so every later outcome goes
            // to message.
            dialog.Close();message.Text="Changing employee ID…";
            try
            {
                // The current ID sits in the URL path and is escaped for it. The new ID travels in
                // the JSON body as NewEmployeeId.
                using var req=new HttpRequestMessage(HttpMethod.Post,ApiRoot+"/api/admin/employees/"+Uri.EscapeDataString(employee.EmployeeId)+"/change-id");
                req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);req.Content=JsonContent.Create(new{NewEmployeeId=newId});
                using var resp=await http.SendAsync(req);string body=await resp.Content.ReadAsStringAsync();
                // The server's error sentence is preferred when ReadError finds one; otherwise a
                // generic sentence is shown.
                if(!resp.IsSuccessStatusCode){message.Text=ReadError(body)??"The employee ID could not be changed.";return;}
                message.Text=$"Employee ID {employee.EmployeeId} changed to {newId} for {employee.DisplayName}.";
                // The person may have moved to another page while the request was pending, so the
                // directory is rebuilt only if it is still the current page.
                if(currentPage=="Admin Employees")RenderPage();
            }
            catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException) { message.Text="Could not change the employee ID. Check the server connection."; }
        };
        // ShowDialog blocks until the dialog closes. With Change ID that happens before the
        // request finishes, so the rest of the save handler runs after this method has returned.
        buttons.Children.Add(cancel);buttons.Children.Add(save);panel.Children.Add(buttons);dialog.Content=panel;dialog.ShowDialog();
    }

    // A small progress window owned by the main window: StartAsync shows it, FailAsync shows the failure
    // until the person closes it, DisposeAsync shows the success message briefly (unless failed or cancelled) and closes.
    private sealed class MaintenanceOperation : Window, IAsyncDisposable
    {
        /// <summary>
        /// done marks that the work ended, so a later close is not counted as a cancel. failed
        /// keeps DisposeAsync from replacing the failure text. closed stops calls from touching a
        /// window that is already gone.
        /// </summary>
        private readonly string successMessage;private readonly int milliseconds;private bool done,failed,closed;
        private readonly TextBlock status;private readonly ProgressBar bar=new(){IsIndeterminate=true,Height=18,Margin=new Thickness(0,12,0,10)};
        private readonly Button cancel=new(){Content="Cancel",Width=95,Height=36,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        /// <summary>
        /// Completes when the window closes by any route. FailAsync hands it out so the caller can
        /// wait until the person dismisses the failure.
        /// </summary>
        private readonly TaskCompletionSource closedSignal=new();
        /// <summary>
        /// True only when the window closed before FailAsync or DisposeAsync set done. The window
        /// cannot stop the work itself, so the caller has to check this flag.
        /// </summary>
        public bool Cancelled{get;private set;}
        public MaintenanceOperation(string title,string successMessage,int milliseconds)
        {
            this.successMessage=successMessage;this.milliseconds=milliseconds;
            Title=title;Width=460;Height=210;WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;Background=Brush("#112B43");
            status=Label(title+"…",15,"#FFFFFF",true,0,TextAlignment.Left);status.TextWrapping=TextWrapping.Wrap;
            cancel.Click += (_,_)=>Close();
            // Every close passes through here, whether from Cancel, the title bar or Close in
            // DisposeAsync. That makes this the single place where Cancelled and closedSignal are
            // set.
            Closed += (_,_)=>{closed=true;if(!done)Cancelled=true;closedSignal.TrySetResult();};
            var panel=new StackPanel{Margin=new Thickness(22)};panel.Children.Add(status);panel.Children.Add(bar);panel.Children.Add(cancel);Content=panel;
        }
        /// <summary>
        /// Show is non-modal. Yielding at Background priority lets the dispatcher draw the window
        /// before the caller's work starts on the UI thread.
        /// </summary>
        public async Task StartAsync(){Show();await Dispatcher.Yield(DispatcherPriority.Background);}
        public Task FailAsync(string message)
        {
            // If the person already closed the window, the failure is not shown and the caller
            // does not wait.
            if(closed)return Task.CompletedTask;
            // The button still runs Close when clicked, so relabelling it to "Close" is enough.
            // Because done is now true, that close is not counted as a cancel.
            done=failed=true;bar.IsIndeterminate=false;bar.Foreground=Brush("#D64545");status.Text=message;status.Foreground=Brush("#FFE1E1");cancel.Content="Close";
            return closedSignal.Task;
        }
        public async ValueTask DisposeAsync()
        {
            if(closed)return;
            done=true;
            // After a success the full bar and message stay visible for milliseconds; for example,
            // 1500 shows them for 1.5 s. Cancel is disabled during the delay, but the title bar
            // can still close the window. After a failure the window closes at once, without a
            // delay.
            if(!failed){bar.IsIndeterminate=false;bar.Value=bar.Maximum;status.Text=successMessage;cancel.IsEnabled=false;await Task.Delay(milliseconds);}
            // Checked again because the window may have been closed during the delay.
            if(!closed)Close();
        }
    }

    private sealed partial record AdminEmployeeOption
    {
        /// <summary>
        /// Picker text: the display name, two spaces, a bullet, two spaces, then the ID, e.g.
        /// "{name}  •  ID 17".
        /// </summary>
        public string Label => $"{DisplayName}  •  ID {EmployeeId}";
    }
}
