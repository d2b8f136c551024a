namespace MimeLia.OscContract;

/// <summary>
/// One published field: its address (a template with {deviceNumber} for per-player fields), short
/// name, description and ordered argument list.
/// </summary>
public sealed record RaveOscFieldDescriptor(
    string Address,
    string Name,
    string Description,
    IReadOnlyList<RaveOscArgumentDescriptor> Arguments);
