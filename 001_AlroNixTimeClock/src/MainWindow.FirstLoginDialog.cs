/*
 * Provides the modal first-time setup dialog, which collects the temporary PIN and a new PIN or
 * password typed twice. OK checks these locally and sets DialogResult to true, which closes the
 * dialog; Cancel or Esc closes it with a false result. The caller then reads SetupCode and
 * NewCredential.
 */
namespace AlroNix.TimeClock;

using System.Windows;
using System.Windows.Controls;

public partial class MainWindow
{
    // FirstLoginDialog: asks for the temporary PIN that administration issued and the new credential twice.
    private sealed class FirstLoginDialog : Window
    {
        /// <summary>
        /// MaxLength 6 limits the temporary PIN to six characters. The new credential and its
        /// confirmation allow 16, matching the help text.
        /// </summary>
        private readonly PasswordBox setupCodeBox = new() { Height = 38, FontSize = 17, MaxLength = 6 };
        private readonly PasswordBox newCredentialBox = new() { Height = 38, FontSize = 17, MaxLength = 16 };
        private readonly PasswordBox confirmBox = new() { Height = 38, FontSize = 17, MaxLength = 16 };

        /// <summary>
        /// Returns the password exactly as typed. The OK check trims only to test for emptiness, so
        /// surrounding spaces are kept in what the caller receives.
        /// </summary>
        public string SetupCode => setupCodeBox.Password;
        public string NewCredential => newCredentialBox.Password;

        public FirstLoginDialog()
        {
            Title = "First-Time Setup";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brush("#112B43");
            StackPanel panel = new() { Margin = new Thickness(22) };
            panel.Children.Add(Label("FIRST-TIME SETUP", 20, "#FFFFFF", true));
            TextBlock help = Label("Enter the temporary PIN from Administration, then choose your PIN (1–6 digits) or password (up to 16 characters).", 13, "#DCE8F0", false, 6);
            help.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(help);
            panel.Children.Add(Label("TEMPORARY PIN", 13, "#FFFFFF", true, 14));
            panel.Children.Add(setupCodeBox);
            panel.Children.Add(Label("NEW PIN / PASSWORD", 13, "#FFFFFF", true, 10));
            panel.Children.Add(newCredentialBox);
            panel.Children.Add(Label("CONFIRM NEW PIN / PASSWORD", 13, "#FFFFFF", true, 10));
            panel.Children.Add(confirmBox);
            TextBlock status = Label("", 13, "#FFF2D5", false, 8);
            status.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(status);
            // IsDefault lets Enter trigger OK, even while focus is in a PasswordBox.
            Button ok = new() { Content = "OK", Width = 110, Height = 36, Margin = new Thickness(6), IsDefault = true };
            // IsCancel makes Esc or a click close the dialog with a false DialogResult, without
            // any handler.
            Button cancel = new() { Content = "Cancel", Width = 110, Height = 36, Margin = new Thickness(6), IsCancel = true };
            ok.Click += (_, _) =>
            {
                if (SetupCode.Trim().Length == 0) { status.Text = "Enter the temporary PIN."; return; }
                // An invalid credential and a mismatched confirmation share one message, so the
                // person is not told which one failed.
                if (!ValidCredential(NewCredential) || NewCredential != confirmBox.Password)
                {
                    status.Text = "The new credential is invalid or does not match the confirmation.";
                    return;
                }
                // Setting DialogResult on a window opened with ShowDialog closes it and becomes
                // the ShowDialog return value.
                DialogResult = true;
            };
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            panel.Children.Add(buttons);
            Content = panel;
            // The focus is set on Loaded because the box cannot take focus before the window is
            // shown.
            Loaded += (_, _) => setupCodeBox.Focus();
        }
    }
}
