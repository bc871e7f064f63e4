using System.Text.Json.Serialization;

namespace AllaVio.Core;

// Tells real work apart from a call left running with nothing happening.
public record RealWorkRule([property: JsonPropertyName("confirmed")] bool On, [property: JsonPropertyName("flag")] int FlagMinutes = 15, [property: JsonPropertyName("active")] bool Check = true);
