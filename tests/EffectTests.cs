/*
 * Tests the colour grade, the tint and glow quads placed in front of the camera. Each test sets
 * the time scale and intensity, steps frames and reads the quads back with Quad and Shown. The
 * tests cover the trigger, fades, camera choice, player material queues and error logging.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Xunit;

public class EffectTests
{
    [Fact]
    public void SlowMotionTurnsTheGradeOnAndOff()
    {
        using var game = new Game();
        game.Enter();
        game.Frames(2);
        Assert.False(game.Shown(game.Quad("Tint")));

        game.SlowMo(true);
        game.Frames(2);
        Assert.True(game.Shown(game.Quad("Tint")));

        game.SlowMo(false);
        game.Frames(2);
        Assert.False(game.Shown(game.Quad("Tint")));
    }

    [Fact]
    public void TriggerFollowsTheTimeScaleAndTheGamesIntensity()
    {
        foreach (var anySlowdown in new[] { false, true })
        {
            using var game = new Game("TriggerOnAnyTimeSlowdown = " + anySlowdown);
            game.Enter();
            // The cases run in order on one game. A 0.3 time scale at intensity 1 triggers only
            // with the any-slowdown setting, and intensity 1.02 triggers even at 0.99. Time scales
            // of 0.995 and 0.001 stay off despite intensity 1.5.
            foreach (var (scale, intensity, on) in new[] { (0.3f, 1f, anySlowdown), (0.99f, 1.02f, true), (0.995f, 1.5f, false), (0.001f, 1.5f, false) })
            {
                // Both values are set directly because SlowMo only knows the pairs 0.3 with 1.5
                // and 1 with 1.
                Time.timeScale = scale;
                TimeManager.cur_intensity = intensity;
                game.Frames(2);
                Assert.Equal(on, game.Shown(game.Quad("Tint")));
            }
        }
    }

    [Fact]
    public void FadesFollowTheirTimesButDisablingOrLosingTheRigCutsAtOnce()
    {
        using var game = new Game("FadeInTime = 1", "FadeOutTime = 100");
        game.Enter();
        game.SlowMo(true);
        game.Frames(3);
        Assert.True(game.Shown(game.Quad("Tint")));
        // After three 15 ms frames of a fade-in time of 1, red is expected still above 0.85, short
        // of the 0.467 it has at full strength.
        Assert.True(game.Quad("Tint")!.sharedMaterials[0].GetColor("_BaseColor").r > 0.85f);

        game.SlowMo(false);
        // A fade-out time of 100 keeps the grade visible two frames after slow motion ends.
        game.Frames(2);
        Assert.True(game.Shown(game.Quad("Tint")));

        var enabled = game.Element<BoolElement>("Sandevistan FX", "Enabled");
        // Turning the mod off must hide the grade at once despite the long fade-out.
        enabled.Press();
        game.Frames();
        Assert.False(game.Shown(game.Quad("Tint")));

        enabled.Press();
        game.SlowMo(true);
        game.Frames(2);
        Player.RigManager = null;
        game.Frames();
        Assert.False(game.Shown(game.Quad("Tint")));
    }

    [Fact]
    public void GradeSitsPastTheNearPlaneAndTintsTowardTheColour()
    {
        using var game = new Game();
        var scene = game.Enter();
        scene.Camera.nearClipPlane = 0.05f;
        game.SlowMo(true);
        game.Frames(2);

        var tint = game.Quad("Tint")!;
        var glow = game.Quad("Glow")!;
        Assert.Same(scene.Camera.transform, tint.transform.parent!.parent);
        // The quad holder sits at 0.1, beyond the 0.05 near plane, so it is not clipped.
        Assert.Equal(0.1f, tint.transform.parent.localPosition.z, 4);
        Assert.Equal(0, tint.gameObject.layer);
        Assert.Null(tint.GetComponent<Collider>());
        // The values 0.467 and 0.616 lie 70% of the way from 1 toward 0.239 and 0.451, channels of
        // the default grade colour #3DFF73. The glow carries that colour itself at alpha 0.1.
        Assert.Equal("RGBA(0.467, 1.000, 0.616, 1.000)", tint.sharedMaterials[0].GetColor("_BaseColor").ToString());
        Assert.Equal("RGBA(0.239, 1.000, 0.451, 0.100)", glow.sharedMaterials[0].GetColor("_BaseColor").ToString());
        // Higher queues draw later, so the glow draws over the tint.
        Assert.Equal(new[] { 3990 }, Game.Queues(tint));
        Assert.Equal(new[] { 3991 }, Game.Queues(glow));
    }

    [Fact]
    public void GradeFollowsTheCameraThePlayerSeesThrough()
    {
        using var game = new Game();
        var scene = game.Enter();
        var spectator = PlayerScene.Make("Spectator", null, new Vector3(5f, 5f, 5f)).AddComponent<Camera>();
        spectator.cullingMask = 1 << 5;
        // Although the spectator is Camera.main, the quads must stay on the enabled player camera,
        // and the render-texture mirror camera is not picked either.
        Camera.main = spectator;
        scene.Camera.transform.localPosition = new Vector3(0f, 0f, 0.1f);
        PlayerScene.Make("Mirror", scene.Head, scene.Head.position).AddComponent<Camera>().targetTexture = new RenderTexture(64, 64, 0);
        game.SlowMo(true);
        game.Frames(2);
        Assert.Same(scene.Camera.transform, game.Quad("Tint")!.transform.parent!.parent);

        scene.Camera.enabled = false;
        game.Frames(2);
        // With the player camera off, the quads move to the spectator and take layer 5, the only
        // layer in its culling mask, so that camera draws them.
        Assert.Same(spectator.transform, game.Quad("Tint")!.transform.parent!.parent);
        Assert.Equal(5, game.Quad("Tint")!.gameObject.layer);
        Assert.True(game.Shown(game.Quad("Tint")));

        spectator.enabled = false;
        game.Frames(2);
        Assert.False(game.Shown(game.Quad("Tint")));
        // Dispose only clears Camera.main, so the spectator is destroyed here.
        UnityEngine.Object.Destroy(spectator.gameObject);
    }

    [Fact]
    public void PlayerKeepsItsColoursWhileTheEffectIsOn()
    {
        using var game = new Game();
        var scene = game.Enter();
        var original = scene.Body.sharedMaterials[0];
        game.SlowMo(true);
        game.Frames(2);

        Assert.Equal(new[] { 4400, 4490 }, Game.Queues(scene.Body));
        Assert.Equal(new[] { 4600 }, Game.Queues(scene.Visor));
        Assert.Equal(new[] { 4400 }, Game.Queues(scene.PistolMesh));
        Assert.Equal(new[] { 4400 }, Game.Queues(scene.KnifeMesh));
        Assert.Equal(new[] { 2000 }, Game.Queues(scene.NpcMesh));
        Assert.Equal(new[] { 3990 }, Game.Queues(game.Quad("Tint")!));
        var clone = scene.Body.sharedMaterials[0];
        Assert.Equal("Skin [SandevistanFX]", clone.name);

        game.SlowMo(false);
        game.Frames(2);
        Assert.Same(original, scene.Body.sharedMaterials[0]);
        Assert.Equal(new[] { 2000, 2450 }, Game.Queues(scene.Body));
        // Unity's overloaded == reports a destroyed object as null, so this checks that the clone
        // was destroyed on restore.
        Assert.True(clone == null);
    }

    [Fact]
    public void OnlyNearbyPlayerGearIsKeptAndQueuesMapIntoThePlayerRange()
    {
        using var game = new Game();
        var scene = game.Enter();
        scene.Body.sharedMaterials = new[] { PlayerScene.Mat("Unset", -1), PlayerScene.Mat("Overlay", 6000) };
        // The crate stands far off at z 4.5, so even while held its queue must stay 2000, and a
        // grabbed NPC is likewise left alone.
        var crate = PlayerScene.Make("Crate", null, new Vector3(0f, 1.7f, 4.5f)).AddComponent<MarrowEntity>();
        var crateMesh = PlayerScene.MeshPart("Crate Mesh", crate.transform, crate.transform.position, 2000);
        Hooking.Grab(crate.gameObject, scene.LeftHand);
        game.SlowMo(true);
        game.Frames(2);
        // An unset queue of -1 and an overlay queue of 6000 are expected to land at 4400 and 5000.
        Assert.Equal(new[] { 4400, 5000 }, Game.Queues(scene.Body));
        Assert.Equal(new[] { 2000 }, Game.Queues(crateMesh));

        Hooking.Grab(scene.Npc.gameObject, scene.LeftHand);
        game.Frames(2);
        Assert.Equal(new[] { 2000 }, Game.Queues(scene.NpcMesh));

        game.Element<BoolElement>("Sandevistan FX", "Color Grade", "Keep Player Colors").Press();
        Thread.Sleep(300);
        game.Frames(2);
        Assert.Equal(new[] { -1, 6000 }, Game.Queues(scene.Body));
        Hooking.Release(scene.LeftHand);
        UnityEngine.Object.Destroy(crate.gameObject);
    }

    [Fact]
    public void FrameErrorsAreLoggedThreeTimesThenOnceThenNoMore()
    {
        using var game = new Game();
        game.Enter();
        // A bare Hand makes the afterimages fail. Over eight frames the full error is logged three
        // times, then one notice, while the grade keeps running.
        Player.LeftHand = new Hand();
        game.SlowMo(true);
        game.Frames(8);

        var lines = game.Log.Split('\n');
        Assert.Equal(3, lines.Count(l => l.Contains("[Error] Afterimages failed: System.NullReferenceException")));
        Assert.Single(lines, l => l.Contains("[Error] Afterimages keeps failing; further errors from it are hidden."));
        Assert.True(game.Shown(game.Quad("Tint")));
    }
}
