/*
 * Shows a message in a dialog, and its OK button closes the dialog through the app shell.
 */
using System.Windows.Controls;

namespace AllaVio;

public partial class ProblemDialog : UserControl
{
    public ProblemDialog(string message)
    {
        InitializeComponent();
        Message.Text = message;
    }

    void OnOk(object sender, System.Windows.RoutedEventArgs e) => App.Shell.CloseDialog();
}
