namespace AllaVio.Core;

/// <summary>Test seam: lets the pure engine run under an injected clock + idle.</summary>
public record Host(
    Func<DateTimeOffset> Now,
    Func<int> IdleSeconds,
    Func<(byte[] Png, int Hash, string Text)?> Capture,   // capture AND OCR — only inside an overrun/mid-break challenge
    Func<bool> Locked,
    Func<(string Exe, string Title)?>? Front = null,      // attention: the focused window; null in pure tests
    Func<RealWorkMeter>? Meter = null,                    // lifetime meter; null = no accrual
    Func<(string[] Exes, string Host)>? Movers = null,    // movers + the open page's host; null = not collectible
    Func<int, (byte[] Png, int Hash)?>? LiveCapture = null); // diagnostic-only frame for a live view

/// <summary>A heads-up surfaced as a banner/toast. Action is an optional
/// link; Body stays one readable line.</summary>
public record Notice(string Title, string Body, string? Action = null);
