/*
 * Switches the main window between a sign-in screen and the employee workspace, and signs the
 * employee in against a server over HTTP. RenderSignIn uses ConfigureSignInShell to turn the
 * shared root grid into a layout with a photo behind it. It then builds the login box in pageGrid
 * and wires the Enter key and the button to SignInAsync. SignInAsync checks the input locally and
 * posts it. On a Conflict status it hands off to CompleteFirstLoginAsync. Both paths end in
 * AcceptLogin, which stores the session fields, restores the layout through
 * ConfigureDashboardShell and draws Home through RenderPage. The busy flag, set only through
 * SetBusy, stops a second request from starting while one is still waiting.
 */
namespace AlroNix.TimeClock;

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

public partial class MainWindow : Window
{
    // ConfigureSignInShell method: configures the full-window look for the Employee Sign-In page.
    // XAML normally organizes the screen in rows: a top header, the middle workspace, and
    // a bottom footer. The sign-in page uses a single centered panel over the hero photo.
    // By setting the row sizes to zero and hiding the header/footer, the login box is no
    // longer forced under the header.
    private void ConfigureSignInShell()
    {
        // The photo is painted on the whole root grid, so it also fills the space left by the
        // collapsed header and footer rows; UniformToFill crops the image instead of leaving bars.
        RootGrid.Background = new ImageBrush(Photo("time-clock-header.jpg"))
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };
        // Rows 0 and 2 are set to zero height rather than removed, so ConfigureDashboardShell can
        // give them back their sizes by the same indexes.
        RootGrid.RowDefinitions[0].Height = new GridLength(0);
        RootGrid.RowDefinitions[2].Height = new GridLength(0);
        heroPanel.Visibility = Visibility.Collapsed;
        footerPanel.Visibility = Visibility.Collapsed;
        // Each frame property zeroed here is set back in ConfigureDashboardShell, so any property
        // added to this list needs a matching restore there or it carries over into the workspace.
        pageFrame.Margin = new Thickness(0);
        pageFrame.Padding = new Thickness(0);
        pageFrame.CornerRadius = new CornerRadius(0);
        pageFrame.BorderThickness = new Thickness(0);
        pageFrame.BorderBrush = Brushes.Transparent;
        pageFrame.Background = Brushes.Transparent;
        // The tint goes on pageGrid only, over the photo; ConfigureDashboardShell resets it to
        // Transparent.
        pageGrid.Background = new SolidColorBrush(Color.FromArgb(0x34, 0x05, 0x14, 0x22));
    }

    // ConfigureDashboardShell mthod: restores the normal header, footer, and middle workspace after
    // a successful sign-in. It is the mirror operation of ConfigureSignInShell above: the
    // same XAML panels are reused, only their sizes and visibility change.
    private void ConfigureDashboardShell()
    {
        RootGrid.Background = Brush("#081A2D");
        // The header and footer rows get fixed pixel heights of 184 and 82, replacing the zero
        // heights set by ConfigureSignInShell.
        RootGrid.RowDefinitions[0].Height = new GridLength(184);
        RootGrid.RowDefinitions[2].Height = new GridLength(82);
        heroPanel.Visibility = Visibility.Visible;
        footerPanel.Visibility = Visibility.Visible;
        pageFrame.Margin = new Thickness(30, 18, 30, 14);
        pageFrame.Padding = new Thickness(22);
        pageFrame.CornerRadius = new CornerRadius(20);
        pageFrame.BorderThickness = new Thickness(1.5);
        pageFrame.BorderBrush = Brush("#557795");
        pageFrame.Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x09, 0x1F, 0x36));
        pageGrid.Background = Brushes.Transparent;
        // After sign-in, RenderSignIn has left the badge inside the login panel. It is detached
        // and appended to headerStatus, because a WPF element can have only one parent panel and
        // Add would throw while it is still attached. If it already sits in headerStatus it is
        // left alone, so repeated calls never add it twice. If the badge has no panel parent, this
        // block skips it.
        if (serverBadge.Parent is Panel parent && parent != headerStatus)
        {
            parent.Children.Remove(serverBadge);
            serverBadge.HorizontalAlignment = HorizontalAlignment.Right;
            serverBadge.Margin = new Thickness(0, 8, 0, 0);
            headerStatus.Children.Add(serverBadge);
        }
    }

    // RenderSignIn builds the employee sign-in page inside the reused main XAML panel,
    // with the sign-in header, credential fields, and help text.
    private void RenderSignIn()
    {
        // Clearing the history means no workspace page from the previous session can be reached
        // through back navigation once the next employee signs in.
        pageHistory.Clear();
        currentPage = "SignIn";
        ConfigureSignInShell();
        footerNav.Visibility = Visibility.Collapsed;
        // The badge is detached here because it is added to the new login panel below, and a
        // parented element can't be added to a second panel.
        if (serverBadge.Parent is Panel parent)
        {
            parent.Children.Remove(serverBadge);
        }
        punchHistoryRequestVersion++;
        pageGrid.Children.Clear();
        // The login box is centered and the version text is bottom-aligned, and both share this
        // grid's single cell, so they are placed independently of each other.
        Grid content = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Border box = new Border
        {
            Width = 500,
            MaxWidth = 560,
            Padding = new Thickness(30, 24, 30, 24),
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Color.FromArgb(0xE1, 0x08, 0x1D, 0x32)),
            BorderBrush = Brush("#D6E8F3"),
            BorderThickness = new Thickness(1.4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        StackPanel panel = new StackPanel();
        // The server badge belongs to the header in XAML; move it into the login box on this page.
        serverBadge.HorizontalAlignment = HorizontalAlignment.Center;
        serverBadge.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(serverBadge);
        panel.Children.Add(Label("EMPLOYEE SIGN-IN", 23, "#FFFFFF", bold: true, textAlignment: TextAlignment.Center));
        panel.Children.Add(Label("Enter your employee credentials to continue.", 13, "#D9E8F2", false, 3, TextAlignment.Center));
        panel.Children.Add(Label("EMPLOYEE ID", 13, "#E2EDF4", bold: true, margin: 18));
        // A new box is created and stored in the field each time this page is built, so
        // SignInAsync, SetBusy and RequireSignIn always act on the controls on screen. MaxLength
        // only caps typing; the digits-only rule is checked in SignInAsync.
        employeeIdBox = new TextBox
        {
            Height = 44,
            FontSize = 18,
            Padding = new Thickness(12, 7, 12, 6),
            Background = Brush("#F1F5F8"),
            BorderBrush = Brush("#B7C7D3"),
            BorderThickness = new Thickness(1.4),
            MaxLength = 12,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Enter your numeric employee ID"
        };
        // Enter in the Employee ID box moves the cursor to the password box instead
        // of submitting a partially completed form.
        employeeIdBox.PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels before the TextBox processes the key, and marking it handled
            // stops Enter from going any further.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                credentialBox.Focus();
                e.Handled = true;
            }
        };
        panel.Children.Add(employeeIdBox);
        panel.Children.Add(Label("EMPLOYEE PASSWORD / PIN", 13, "#E2EDF4", bold: true, margin: 12));
        // MaxLength 16 matches the 16-character upper bound that ValidCredential accepts.
        credentialBox = new PasswordBox
        {
            Height = 44,
            FontSize = 18,
            Padding = new Thickness(12, 7, 12, 6),
            Background = Brush("#F1F5F8"),
            BorderBrush = Brush("#B7C7D3"),
            BorderThickness = new Thickness(1.4),
            MaxLength = 16,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Enter in the password box performs the same sign-in action as the button.
        credentialBox.PreviewKeyDown += async (_, e) =>
        {
            // Handled is set before the await because the routed event finishes once the handler
            // yields; setting it afterwards would have no effect.
            if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await SignInAsync(); }
        };
        panel.Children.Add(credentialBox);
        // SetBusy disables this button and changes its text through the field while a request is
        // pending.
        signInButton = new Button
        {
            Content = "SIGN IN",
            Height = 48,
            Margin = new Thickness(0, 16, 0, 0),
            Background = new LinearGradientBrush(Brush("#F5A02D").Color, Brush("#E8751B").Color, 90),
            Foreground = Brushes.White,
            BorderBrush = Brush("#F8BC68"),
            BorderThickness = new Thickness(1),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The button and the Enter key both call SignInAsync, whose busy check ignores a second
        // call that arrives while the first is still waiting for the server.
        signInButton.Click += async (_, _) => await SignInAsync();
        panel.Children.Add(signInButton);
        // This text block is the shared status line: SetBusy, RequireSignIn, SignInAsync and
        // CompleteFirstLoginAsync all write their messages into it.
        loginMessage = Label("Authentication is verified by the AlroNix server.", 12, "#E1EBF2", false, 9, TextAlignment.Left);
        loginMessage.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(loginMessage);
        Border notice = new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(13, 10, 13, 10),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x69, 0x04, 0x10, 0x1C)),
            BorderBrush = Brush("#6B879D"),
            BorderThickness = new Thickness(1)
        };
        StackPanel noticeText = new StackPanel();
        noticeText.Children.Add(Label("COMPANY MESSAGES", 12, "#D6E8F3", bold: true));
        TextBlock noticeBody = Label("Company messages will appear here when available.", 12, "#D9E5EE", false, 4);
        noticeBody.TextWrapping = TextWrapping.Wrap;
        noticeText.Children.Add(noticeBody);
        notice.Child = noticeText;
        panel.Children.Add(notice);
        box.Child = panel;
        content.Children.Add(box);
        content.Children.Add(
            new TextBlock
            {
                Text = BuildVersionLabel(),
                Margin = new Thickness(0, 0, 0, 18),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Foreground = Brush("#D3E0E8"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            });
        pageGrid.Children.Add(content);
        // Focus goes to the ID box so the employee can type straight away, without clicking.
        employeeIdBox.Focus();
    }

    // RequireSignIn method: reports missing credentials and returns the user to the correct sign-in field.
    private void RequireSignIn(string message)
    {
        // Focus goes to the first field still needing input: a blank or whitespace-only ID sends
        // the cursor there, otherwise to the password box.
        loginMessage.Text = message;
        if (string.IsNullOrWhiteSpace(employeeIdBox.Text)) { employeeIdBox.Focus(); }
        else { credentialBox.Focus(); }
    }

    // Uses one trigger style for all sign-in/sign-out choices so each choice behaves the same.
    private static Button SignInAction(
        string icon,
        string title,
        string subtitle,
        string start,
        string end,
        Action click)
    {
        // The template set below draws only the content, so this button's own background and
        // border never show; the card is the visible face.
        Button b = new Button
        {
            Width = 190,
            Height = 146,
            Margin = new Thickness(7),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = title
        };
        Border card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1.3),
            BorderBrush = Brush("#88C8E8"),
            Background = new LinearGradientBrush(Brush(start).Color, Brush(end).Color, 90),
            Padding = new Thickness(14)
        };
        StackPanel content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(
            new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = 34,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        content.Children.Add(Label(title, 15, "#FFFFFF", bold: true, margin: 7, textAlignment: TextAlignment.Center));
        TextBlock help = Label(subtitle, 12, "#E6EEF4", false, 5, TextAlignment.Center);
        help.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(help);
        card.Child = content;

        // The template holds just a ContentPresenter bound to Content, which drops the default
        // button chrome and its highlight; the triggers below give feedback through opacity
        // instead.
        FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
        ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = presenter };
        // When more than one trigger is true, WPF uses the last one added. While the mouse hovers
        // and the button is pressed, opacity is 0.8, not 0.9. A disabled button stays at 0.45,
        // because that trigger comes last.
        Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };

        hover.Setters.Add(
            new Setter(
                UIElement.OpacityProperty,
                0.9));

        template.Triggers.Add(hover);

        Trigger pressed = new Trigger
        {
            Property = ButtonBase.IsPressedProperty,
            Value = true
        };

        pressed.Setters.Add(
            new Setter(
                UIElement.OpacityProperty,
                0.8));

        template.Triggers.Add(pressed);

        Trigger disabled = new Trigger
        {
            Property = UIElement.IsEnabledProperty,
            Value = false
        };

        disabled.Setters.Add(
            new Setter(
                UIElement.OpacityProperty,
                0.45));

        template.Triggers.Add(disabled);
        b.Template = template;
        b.Content = card;
        // The click handler ignores the event arguments and calls the given action with none.
        b.Click += (_, _) => click();
        return b;
    }

    // SignInAsync method: authenticates and proceeds to the destination workspace.
    private async Task SignInAsync()
    {
        // The busy check blocks re-entry while a request is waiting; the null checks cover a call
        // made before RenderSignIn has created the fields.
        if (busy || employeeIdBox is null || credentialBox is null) { return; }
        string id = employeeIdBox.Text.Trim();
        string credential = credentialBox.Password;
        // The ID is trimmed and must be non-empty and all digits; char.IsDigit accepts any Unicode
        // decimal digit, not only 0–9.
        if (id.Length == 0 || !id.All(char.IsDigit))
        {
            loginMessage.Text = "Enter your numeric Employee ID.";
            employeeIdBox.Focus();
            return;
        }
        // For example, "1234567" is rejected as a seven-digit PIN, while "pass12" passes as a
        // password.
        if (!ValidCredential(credential))
        {
            loginMessage.Text = "Enter a PIN of up to 6 digits or a password of up to 16 characters.";
            credentialBox.Focus();
            return;
        }
        // Busy is set before the try so that the finally block always clears it, whichever path
        // ends the request.
        SetBusy(true, "Checking with the company server...");
        try
        {
            // PostAsJsonAsync uses web serializer defaults, so these members go out under
            // camelCase JSON names.
            var request = new { EmployeeId = id, Credential = credential };
            using HttpResponseMessage response = await http.PostAsJsonAsync(
                ApiRoot + "/api/auth/login",
                request);
            // The body is read once before the status is checked, so both the error text and the
            // successful parse use the same string.
            string payload = await response.Content.ReadAsStringAsync();
            // A Conflict status routes to first-time setup. The busy state set above stays on
            // while the modal dialog is open.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                LoginResponse? setup = await CompleteFirstLoginAsync(id);
                // A null result means the setup was canceled, rejected or failed, and
                // CompleteFirstLoginAsync has already written the message.
                if (setup is not null) { AcceptLogin(setup); }
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                // Only the password is cleared, so the employee keeps the typed ID and re-enters
                // just the credential.
                loginMessage.Text = ReadError(payload) ?? "Sign in was not accepted by the server.";
                credentialBox.Clear();
                credentialBox.Focus();
                return;
            }
            LoginResponse? login = JsonSerializer.Deserialize<LoginResponse>(payload, JsonOptions);
            // SessionToken is declared non-nullable, but deserialization can still leave it null
            // or empty when the JSON lacks it, so it is checked here.
            if (login is null || string.IsNullOrWhiteSpace(login.SessionToken))
            {
                loginMessage.Text = "The server returned an invalid sign-in response.";
                return;
            }
            AcceptLogin(login);
        }
        catch (HttpRequestException)
        {
            SetDisconnected();
            loginMessage.Text = "Could not reach the company server. Check the connection and try again.";
        }
        catch (TaskCanceledException)
        {
            SetDisconnected();
            loginMessage.Text = "The server took too long to respond. Please try again.";
        }
        catch (JsonException)
        {
            // A JSON error means the server did answer, so SetDisconnected is not called on this
            // path.
            loginMessage.Text = "The server response could not be read.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    // CompleteFirstLoginAsync method: finalizes a verified first-login pin.
    private async Task<LoginResponse?> CompleteFirstLoginAsync(string id)
    {
        // Owner keeps the dialog over this window. ShowDialog blocks until it closes and returns a
        // nullable bool, so both false and null count as a cancel.
        FirstLoginDialog dialog = new FirstLoginDialog { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            loginMessage.Text = "First-time setup was canceled.";
            return null;
        }
        SetBusy(true, "Setting up your first PIN...");
        try
        {
            // The member name SetupCode is taken from the dialog property, so the request carries
            // EmployeeId, SetupCode and NewCredential.
            var request = new
            {
                EmployeeId = id,
                dialog.SetupCode,
                NewCredential = dialog.NewCredential
            };
            using HttpResponseMessage response = await http.PostAsJsonAsync(
                ApiRoot + "/api/auth/first-login",
                request);
            string payload = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                loginMessage.Text = ReadError(payload) ?? "First-time setup was not accepted.";
                return null;
            }
            // A JsonException thrown here is not caught in this method; it reaches the
            // JsonException handler in SignInAsync, which called it.
            return JsonSerializer.Deserialize<LoginResponse>(payload, JsonOptions);
        }
        catch (HttpRequestException)
        {
            SetDisconnected();
            loginMessage.Text = "Could not reach the company server.";
            return null;
        }
        catch (TaskCanceledException)
        {
            SetDisconnected();
            loginMessage.Text = "The server took too long to respond.";
            return null;
        }
        finally
        {
            SetBusy(false);
        }
    }

    // AcceptLogin method: populates the session and shows the proper employee workspace.
    private void AcceptLogin(LoginResponse login)
    {
        // If the server omits EmployeeId, the ID typed on the sign-in page is used, and
        // DisplayName falls back to "Employee".
        sessionToken = login.SessionToken;
        employeeId = login.EmployeeId ?? employeeIdBox.Text.Trim();
        displayName = login.DisplayName ?? "Employee";
        mainTitle = login.MainTitle ?? "";
        // Admin rights and the admin button are reset on every login, so a previous session's
        // access never carries over to this employee.
        hasAdminPrivileges = false;
        notifiedOutOfService.Clear();
        if (administrationButton is not null) { administrationButton.Visibility = Visibility.Collapsed; }
        // The navigation load starts without being awaited, so the layout and Home page are drawn
        // at once and the load finishes later.
        _ = LoadEmployeeNavigationAsync();
        ConfigureDashboardShell();
        footerNav.Visibility = Visibility.Visible;
        pageHistory.Clear();
        currentPage = "Home";
        RenderPage();
        // The out-of-service check also starts without being awaited; its notified set was cleared
        // above so this session starts fresh.
        _ = CheckOutOfServiceAlertsAsync();
        isAuthenticated = true;
        MonitorApprovedMessages();
    }

    // SetBusy method: guards the form while a server request is pending.
    private void SetBusy(bool value, string? message = null)
    {
        // This flag is the one SignInAsync checks on entry to reject overlapping sign-in attempts.
        busy = value;
        if (signInButton is not null)
        {
            signInButton.IsEnabled = !value;
            signInButton.Content = value ? "PLEASE WAIT…" : "SIGN IN";
        }
        // A null message leaves the status text as it is, so SetBusy(false) keeps whatever error
        // or result the caller last wrote.
        if (message is not null && loginMessage is not null) { loginMessage.Text = message; }
    }

    // RenderPage method: builds the current workspace shell and the requested page.
    private void RenderPage()
    {
        // Every page rebuild bumps this counter and clears messageActionButton, since the button
        // belonged to the content about to be discarded.
        punchHistoryRequestVersion++;
        messageActionButton = null;
        pageGrid.Children.Clear();
        ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        StackPanel content = new StackPanel { Margin = new Thickness(12, 8, 12, 14) };
        // The page is chosen by exact string match on currentPage; any value not listed, including
        // a misspelled one, falls through to RenderFeature.
        if (currentPage == "Home") { RenderHome(content); }
        else if (currentPage == "Operators") { RenderOperators(content); }
        else if (currentPage == "Equipment") { RenderEquipmentAssignment(content); }
        else if (currentPage == "Riggers") { RenderRiggers(content); }
        else if (currentPage == "Dispatch") { RenderDispatch(content); }
        else if (currentPage == "Dispatch Equipment") { RenderDispatchEquipment(content); }
        else if (currentPage == "Shop") { RenderShop(content); }
        else if (currentPage == "Administration") { RenderCompactAdministration(content); }
        else if (currentPage == "Admin Employees") { RenderAdminEmployeeDirectory(content); }
        else if (currentPage == "Admin Employee Editor") { RenderAdminEmployeeEditor(content); }
        else if (currentPage == "Admin Temporary PIN") { RenderAdminTemporaryPin(content); }
        else if (currentPage == "Admin Time Records") { RenderAdminTimeRecords(content); }
        else if (currentPage == "Messages") { RenderMessages(content); }
        else if (currentPage == "DutyTransfer") { RenderDutyTransfer(content); }
        else if (currentPage == "Receiving") { RenderReceiving(content); }
        else if (currentPage == "Employee Services") { RenderEmployeeServices(content); }
        else if (currentPage == "Time Punches") { RenderPunchHistory(content); }
        else if (currentPage == "Employee Documents") { RenderEmployeeDocuments(content); }
        else { RenderFeature(content); }
        scroll.Content = content;
        pageGrid.Children.Add(scroll);
        // On Home the back button reads as sign-out; on any other page it reads as a return to the
        // previous menu.
        backButton.Content = currentPage == "Home" ? "←  SIGN OUT" : "←  PREVIOUS MENU";
        backButton.ToolTip = currentPage == "Home" ? "Return to employee sign in" : "Return to the menu you came from";
    }

    /// <summary>
    /// Null until AcceptLogin fills it from the server response or the typed ID.
    /// </summary>
    private string? employeeId;
    private string displayName = "";
    private string mainTitle = "";
    private bool isAuthenticated;

    // A PIN of 1 to 6 digits, or a password of up to 16 characters.
    private static bool ValidCredential(string credential) =>
        credential.Length is > 0 and <= 16 && (!credential.All(char.IsDigit) || credential.Length <= 6);

    /// <summary>
    /// The server's login and first-login replies are deserialized into this shape; only
    /// SessionToken is required by SignInAsync, and the other fields have fallbacks in AcceptLogin.
    /// </summary>
    private sealed record LoginResponse(string SessionToken, string? EmployeeId, string? DisplayName, string? MainTitle);
}
