namespace AllaVio.Core;

// Tells real work apart from a call left running with nothing happening.
public record RealWorkRule(bool On, int FlagMinutes = 15, bool Check = true);
