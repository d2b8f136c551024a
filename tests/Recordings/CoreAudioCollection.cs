using System.Runtime.InteropServices;
using Xunit;

namespace MimeLia.Tests;

/// <summary>
/// Tests that drive the CoreAudio stand-in set its process-wide environment variables, so they run
/// one at a time and apart from every other test.
/// </summary>
[CollectionDefinition("CoreAudio", DisableParallelization = true)]
public sealed partial class CoreAudioCollection
{
    /// <summary>
    /// Sets a variable for this process and for the C library too: the stand-in reads it through
    /// getenv, which the runtime's own copy of the environment does not reach.
    /// </summary>
    public static void SetEnvironment(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        _ = value is null ? UnsetNative(name) : SetNative(name, value, 1);
    }

    [LibraryImport("libc", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int SetNative(string name, string value, int overwrite);

    [LibraryImport("libc", EntryPoint = "unsetenv", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int UnsetNative(string name);
}
