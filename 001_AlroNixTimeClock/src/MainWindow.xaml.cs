/*
 * Runs the main window shell. It holds one shared HttpClient, a one-second clock timer and
 * string-named page navigation. OpenPage pushes the previous page onto pageHistory before
 * RenderPage draws the new currentPage; Back pops that stack, and on Home it signs out instead.
 * The rest are factory helpers that every page uses to build labels, brushes, buttons, cards,
 * headings and tile grids the same way.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlroNix.TimeClock;

// Window shell (MainWindow.xaml), page navigation and the small helpers that every page uses.
public partial class MainWindow : Window
{
    /// <summary>
    /// One static client serves every request for the life of the process. After 30 s a request
    /// fails with a TaskCanceledException, which is why callers catch that type alongside
    /// HttpRequestException.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Stack<string> pageHistory = new();
    private string currentPage = "SignIn";
    private string featureText = "";

    public MainWindow()
    {
        InitializeComponent();
        // A DispatcherTimer ticks on the UI thread, so its handler may update window controls
        // directly.
        DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => { UpdateClock(); UpdateLunchCountdown(); };
        // Called once before the timer starts, so the date and time are not blank for the first
        // second.
        UpdateClock();
        clock.Start();
        RenderSignIn();
        // The update check waits for Loaded, so the window is already up when it runs.
        Loaded += async (_, _) => await CheckForUpdatesAsync();
    }

    private void UpdateClock()
    {
        DateTime now = DateTime.Now;
        // Local time, formatted with the current culture's day and month names.
        dateText.Text = now.ToString("dddd, MMMM d, yyyy");
        timeText.Text = now.ToString("h:mm:ss tt");
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Home is the bottom of the navigation, so Back there ends the session instead.
        if (currentPage == "Home") { SignOut(); return; }
        // With an empty history, Back goes to Home.
        currentPage = pageHistory.Count > 0 ? pageHistory.Pop() : "Home";
        RenderPage();
    }

    private void EmployeeServicesButton_Click(object sender, RoutedEventArgs e) => OpenPage("Employee Services");

    private void AdministrationButton_Click(object sender, RoutedEventArgs e) => OpenPage("Administration");

    private void SignOut()
    {
        sessionToken = null;
        isAuthenticated = false;
        notificationPollCts?.Cancel();
        RenderSignIn();
    }

    private void OpenPage(string page)
    {
        // Reopening the page already shown pushes nothing, so repeated taps on one tile do not
        // stack Back steps.
        if (page != currentPage) pageHistory.Push(currentPage);
        currentPage = page;
        RenderPage();
    }

    private void OpenFeature(string title, string text)
    {
        // RenderFeature reads featureText when the page is drawn, so it has to be set before
        // OpenPage renders.
        featureText = text;
        OpenPage(title);
    }

    private void RenderFeature(Panel host)
    {
        AddScreenHeading(host, currentPage.ToUpperInvariant(), "Preview", true);
        AddPreviewBanner(host);
        TextBlock text = Label(featureText, 16, "#DCE8F0", false, 12);
        text.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(text);
    }

    private void RenderEmployeeServices(Panel host)
    {
        AddScreenHeading(host, "EMPLOYEE SERVICES", "Choose a service.", true);
        // "Transfer Duty" opens the page named "DutyTransfer". Every other tile opens the page
        // named by its own title.
        host.Children.Add(BuildTileGrid([
            ("◷", "Time Punches", "Your punches by day or pay week.", "#137BC4", "#07518D"),
            ("↔", "Transfer Duty", "Change your approved duty title.", "#843ED0", "#5D289C"),
            ("▣", "Equipment", "Choose your truck, trailer, crane or forklift.", "#14844E", "#075D39"),
            ("⎙", "Receiving", "Photograph deliveries and paperwork.", "#0D83A7", "#075C7D"),
            ("▤", "Employee Documents", "Credential expirations and renewals.", "#CC9A13", "#92700B")
        ], title => OpenPage(title == "Transfer Duty" ? "DutyTransfer" : title)));
    }

    /// <summary>
    /// Without thickness, margin sets only the top. When thickness is given, it replaces margin
    /// entirely.
    /// </summary>
    private static TextBlock Label(string text, double size, string color = "#FFFFFF", bool bold = false, double margin = 0,
        TextAlignment textAlignment = TextAlignment.Left, Thickness? thickness = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(color),
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Margin = thickness ?? new Thickness(0, margin, 0, 0),
        TextAlignment = textAlignment
    };

    /// <summary>
    /// ConvertFromString throws for text it cannot read as a colour, so the hex string must be
    /// valid, e.g. "#112B43".
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private Button NavButton(string text, string color, double width, Action click) => NavButton(text, color, width, 15, click);

    private Button NavButton(string text, string color, double width, double fontSize, Action click)
    {
        Button button = Action(text, color, width);
        button.FontSize = fontSize;
        button.Click += (_, _) => click();
        return button;
    }

    private Button Action(string text, string color, double width = 0, RoutedEventHandler? click = null)
    {
        // A width of 0 or less becomes NaN, which WPF treats as Auto, so the button sizes to its
        // text.
        Button button = new()
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            Width = width > 0 ? width : double.NaN,
            MinHeight = 44,
            Margin = new Thickness(0, 6, 0, 6),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush(color),
            Foreground = Brushes.White,
            BorderBrush = Brush("#88C8E8"),
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (click is not null) button.Click += click;
        return button;
    }

    private static Border Card() => new()
    {
        Padding = new Thickness(22),
        CornerRadius = new CornerRadius(16),
        Background = Brush("#102A44"),
        BorderBrush = Brush("#54718B"),
        BorderThickness = new Thickness(1.2),
        HorizontalAlignment = HorizontalAlignment.Center
    };

    private void AddScreenHeading(Panel host, string title, string subtitle, bool subPage)
    {
        host.Children.Add(Label(title, subPage ? 24 : 28, "#FFFFFF", true, 0, TextAlignment.Left, new Thickness(8, 0, 8, 2)));
        TextBlock text = Label(subtitle, 14, "#9DC5DD", false, 0, TextAlignment.Left, new Thickness(8, 0, 8, 14));
        text.TextWrapping = TextWrapping.Wrap;
        host.Children.Add(text);
    }

    private UniformGrid BuildTileGrid((string Icon, string Title, string Description, string Start, string End)[] tiles, Action<string> onClick)
    {
        // The grid has at most three columns; five tiles give 3 columns and 2 rows.
        UniformGrid grid = new() { Columns = Math.Min(3, tiles.Length), Margin = new Thickness(5, 0, 5, 0) };
        foreach (var tile in tiles)
        {
            // The foreach variable is new on each pass, so every lambda passes its own tile's
            // title.
            grid.Children.Add(AdminMenuButton(tile.Icon, tile.Title, tile.Description, tile.Start, tile.End, () => onClick(tile.Title)));
        }
        return grid;
    }

    private static void AddPreviewBanner(Panel host)
    {
        host.Children.Add(new Border
        {
            Margin = new Thickness(8, 0, 8, 10),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = Brush("#433622"),
            BorderBrush = Brush("#D69B37"),
            BorderThickness = new Thickness(1),
            Child = Label("PREVIEW • This workspace is not connected to live records yet.", 14, "#FFF2D5", true)
        });
    }

    /// <summary>
    /// The pack URI points at a resource file compiled into the application.
    /// </summary>
    private static ImageSource Photo(string fileName) =>
        new BitmapImage(new Uri($"pack://application:,,,/{fileName}", UriKind.Absolute));

    /// <summary>
    /// ToString(3) gives major.minor.build, e.g. "2.4.1". "1.0.0" is used only when the assembly
    /// has no version.
    /// </summary>
    private static string BuildVersionLabel() =>
        "AlroNix Time Clock • Version " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>
    /// Returns null when the body is not JSON, including an empty body, because JsonDocument.Parse
    /// throws a JsonException that is caught.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using JsonDocument json = JsonDocument.Parse(body);
            return ReadString(json.RootElement, "error");
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Changes only the status badge. The session and the current page are left as they are.
    /// </summary>
    private void SetDisconnected()
    {
        serverStatus.Text = "SERVER UNREACHABLE";
        serverStatus.Foreground = Brush("#FFE1E1");
        serverBadge.Background = Brush("#5B1F22");
        serverBadge.BorderBrush = Brush("#D64545");
    }
}
