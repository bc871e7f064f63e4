/*
 * Collects a six-digit pairing code in six single-character boxes and trades it with the API for a
 * signed-in session. The constructor builds the boxes with handlers that accept only digits, move
 * focus forward on typing and back on Backspace, and spread a pasted code across the boxes.
 * Another page can leave text in the static Message, which Shown displays once and then clears.
 * OnConnect joins the boxes and calls Pair with the machine name, and on failure it clears the
 * boxes and shows the error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using AllaVio.Core;

namespace AllaVio;

public partial class SignInPage : UserControl, IPage
{
    public static string Message;

    private readonly TextBox[] boxes = new TextBox[6];

    public SignInPage()
    {
        InitializeComponent();
        Version.Text = "Clockade for Windows · version " + Tracker.AppVersion;

        for (var i = 0; i < 6; i++)
        {
            // A small dash goes before the fourth box, splitting the code into two groups of
            // three.
            if (i == 3) Boxes.Children.Add(new Border { Width = 14, Height = 2, Background = Ui.Brush("Ghost"), Margin = new Thickness(0, 0, 12, 0), CornerRadius = new CornerRadius(1) });

            var box = new TextBox
            {
                Width = 64, Height = 78, MaxLength = 1, Padding = new Thickness(0),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono"), FontSize = 34,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, i == 5 ? 0 : 12, 0)
            };
            AutomationProperties.SetName(box, "Digit " + (i + 1));
            // Copied on each pass so that every handler keeps its own box index.
            var at = i;

            box.PreviewTextInput += (_, e) => e.Handled = !char.IsDigit(e.Text, 0);
            box.TextChanged += (_, _) =>
            {
                // Any edit hides an earlier error message.
                Clear();
                if (box.Text.Length == 1 && at < 5) boxes[at + 1].Focus();
            };
            box.PreviewKeyDown += (_, e) =>
            {
                // Backspace in an empty box steps back and also empties the previous box.
                if (e.Key == Key.Back && box.Text.Length == 0 && at > 0) { boxes[at - 1].Focus(); boxes[at - 1].Clear(); }
            };
            DataObject.AddPastingHandler(box, (_, e) =>
            {
                // Non-digits are stripped, so "123-456" fills all six boxes, while a shorter paste
                // fills only the first boxes and leaves the rest as they were.
                var digits = new string(((string?)e.DataObject.GetData(typeof(string)) ?? "").Where(char.IsDigit).ToArray());
                e.CancelCommand();
                for (var k = 0; k < 6 && k < digits.Length; k++) boxes[k].Text = digits[k].ToString();
                if (digits.Length >= 6) ConnectButton.Focus();
            });

            boxes[i] = box;
            Boxes.Children.Add(box);
        }

        Loaded += delegate { boxes[0].Focus(); };
    }

    public void Refresh() { }

    public void Shown()
    {
        if (Message != null) Show(Message);
        Message = null;
    }

    void Clear() => Error.Visibility = Visibility.Collapsed;
    void Show(string message) { Error.Text = message; Error.Visibility = Visibility.Visible; }

    async void OnConnect(object sender, RoutedEventArgs e)
    {
        var code = string.Concat(boxes.Select(b => b.Text));
        if (code.Length != 6) { Show("Type all 6 digits."); return; }

        ConnectButton.IsEnabled = false;
        ConnectButton.Content = "Connecting…";
        try
        {
            // The boxes are cleared only after SignedIn completes without an exception.
            await App.SignedIn(await App.Api.Pair(code, Environment.MachineName));
            foreach (var b in boxes) b.Clear();
        }
        catch (ApiException ex)
        {
            foreach (var b in boxes) b.Clear();
            boxes[0].Focus();
            // An offline failure gets its own advice, and any other API failure shows the
            // exception's message.
            Show(ex.Problem == ApiProblem.Offline ? "No internet. Connect to Wi-Fi and try again." : ex.Message);
        }
        finally
        {
            ConnectButton.IsEnabled = true;
            ConnectButton.Content = "Connect";
        }
    }

    void OnOpenSite(object sender, RoutedEventArgs e) => Platform.Open("https://timecard.example/login");
}
