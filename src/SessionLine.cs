using AllaVio.Core;

namespace AllaVio;

public record SessionLine(string Span, string Length, string Why, System.Windows.Media.Brush Color);
