using System.Windows.Media;

namespace AllaVio;

/// <summary>
/// One filled span on the day dial.
///
/// <para><paramref name="Round"/> controls the endpoint shape: rounded
/// caps when true, flat caps otherwise. Endpoints are minutes past
/// midnight, not angles — conversion to angles happens in
/// <see cref="Dial"/>.</para>
/// </summary>
public record Arc(int From, int To, Brush Brush, bool Round = false);
