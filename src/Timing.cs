namespace AllaVio;

/// <summary>A name and value shown in the timings list of Settings.</summary>
public record Timing(string Name, string Value);
