using Xunit;

namespace MimeLia.Tests;

/// <summary>
/// Tests that drive the CoreAudio stand-in set its process-wide environment variables, so they run
/// one at a time and apart from every other test.
/// </summary>
[CollectionDefinition("CoreAudio", DisableParallelization = true)]
public sealed class CoreAudioCollection;
