/*
 * Drives the BoneMenu page through Game.Element. Presses must change the running effect and write
 * the preferences file at once, shader and blend toggles must rebuild materials, and a missing
 * menu root must start quietly.
 */
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

public class MenuTests
{
    private static Material GhostMaterial(Game game)
        => game.Ghosts().Last().GetComponentInChildren<SkinnedMeshRenderer>(true)!.sharedMaterials[0];

    [Fact]
    public void PressingElementsRunsTheModAndSavesAtOnce()
    {
        using var game = new Game();
        game.Enter();
        game.Frames(2);
        Assert.False(game.Shown(game.Quad("Tint")));

        game.Element<BoolElement>("Sandevistan FX", "Preview (force on)").Press();
        game.Frames(2);
        Assert.True(game.Shown(game.Quad("Tint")));

        var strength = game.Element<FloatElement>("Sandevistan FX", "Color Grade", "Strength");
        strength.Decrease();
        // The file is read without restarting, and Invariant keeps the decimal point independent
        // of the culture.
        Assert.Contains(FormattableString.Invariant($"GradeStrength = {strength.Value}"), File.ReadAllLines(game.Prefs));
        Assert.Equal(0.65f, strength.Value, 3);
    }

    [Fact]
    public void ShaderAndBlendElementsRebuildTheMaterials()
    {
        using var game = new Game("AfterimageInterval = 0");
        game.Enter();
        game.Element<BoolElement>("Sandevistan FX", "Preview (force on)").Press();
        game.Walk(3);
        int dstBlend = Shader.PropertyToID("_DstBlend");
        // In Unity's BlendMode, 10 is OneMinusSrcAlpha and 1 is One, so the additive toggle is
        // expected to switch the ghost material to additive blending.
        Assert.Equal(10f, GhostMaterial(game).GetFloat(dstBlend));
        Assert.Equal("Universal Render Pipeline/Unlit", game.Quad("Tint")!.sharedMaterials[0].shader.name);

        game.Element<BoolElement>("Sandevistan FX", "Afterimages", "Glowing (Additive)").Press();
        game.Walk(3);
        Assert.Equal(1f, GhostMaterial(game).GetFloat(dstBlend));

        game.Element<BoolElement>("Sandevistan FX", "Color Grade", "Use Fallback Shader").Press();
        game.Frames(2);
        var tint = game.Quad("Tint")!.sharedMaterials[0];
        Assert.Equal("UI/Default", tint.shader.name);
        Assert.Equal(0.7f * 0.45f, tint.GetColor("_BaseColor").a, 3);
        // With the fallback shader the glow quad is expected to be hidden.
        Assert.False(game.Shown(game.Quad("Glow")));
    }

    [Fact]
    public void NoMenuRootSkipsThePage()
    {
        // Passing menu false leaves Page.Root null, so the mod must skip its page without logging
        // a failure.
        using var game = new Game(false, Array.Empty<string>());

        Assert.Null(Page.Root);
        Assert.DoesNotContain("BoneMenu page could not be created", game.Log);
    }
}
