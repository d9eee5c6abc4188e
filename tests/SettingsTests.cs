using BoneLib.BoneMenu;
using MelonLoader;
using SandevistanFX;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void FirstStartRegistersEverySettingWithItsDefault()
    {
        using var game = new Game();

        Assert.IsType<Main>(game.Mod);
        var lines = File.ReadAllLines(game.Prefs);
        Assert.Equal("[SandevistanFX]", lines[0]);
        Assert.Equal(25, lines.Length);
        Assert.Contains("ConfigVersion = 3", lines);
        Assert.Contains("GradeColor = #3DFF73", lines);
        Assert.Contains("AfterimageMaxCount = 50", lines);
        Assert.Contains("Loaded. Hit slow-mo", game.Log);
    }
}
