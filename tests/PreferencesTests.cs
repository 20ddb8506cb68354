/*
 * Checks Preferences, which reads Wayfinder.ini from a folder as quality, resolution, frame cap,
 * adaptive, window mode and Aurora lines, and keeps the first five as indexes in Value. Load
 * writes the given lines and builds a fresh instance. OnTier sets PC figures to force a hardware
 * tier, from which Tier, Cap, Description and Options resolve any Auto choice.
 */
using System;
using System.IO;
using Xunit;

// Auto resolutions depend on the screen: the README's test command gives Xvfb a 1366 x 768 one.
public class PreferencesTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "preferences-" + Guid.NewGuid().ToString("N"));

    public PreferencesTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    Preferences Load(params string[] lines)
    {
        File.WriteAllLines(Path.Combine(folder, "Wayfinder.ini"), lines);
        return new Preferences(folder);
    }

    // Machine's figures for tiers 1 to 3.
    static Preferences OnTier(Preferences preferences, int tier)
    {
        preferences.PC.Ram = 16384;
        // With Ram 16384, tier 1 gets 1024 Video, below 2048; tier 2 gets 4096, below 6144; tier 3
        // gets 8192; index 0 is unused.
        preferences.PC.Video = new ulong[] { 0, 1024, 4096, 8192 }[tier];
        return preferences;
    }

    [Fact]
    public void LoadingFallsBackOnAutoAndKeepsMissingDefaults()
    {
        Assert.Equal(new[] { 0, 0, 0, 0, 0 }, new Preferences(folder).Value);
        Preferences loaded = Load("Ultra", "1600 x 900", "");
        // Unknown Ultra and the blank line fall back to index 0, 1600 x 900 is index 3, and
        // missing lines stay 0.
        Assert.Equal(new[] { 0, 3, 0, 0, 0 }, loaded.Value);
        Assert.False(loaded.Aurora);
        Assert.True(Load("High", "Auto", "144", "Off", "Windowed", "Aurora=On").Aurora);
        // Aurora matches only the exact text Aurora=On, and a blank sixth line pushing it to the
        // seventh hides it.
        Assert.False(Load("High", "Auto", "144", "Off", "Windowed", "Aurora=on").Aurora);
        Assert.False(Load("High", "Auto", "144", "Off", "Windowed", "", "Aurora=On").Aurora);
    }

    [Fact]
    public void SaveWritesWhatLoadingReadsBack()
    {
        Preferences saved = new Preferences(Path.Combine(folder, "new"));
        // Index 2 is Balanced, 5 is 2560 x 1440, 6 is 144, and 1 is Off and Windowed.
        saved.Value[0] = 2; saved.Value[1] = 5; saved.Value[2] = 6; saved.Value[3] = 1; saved.Value[4] = 1;
        saved.Aurora = true;
        saved.Save();

        Assert.Equal(new[] { "Balanced", "2560 x 1440", "144", "Off", "Windowed", "Aurora=On" },
            File.ReadAllLines(Path.Combine(folder, "new", "Wayfinder.ini")));
        Preferences loaded = new Preferences(Path.Combine(folder, "new"));
        Assert.Equal(saved.Value, loaded.Value);
        Assert.True(loaded.Aurora);
    }

    [Fact]
    public void AutoFollowsTheMachineAndTheScreen()
    {
        Preferences auto = OnTier(Load(), 3);
        // Tier 3 with Auto quality gives a 90 cap and describes quality as High.
        Assert.Equal(3, auto.Tier);
        Assert.Equal(90, auto.Cap);
        Assert.Equal("Auto   /   High", auto.Description(0));
        // 1920 and 1600 are too tall for the screen.
        Assert.Equal("Auto   /   1280 x 720", auto.Description(1));
        Assert.Equal("Auto   /   90", auto.Description(2));
        Assert.Equal("On", auto.Description(3));

        Assert.Equal(30, OnTier(Load(), 1).Cap);
        Assert.Equal(60, OnTier(Load(), 2).Cap);
        Assert.Equal("Auto   /   1280 x 720", OnTier(Load(), 1).Description(1));
    }

    [Fact]
    public void ExplicitChoicesOverrideTheMachine()
    {
        Preferences chosen = OnTier(Load("Lite", "2560 x 1440", "Auto", "On", "Windowed"), 3);
        // Lite forces Tier 1 despite tier 3 hardware, so the Auto cap falls to 30.
        Assert.Equal(1, chosen.Tier);
        Assert.Equal(30, chosen.Cap);
        Assert.Equal("Lite", chosen.Description(0));
        // An explicit resolution is shown even when it is larger than the screen.
        Assert.Equal("2560 x 1440", chosen.Description(1));
        Assert.Equal("Auto   /   30", chosen.Description(2));
        Assert.Equal("Windowed", chosen.Description(4));
        Assert.Equal(120, OnTier(Load("Auto", "Auto", "120"), 1).Cap);
    }

    [Fact]
    public void OptionsPassTheResolvedValues()
    {
        // Auto quality passes through as Auto, the Auto cap as 0, default adaptive as 1 and
        // default mode as fullscreen, with the resolution resolved to 1280 x 720.
        Assert.Equal(" -RiftQuality=Auto -RiftFPS=0 -RiftAdaptive=1 -d3d11 -ResX=1280 -ResY=720 -fullscreen",
            OnTier(Load(), 3).Options());
        Assert.Equal(" -RiftQuality=High -RiftFPS=45 -RiftAdaptive=0 -d3d11 -ResX=960 -ResY=540 -windowed",
            Load("High", "960 x 540", "45", "Off", "Windowed").Options());
    }

    [Fact]
    public void LaunchAddsAuroraToCampaignsOnlyOnce()
    {
        Preferences aurora = Load("Lite", "960 x 540", "30", "On", "Fullscreen", "Aurora=On");
        string options = aurora.Options();
        // The second argument appends Options and the third lets -RiftAurora follow; a command
        // already holding -RiftAurora does not get it twice, and Aurora=Off adds nothing.
        Assert.Equal("-NinthBell -RiftSlot=0" + options + " -RiftAurora", aurora.Launch("-NinthBell -RiftSlot=0", true, true));
        Assert.Equal("-NinthBell -RiftAurora", aurora.Launch("-NinthBell -RiftAurora", false, true, true));
        Assert.Equal("-RiftwildOnline" + options, aurora.Launch("-RiftwildOnline", true, false));
        Assert.Equal("-NinthBell", Load("Lite", "960 x 540", "30", "On", "Fullscreen", "Aurora=Off").Launch("-NinthBell", false, true));
    }
}
