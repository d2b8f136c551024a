using System.Globalization;

namespace MimeLia.OscContract;

/// <summary>
/// One typed argument value of a message, in the contract's three wire kinds.
/// </summary>
public readonly struct RaveOscArgument
{
    private readonly int _wholeNumber;
    private readonly float _fractionalNumber;
    private readonly string? _text;

    private RaveOscArgument(RaveOscArgumentType type, int wholeNumber, float fractionalNumber, string? text)
    {
        Type = type;
        _wholeNumber = wholeNumber;
        _fractionalNumber = fractionalNumber;
        _text = text;
    }

    public RaveOscArgumentType Type { get; }

    public static RaveOscArgument WholeNumber(int value) => new(RaveOscArgumentType.WholeNumber, value, 0f, null);

    public static RaveOscArgument FractionalNumber(float value) => new(RaveOscArgumentType.FractionalNumber, 0, value, null);

    public static RaveOscArgument Text(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(RaveOscArgumentType.Text, 0, 0f, value);
    }

    /// <summary>
    /// Each getter throws when the argument holds another kind, so a caller never reads a default
    /// value as if it had been sent.
    /// </summary>
    public int GetWholeNumber() => Type == RaveOscArgumentType.WholeNumber ? _wholeNumber : throw WrongType(RaveOscArgumentType.WholeNumber);

    public float GetFractionalNumber() => Type == RaveOscArgumentType.FractionalNumber ? _fractionalNumber : throw WrongType(RaveOscArgumentType.FractionalNumber);

    public string GetText() => Type == RaveOscArgumentType.Text ? _text! : throw WrongType(RaveOscArgumentType.Text);

    private InvalidOperationException WrongType(RaveOscArgumentType requested) =>
        new(string.Create(CultureInfo.InvariantCulture, $"The argument is {Type}, not {requested}."));
}
