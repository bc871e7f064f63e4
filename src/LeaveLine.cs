/*
 * Immutable display row holding text, WPF brushes and a Visibility flag, CanWithdraw, that can
 * bind directly to a control's Visibility.
 */
using System.Windows;
using System.Windows.Media;

namespace AllaVio;

public record LeaveLine(
    string Id, string Mon, string Day, string Title, string Split, Brush SplitFg,
    string Sub, string Status, Brush StatusBg, Brush StatusFg, Visibility CanWithdraw);
