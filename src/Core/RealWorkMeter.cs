namespace AllaVio.Core;

/// <summary>Counts the person's own input, by kind, as the keyboard and mouse hooks see it.</summary>
public class RealWorkMeter
{
    private readonly object gate = new();
    private readonly Dictionary<InputKind, int> counts = new();
    private DateTimeOffset? lastClick, lastReal, lastMove;

    /// <summary>One input the person made, at its time.</summary>
    public void Saw(InputKind kind, DateTimeOffset at)
    {
        lock (gate)
        {
            counts[kind] = counts.GetValueOrDefault(kind) + 1;
            if (kind == InputKind.Click) lastClick = at;
            // Small mouse moves are not real work; keys, clicks and scrolls are.
            if (kind == InputKind.Move) lastMove = at;
            else lastReal = at;
        }
    }

    /// <summary>The last key, click or scroll; null before any.</summary>
    public DateTimeOffset? LastReal { get { lock (gate) return lastReal; } }

    /// <summary>The last mouse move; null before any.</summary>
    public DateTimeOffset? LastMove { get { lock (gate) return lastMove; } }

    /// <summary>True when a real click came in the last <paramref name="seconds"/> before now.</summary>
    public bool ClickedWithin(DateTimeOffset now, double seconds)
    {
        lock (gate)
            return lastClick is { } c && c <= now && now - c <= TimeSpan.FromSeconds(seconds);
    }

    /// <summary>The counts by kind ("key", "click", "scroll", "move") since the last call, which starts them again.</summary>
    public Dictionary<string, int> TakeCounts()
    {
        lock (gate)
        {
            var taken = counts.ToDictionary(c => c.Key.ToString().ToLowerInvariant(), c => c.Value);
            counts.Clear();
            return taken;
        }
    }
}
