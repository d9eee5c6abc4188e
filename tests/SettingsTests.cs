/*
 * Covers the preferences file: a first start with no file, migration of older config versions,
 * values read on start, and the hex forms GradeColor accepts.
 */
using BoneLib.BoneMenu;
using SandevistanFX;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void FirstStartRegistersEverySettingWithItsDefault()
    {
        // With no settings and no defaults no file exists before the mod starts, so all 25 lines,
        // a header plus 24 settings, come from registration.
        using var game = new Game(true, Array.Empty<string>(), withDefaults: false);

        Assert.IsType<Main>(game.Mod);
        var lines = File.ReadAllLines(game.Prefs);
        Assert.Equal("[SandevistanFX]", lines[0]);
        Assert.Equal(25, lines.Length);
        Assert.Contains("ConfigVersion = 3", lines);
        Assert.Contains("GradeColor = #3DFF73", lines);
        Assert.Contains("AfterimageMaxCount = 50", lines);
        Assert.Contains("Loaded. Hit slow-mo", game.Log);
    }

    [Fact]
    public void OlderFilesAreMigratedAndKeepTheirOtherValues()
    {
        string[] old = { "AfterimageHueSpeed = 0.9", "AfterimageMaxCount = 7", "AfterimageLifetime = 1",
            "AfterimageRevealDelay = 0.5", "AfterimageRevealDistance = 0.3", "GradeStrength = 0.4" };
        // Here kept counts the old lines still present apart from GradeStrength. Version 1 resets
        // all five others, version 2 resets only the two reveal settings and keeps three, and
        // version 3 keeps all five.
        foreach (var (version, kept) in new[] { (1, 0), (2, 3), (3, 5) })
        {
            using var game = new Game(true, old.Append("ConfigVersion = " + version).ToArray(), withDefaults: false);

            var lines = File.ReadAllLines(game.Prefs);
            Assert.Contains("ConfigVersion = 3", lines);
            Assert.Contains("GradeStrength = 0.4", lines);
            // The minus one removes GradeStrength, which every version keeps.
            Assert.Equal(kept, old.Count(lines.Contains) - 1);
            if (version == 1)
            {
                Assert.Contains("AfterimageHueSpeed = 0.2", lines);
                Assert.Contains("AfterimageMaxCount = 50", lines);
                Assert.Contains("AfterimageLifetime = 3", lines);
            }
            if (version < 3)
            {
                Assert.Contains("AfterimageRevealDelay = 0", lines);
                Assert.Contains("AfterimageRevealDistance = 0", lines);
            }
        }
    }

    [Fact]
    public void EditedValuesAreUsedOnTheNextStart()
    {
        // Strength 1 makes the tint exactly the grade colour, and #f80 expands to FF8800.
        using var game = new Game("GradeStrength = 1", "AfterimagesEnabled = False", "GradeColor = #f80");
        game.Enter();
        game.SlowMo(true);
        game.Walk(5);

        Assert.Equal(new Color(1f, 0x88 / 255f, 0f, 1f).ToString(), game.Quad("Tint")!.sharedMaterials[0].GetColor("_BaseColor").ToString());
        Assert.Empty(game.Ghosts());
    }

    [Fact]
    public void GradeColorTakesEveryHexFormAndFallsBackToGreen()
    {
        var green = new Color(0x3D / 255f, 1f, 0x73 / 255f, 1f);
        // Short forms, six digits without #, and eight digits are accepted, and the tint is
        // expected at alpha 1 even for 80 alpha. The five-digit text falls back with a single
        // warning.
        foreach (var (text, expected) in new[] { ("#f80", new Color(1f, 0x88 / 255f, 0f, 1f)), ("3DFF73", green),
                     ("#FF000080", new Color(1f, 0f, 0f, 1f)), ("#12345", new Color(0.24f, 1f, 0.45f, 1f)) })
        {
            using var game = new Game("GradeStrength = 1", "GradeColor = " + text);
            game.Enter();
            game.SlowMo(true);
            game.Frames(3);

            Assert.Equal(expected.ToString(), game.Quad("Tint")!.sharedMaterials[0].GetColor("_BaseColor").ToString());
            var warnings = game.Log.Split('\n').Count(l => l.Contains("isn't a valid hex color"));
            Assert.Equal(text == "#12345" ? 1 : 0, warnings);
        }
    }
}
