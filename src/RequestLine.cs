using System.Windows;
using System.Windows.Media;

namespace AllaVio;

/// <summary>One missing-time request as a row on screen.</summary>
public record RequestLine(
    string Id,
    string Title,
    string Span,
    string Reason,
    string Status,
    Brush StatusBg,
    Brush StatusFg,
    string Note,
    Visibility NoteVisible,
    Visibility CanWithdraw);
