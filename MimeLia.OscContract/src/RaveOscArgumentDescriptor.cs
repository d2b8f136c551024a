namespace MimeLia.OscContract;

/// <summary>
/// One argument of a field: its name, wire kind and, where it has one, the unavailable sentinel
/// (kept as a string) and what that sentinel means; both are null for a field with no sentinel.
/// </summary>
public sealed record RaveOscArgumentDescriptor(
    string Name,
    RaveOscArgumentType Type,
    string? UnavailableValue,
    string? UnavailableMeaning);
