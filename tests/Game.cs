// Starts the host once for the whole run (the stand-in world, the backpack stand-in and the plug-in loaded as the
// loader loads it); every test class joins the one collection, so tests run one at a time.
using System;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameFixture
{
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "EldeBex.Tests." + Guid.NewGuid().ToString("N"));

    public GameFixture()
    {
        Directory.CreateDirectory(ConfigPath);
        Paths.SetConfigPath(ConfigPath);
        Host.Start(Array.Empty<string>());
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}
