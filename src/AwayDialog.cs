using System.Windows;
using System.Windows.Controls;
using AllaVio.Core;

namespace AllaVio;

/// <summary>Says when the timer was paused because nobody was at the laptop, and offers to ask for that time.</summary>
public class AwayDialog : UserControl
{
    public AwayDialog(DateTimeOffset from, DateTimeOffset to)
    {
        Background = Ui.Brush("Raised");
        var ask = new Button { Content = "Ask for it", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
        ask.Click += (_, _) =>
        {
            App.Shell.CloseDialog();
            App.Shell.Go("missing");
        };
        var ok = new Button { Content = "OK", Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
        ok.Click += (_, _) => App.Shell.CloseDialog();
        Content = new StackPanel
        {
            Margin = new Thickness(24), MinWidth = 360,
            Children =
            {
                new TextBlock { Text = $"You were away from {Pk.Hm(from)} to {Pk.Hm(to)}", FontSize = 18, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = "That time is not on the timer. If you were working, ask for it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 16) },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ask, ok } },
            },
        };
    }
}
