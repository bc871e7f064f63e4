using System.Windows.Media;

namespace AllaVio;

/// <summary>One break as shown on a card.</summary>
public record BreakItem(string Kind, string Name, string Length, Geometry Icon);
