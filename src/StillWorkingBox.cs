using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AllaVio;

/// <summary>The nag window: asks whether the user is still working. The press only counts when the
/// live meter saw a real click at that moment.</summary>
public class StillWorkingBox : Window
{
    /// <summary>
    /// Only one nag exists at a time; Open does nothing while this is set, and the Closed handler
    /// clears it.
    /// </summary>
    static StillWorkingBox open;
    public static void Open()
    {
        if (open != null) return;
        open = new StillWorkingBox();
        open.Show();
    }

    public static void Shut() => open?.Close();

    /// <summary>A nag is already on screen.</summary>
    public static bool IsOpen => open != null;

    StillWorkingBox()
    {
        Title = "Still working?";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // always on top - a nag you can lose behind a window isn't doing its job
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Brush("Raised");
        BorderBrush = Ui.Brush("CardLine");
        BorderThickness = new Thickness(1);
        FontFamily = (FontFamily)FindResource("Sans");
        Foreground = Ui.Brush("Ink");
        // Clearing on every close, however it happens, lets the next Open show a fresh box.
        Closed += (_, _) => open = null;

        var button = new Button
        {
            Content = "I'm working",
            Style = (Style)FindResource("AccentPill"),
            Width = 160,
            Height = 46,
            Padding = new Thickness(0),        // the box's padding would scrunch the label
        };
        // it turns up in a random spot, not neatly below the box
        Canvas.SetLeft(button, Random.Shared.NextDouble() * 190);
        // The left offset ranges over 0 to 190, so the 160-wide button ends at most at 350, the
        // canvas width. The top offset ranges over 0 to 64, under the 110 height.
        Canvas.SetTop(button, Random.Shared.NextDouble() * 64);
        button.Click += (_, _) =>
        {
            // A missing meter, a null result or no click in the last 1.5 seconds all count as no
            // press. The box then stays open and the tracker is not told.
            if (Platform.LiveMeter()?.ClickedWithin(App.Now(), 1.5) != true) return;
            // The tracker is told before Close, so the pass is recorded even though closing clears
            // the single instance.
            App.Tracker.StillWorkingPassed();
            Close();
        };

        var body = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        body.Children.Add(new TextBlock { Text = "Still working?", FontSize = 22, FontWeight = FontWeights.Bold });
        body.Children.Add(new TextBlock
        {
            Text = "The timer keeps running if you click below within 1 minute.",
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Brush("Soft"),
            Margin = new Thickness(0, 6, 0, 14),
        });
        // wide enough that the random spot can reach either edge
        body.Children.Add(new Canvas { Width = 350, Height = 110, Children = { button } });
        Content = body;
    }
}
