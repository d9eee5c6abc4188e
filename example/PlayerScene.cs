// The host's part of the example, also used by the tests: finds the mod the way the loader does,
// and builds the player's scene in the stand-in engine as the game would have it.
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

public static class Loader
{
    /// <summary>Finds the mod's class through its MelonInfo attribute, creates it and starts it.</summary>
    public static MelonMod Start(string assemblyName)
    {
        var info = Assembly.Load(assemblyName).GetCustomAttribute<MelonInfoAttribute>()!;
        Console.WriteLine($"Loader: {info.Name} {info.Version} by {info.Author} ({info.SystemType.FullName})");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
        return mod;
    }

    /// <summary>One frame, as the loader calls it.</summary>
    public static void Frame(MelonMod mod)
    {
        mod.OnUpdate();
        mod.OnLateUpdate();
    }
}

/// <summary>
/// A rig with a head (the main camera on it), two hands and an avatar (a skinned body on three bones,
/// a visor under the head bone); a pistol in the right hand, a knife in the holster, an NPC nearby.
/// </summary>
public sealed class PlayerScene
{
    public readonly RigManager Rig;
    public readonly Transform Head;
    public readonly Camera Camera;
    public readonly Hand LeftHand, RightHand;
    public readonly Avatar Avatar;
    public readonly Transform Hips, HeadBone;
    public readonly SkinnedMeshRenderer Body;
    public readonly MeshRenderer Visor;
    public readonly MarrowEntity Pistol, Knife, Npc;
    public readonly MeshRenderer PistolMesh, KnifeMesh, NpcMesh;

    public PlayerScene()
    {
        Rig = Make("RigManager", null, new Vector3(0f, 0f, 0f)).AddComponent<RigManager>();
        Head = Make("Head", Rig.transform, new Vector3(0f, 1.7f, 0f)).transform;
        Camera = Make("Camera", Head, new Vector3(0f, 1.7f, 0f)).AddComponent<Camera>();
        Camera.nearClipPlane = 0.01f;
        LeftHand = Make("LeftHand", Rig.transform, new Vector3(-0.3f, 1.2f, 0.3f)).AddComponent<Hand>();
        RightHand = Make("RightHand", Rig.transform, new Vector3(0.3f, 1.2f, 0.3f)).AddComponent<Hand>();

        Avatar = Make("Avatar", Rig.transform, new Vector3(0f, 0f, 0f)).AddComponent<Avatar>();
        Rig.avatar = Avatar;
        Hips = Make("Hips", Avatar.transform, new Vector3(0f, 1f, 0f)).transform;
        var spine = Make("Spine", Hips, new Vector3(0f, 1.35f, 0f)).transform;
        HeadBone = Make("Head_Bone", spine, new Vector3(0f, 1.65f, 0f)).transform;
        Body = Make("Body", Avatar.transform, new Vector3(0f, 0f, 0f)).AddComponent<SkinnedMeshRenderer>();
        Body.sharedMesh = new Mesh { name = "Body", subMeshCount = 2, blendShapeCount = 1 };
        Body.bones = new[] { Hips, spine, HeadBone };
        Body.rootBone = Hips;
        Body.sharedMaterials = new[] { Mat("Skin", 2000), Mat("Suit", 2450) };
        Body.SetBlendShapeWeight(0, 40f);
        Visor = MeshPart("Visor", HeadBone, new Vector3(0f, 1.7f, 0.1f), 3000);

        Pistol = Make("Pistol", RightHand.transform, new Vector3(0.3f, 1.2f, 0.45f)).AddComponent<MarrowEntity>();
        PistolMesh = MeshPart("Pistol Mesh", Pistol.transform, Pistol.transform.position, 2000);
        var holster = Make("Holster", Rig.transform, new Vector3(0.25f, 0.9f, 0f)).AddComponent<InventorySlotReceiver>();
        Knife = Make("Knife", holster.transform, holster.transform.position).AddComponent<MarrowEntity>();
        KnifeMesh = MeshPart("Knife Mesh", Knife.transform, Knife.transform.position, 2000);
        holster._slottedWeapon = Knife;
        Npc = Make("NPC", null, new Vector3(1f, 0f, 1f)).AddComponent<MarrowEntity>();
        Make("Brain", Npc.transform, Npc.transform.position).AddComponent<AIBrain>();
        NpcMesh = MeshPart("NPC Mesh", Npc.transform, new Vector3(1f, 1f, 1f), 2000);
    }

    /// <summary>Hands the scene to BoneLib, loads the level and puts the pistol in the right hand.</summary>
    public void Enter()
    {
        Camera.main = Camera;
        Player.RigManager = Rig;
        Player.Head = Head;
        Player.LeftHand = LeftHand;
        Player.RightHand = RightHand;
        Hooking.LoadLevel(new LevelInfo("Example Level"));
        Hooking.Grab(Pistol.gameObject, RightHand);
    }

    public static GameObject Make(string name, Transform? parent, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = position;
        return go;
    }

    public static Material Mat(string name, int queue)
        => new(Shader.Find("Universal Render Pipeline/Unlit")!) { name = name, renderQueue = queue };

    public static MeshRenderer MeshPart(string name, Transform? parent, Vector3 position, int queue)
    {
        var go = Make(name, parent, position);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { Mat(name, queue) };
        return renderer;
    }
}
