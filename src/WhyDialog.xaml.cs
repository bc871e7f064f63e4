using System.Windows;
using System.Windows.Controls;
using AllaVio.Core;

namespace AllaVio;

/// <summary>
/// Asks for a reason before a person takes a break.
/// </summary>
public partial class WhyDialog:UserControl
{
    private readonly string kind;

    public WhyDialog(string kind)
    {
        InitializeComponent();
        this.kind=kind;
        Hint.Text="For example: "+Written.Example;
        Why.TextChanged+=(_,_)=>
        {
            // The hint shows only while the box is empty; a problem is shown only once something has been typed.
            string? problem=Written.Problem(Why.Text);
            // The hint lies over the box with hit-testing off, so clicks still reach the box.
            Hint.Visibility=Ui.Show(Why.Text.Length==0);
            // Go follows the raw text as typed, while OnGo checks the trimmed text again.
            Go.IsEnabled=problem is null;
            Problem.Text=problem??"";
            Problem.Visibility=Ui.Show(problem!=null&&Why.Text.Length>0);
        };
        Loaded+=(_,_)=>Why.Focus();
    }

    /// <summary>
    /// Closes the dialog and takes the break with the trimmed reason, unless the reason has a problem.
    /// </summary>
    private async void OnGo(object sender,RoutedEventArgs e)
    {
        var note=Why.Text.Trim();
        if(Written.Problem(note) is not null)
            return;

        // The dialog closes before the break starts; a refused reason leaves it open.
        App.Shell.CloseDialog();
        await App.Shell.Run(()=>App.Tracker.TakeBreak(kind,note));
    }

    private void OnCancel(object sender,RoutedEventArgs e)=>App.Shell.CloseDialog();
}
