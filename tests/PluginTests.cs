using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in and the game share static state, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwampCapes.Tests;

public class PluginTests
{
    // BepInEx starts a plug-in once, so the whole run shares one start, reading this cfg file.
    private static readonly Lazy<Plugin> started = new(() =>
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "SwampCapes.cfg"), "[Appearance]\nGuckGlowStrength = 2\n");
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    });

    [Fact]
    public void SettingsComeFromTheCfgFileElseTheirDefault()
    {
        _ = started.Value;
        Assert.Equal(2f, Plugin.GuckGlowStrength.Value);
        Assert.Equal(1f, Plugin.LeechGlowStrength.Value);
    }
}
