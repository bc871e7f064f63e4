/*
 * An immutable record holding three display strings and the WPF brush they're drawn in.
 */
using System.Windows.Media;

namespace AllaVio;

public record SessionLine(string Span, string Length, string Why, Brush Color);
