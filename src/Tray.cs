/*
 * Puts the app's icon in the notification area. A left click or the Open item calls
 * App.Shell.Bring, Quit calls App.Quit, and Tell shows a notice as an info balloon.
 */
using System.Windows.Forms;
using AllaVio.Core;

namespace AllaVio;

/// <summary>The icon in the notification area: balloons for notices, a click to open, and Quit.</summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon icon = new()
    {
        Icon = System.Drawing.SystemIcons.Application,
        Text = "AllaVio",
        Visible = true,
        ContextMenuStrip = new ContextMenuStrip(),
    };

    public Tray()
    {
        // Only the left button opens the shell; a right click is left to the context menu.
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) App.Shell.Bring(); };
        icon.ContextMenuStrip!.Items.Add("Open", null, (_, _) => App.Shell.Bring());
        icon.ContextMenuStrip.Items.Add("Quit", null, (_, _) => App.Quit());
    }

    public void Tell(Notice notice) => icon.ShowBalloonTip(5000, notice.Title, notice.Body, ToolTipIcon.Info);

    public void Dispose()
    {
        // The icon is hidden before it is disposed, so it leaves the notification area.
        icon.Visible = false;
        icon.Dispose();
    }
}
