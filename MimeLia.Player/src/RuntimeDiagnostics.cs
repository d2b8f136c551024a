using System.Text.Json;

namespace MimeLia.Player;

/// <summary>
/// Structured diagnostics: one JSON object per line on standard error.
/// </summary>
internal static class RuntimeDiagnostics
{
    /// <summary>Messages longer than this are cut so one event stays one readable line.</summary>
    private const int MaxLoggedTextLength = 240;

    private static readonly Lock s_writeLock = new();

    /// <summary>
    /// Writes <c>{"event":…,"time":…}</c> followed by the public properties of
    /// <paramref name="fields"/> (usually an anonymous object) as one line.
    /// </summary>
    public static void Write(string eventName, object fields)
    {
        ArgumentNullException.ThrowIfNull(eventName);
        ArgumentNullException.ThrowIfNull(fields);

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("event", eventName);
            writer.WriteString("time", DateTimeOffset.UtcNow);
            // The fields are flattened into the event object rather than nested under a key.
            foreach (var property in JsonSerializer.SerializeToElement(fields, fields.GetType()).EnumerateObject())
                property.WriteTo(writer);
            writer.WriteEndObject();
        }

        var line = System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        // Events from different threads never interleave within a line.
        using var _ = s_writeLock.EnterScope();
        Console.Error.WriteLine(line);
    }

    /// <summary>
    /// Shortens <paramref name="text"/> to at most 240 characters, marking a cut with "…";
    /// shorter text is returned as it is.
    /// </summary>
    public static string TruncateForLog(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.Length <= MaxLoggedTextLength
            ? text
            : string.Concat(text.AsSpan(0, MaxLoggedTextLength - 1), "…");
    }
}
