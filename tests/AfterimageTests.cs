/*
 * Checks the afterimage ghosts end to end through the Game helper. Each test writes its settings,
 * enters the player scene, turns on slow motion and moves the rig with Walk. It then reads the
 * ghosts and item parts back by the names the mod gives them, counting only objects active in the
 * hierarchy.
 */
using BoneLib;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Xunit;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

public class AfterimageTests
{
    private static SkinnedMeshRenderer Skin(GameObject ghost) => ghost.GetComponentInChildren<SkinnedMeshRenderer>(true)!;

    private static GameObject[] ItemParts()
        => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "[SandevistanFX] Afterimage Item" && g.activeInHierarchy).ToArray();

    [Fact]
    public void MovingInSlowMotionLeavesRainbowGhostsThatHideWhenItEnds()
    {
        // Interval 0 lets every moving frame leave a ghost, hue speed 0 gives all ghosts one
        // colour, and a head hide radius of 0 keeps every head visible for the checks below.
        using var game = new Game("AfterimageInterval = 0", "AfterimageHueSpeed = 0", "AfterimageSaturation = 0.5",
            "AfterimageOpacity = 0.4", "AfterimageHeadHideRadius = 0");
        var scene = game.Enter();
        game.SlowMo(true);
        game.Frames();
        game.Walk(3);

        var ghosts = game.Ghosts();
        // Each Walk frame moves the rig 0.1 along x, so three frames leave ghosts whose first bone
        // sits at 0.1, 0.2 and 0.3. Sorting keeps the check independent of the order in which
        // Ghosts returns them.
        Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, ghosts.Select(g => MathF.Round(Skin(g).bones[0].position.x, 3)).OrderBy(x => x));
        foreach (var ghost in ghosts)
        {
            var skin = Skin(ghost);
            Assert.Same(scene.Body.sharedMesh, skin.sharedMesh);
            Assert.Equal(1.65f, skin.bones[2].position.y, 3);
            Assert.Equal(40f, skin.GetBlendShapeWeight(0));
            // Alpha matches the 0.4 opacity, and every ghost is expected to have this one colour
            // because the hue does not move.
            Assert.Equal("RGBA(1.000, 0.500, 0.500, 0.400)", skin.sharedMaterials[0].GetColor("_BaseColor").ToString());
            Assert.Equal(2, skin.sharedMaterials.Length);
            Assert.True(ghost.GetComponentInChildren<MeshRenderer>(true)!.enabled);
        }
        // Six is three ghosts with two item parts each.
        Assert.Equal(6, ItemParts().Length);

        // Fade-out time is 0 from the Game defaults, so one frame after slow motion ends the
        // ghosts and item parts are expected to be gone.
        game.SlowMo(false);
        game.Frames();
        Assert.Empty(game.Ghosts());
        Assert.Empty(ItemParts());
    }

    [Fact]
    public void GhostsSpawnOnlyOnMovementAndKeepToTheirCountAndLifetime()
    {
        using var game = new Game("AfterimageInterval = 0", "AfterimageMaxCount = 2", "AfterimageLifetime = 2");
        game.Enter();
        game.SlowMo(true);
        game.Frames(5);
        Assert.Empty(game.Ghosts());

        game.Walk(4);
        // Four moving frames would allow four ghosts at interval 0, but the maximum count of 2
        // caps them.
        Assert.Equal(2, game.Ghosts().Length);

        // Sleeping 2.5 s of real time passes the lifetime of 2, and the frame that follows is
        // expected to remove the ghosts.
        Thread.Sleep(2500);
        game.Frames();
        Assert.Empty(game.Ghosts());
    }

    [Fact]
    public void GhostsShowOnceThePlayerMovesOffAndHideTheirHeadNearTheEye()
    {
        using var game = new Game("AfterimageInterval = 60", "AfterimageRevealDistance = 0.5", "AfterimageHeadHideRadius = 0.45");
        game.Enter();
        game.SlowMo(true);
        game.Frames();
        // These steps take the rig to x 0.1, then 0.3 and 0.5. No ghost counts as active yet,
        // because the player has not moved the 0.5 reveal distance away from it.
        game.Walk(1);
        game.Walk(2, 0.2f);
        Assert.Empty(game.Ghosts());

        game.Walk(1, 0.2f);
        var ghost = Assert.Single(game.Ghosts());
        Assert.Equal(Vector3.one.ToString(), Skin(ghost).bones[2].localScale.ToString());
        Assert.True(ghost.GetComponentInChildren<MeshRenderer>(true)!.enabled);

        // Stepping back to x 0.4 is expected to bring the player within the 0.45 head hide radius.
        // The third bone scales to zero and the item renderer turns off, while the ghost itself
        // stays active.
        game.Walk(1, -0.3f);
        Assert.Equal(Vector3.zero.ToString(), Skin(ghost).bones[2].localScale.ToString());
        Assert.False(ghost.GetComponentInChildren<MeshRenderer>(true)!.enabled);
        Assert.Single(game.Ghosts());
    }

    [Fact]
    public void ProfileIsRebuiltWhenTheAvatarsMeshesOrBonesChange()
    {
        using var game = new Game("AfterimageInterval = 0");
        var scene = game.Enter();
        game.SlowMo(true);
        game.Frames();
        game.Walk(2);

        scene.Body.sharedMesh = new Mesh { name = "Other Body" };
        Thread.Sleep(600);
        game.Walk(2);
        Assert.Contains("Avatar meshes or bones changed; refreshing afterimages.", game.Log);

        // Destroying a bone must shrink the rebuilt profile, which the log reports with 2 bones,
        // and new ghosts must use the swapped mesh.
        Object.Destroy(scene.HeadBone.gameObject);
        game.Walk(3);
        Assert.Contains("Afterimage profile built: 1 skinned mesh(es) [Body], 0 static mesh(es), 2 bones", game.Log);
        Assert.NotEmpty(game.Ghosts());
        Assert.All(game.Ghosts(), g => Assert.Equal("Other Body", Skin(g).sharedMesh!.name));
    }

    [Fact]
    public void UnloadingTheLevelRestoresThePlayerAndDestroysEverythingTheModMade()
    {
        using var game = new Game("AfterimageInterval = 0");
        var scene = game.Enter();
        var original = scene.Body.sharedMaterials[0];
        game.SlowMo(true);
        game.Frames();
        game.Walk(3);
        Assert.NotEmpty(game.Ghosts());

        Hooking.UnloadLevel();
        Assert.Same(original, scene.Body.sharedMaterials[0]);
        // FindObjectsOfTypeAll also returns inactive objects, so hidden ghosts or parts would be
        // caught here as well.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name.Contains("SandevistanFX"));
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Material>(), o => o.name.Contains("SandevistanFX"));
    }

    [Fact]
    public void LevelLoadsAvatarSwitchesAndGrabsRescanThePlayer()
    {
        using var game = new Game("AfterimageInterval = 0");
        var first = game.Enter();
        game.SlowMo(true);
        game.Frames(2);

        // The grabbed sword's queue must change while it is held and return to 2000 after release.
        // Its mesh must also appear among the ghosts' item parts.
        var sword = PlayerScene.Make("Sword", null, new Vector3(-0.3f, 1.2f, 0.6f)).AddComponent<MarrowEntity>();
        var swordMesh = PlayerScene.MeshPart("Sword Mesh", sword.transform, sword.transform.position, 2000);
        Hooking.Grab(sword.gameObject, first.LeftHand);
        game.Walk(2);
        Assert.Equal(new[] { 4400 }, Game.Queues(swordMesh));
        Assert.Contains(ItemParts(), p => p.GetComponent<MeshFilter>()!.sharedMesh == swordMesh.GetComponent<MeshFilter>()!.sharedMesh);
        Hooking.Release(first.LeftHand);
        game.Frames();
        Assert.Equal(new[] { 2000 }, Game.Queues(swordMesh));
        Object.Destroy(sword.gameObject);

        var avatar = PlayerScene.Make("Avatar2", first.Rig.transform, new Vector3(0f, 0f, 0f)).AddComponent<Avatar>();
        var body = PlayerScene.Make("Body2", avatar.transform, new Vector3(0f, 0f, 0f)).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = "Body2" };
        body.bones = new[] { PlayerScene.Make("Root", avatar.transform, new Vector3(0f, 1f, 0f)).transform };
        body.sharedMaterials = new[] { PlayerScene.Mat("Skin2", 2000) };
        Object.Destroy(first.Avatar.gameObject);
        first.Rig.avatar = avatar;
        Hooking.SwitchAvatar(avatar);
        game.Walk(3);
        Assert.Contains("Afterimage profile built: 1 skinned mesh(es) [Body2]", game.Log);
        Assert.Equal(new[] { 4400 }, Game.Queues(body));

        var second = game.Enter();
        game.Frames();
        Assert.Same(second.Camera.transform, game.Quad("Tint")!.transform.parent!.parent);
        // Dispose destroys only the latest Scene's rig and NPC, so the first scene's are removed
        // here.
        Object.Destroy(first.Rig.gameObject);
        Object.Destroy(first.Npc.gameObject);
    }
}
