using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Settings and the stand-ins hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh start of the game with the mod: a preferences file of its own, the loader starting Main,
/// and the player's scene on request. Fades and the activation flash are off by default so that
/// results do not depend on timing.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>The game's shaders exist before any mod starts.</summary>
    static Game()
    {
        _ = new Shader("Universal Render Pipeline/Unlit");
        _ = new Shader("UI/Default");
    }

    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;
    public readonly string Prefs = Path.Combine(Path.GetTempPath(), "sfx-" + Guid.NewGuid() + ".cfg");
    public readonly MelonMod Mod;
    public PlayerScene Scene = null!;

    /// <summary>Starts with the given "Name = value" lines in the file, after the defaults above.</summary>
    public Game(params string[] settings) : this(true, settings)
    {
    }

    public Game(bool menu, string[] settings, bool withDefaults = true)
    {
        MelonPreferences.FilePath = Prefs;
        if (withDefaults)
        {
            settings = new[] { "ConfigVersion = 3", "FadeInTime = 0", "FadeOutTime = 0", "ActivationFlash = 0", "AfterimageLifetime = 10" }
                .Concat(settings).ToArray();
        }
        if (settings.Length > 0)
        {
            File.WriteAllLines(Prefs, settings.Prepend("[SandevistanFX]"));
        }
        Console.SetOut(_log);
        Time.timeScale = 1f;
        TimeManager.cur_intensity = 1f;
        Page.Root = menu ? new Page("Root", Color.white) : null;
        Mod = Loader.Start("SandevistanFX");
    }

    public string Log => _log.ToString();

    public PlayerScene Enter()
    {
        Scene = new PlayerScene();
        Scene.Enter();
        return Scene;
    }

    public void SlowMo(bool on)
    {
        Time.timeScale = on ? 0.3f : 1f;
        TimeManager.cur_intensity = on ? 1.5f : 1f;
    }

    public void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Thread.Sleep(15);
            Loader.Frame(Mod);
        }
    }

    /// <summary>Frames in which the whole player moves by the given step.</summary>
    public void Walk(int frames, float step = 0.1f)
    {
        for (int i = 0; i < frames; i++)
        {
            Scene.Rig.transform.position = Scene.Rig.transform.position + new Vector3(step, 0f, 0f);
            Frames();
        }
    }

    public MeshRenderer? Quad(string name)
        => Resources.FindObjectsOfTypeAll<MeshRenderer>().FirstOrDefault(r => r.name == "[SandevistanFX] " + name);

    public bool Shown(MeshRenderer? quad) => quad != null && quad.enabled && quad.gameObject.activeInHierarchy;

    public GameObject[] Ghosts()
        => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "[SandevistanFX] Afterimage" && g.activeInHierarchy).ToArray();

    public static int[] Queues(Renderer renderer) => renderer.sharedMaterials.Select(m => m.renderQueue).ToArray();

    public T Element<T>(params string[] path) where T : Element
    {
        var page = Page.Root!;
        foreach (var name in path.SkipLast(1))
        {
            page = page.Elements.OfType<Page>().Single(p => p.ElementName == name);
        }
        return page.Elements.OfType<T>().Single(e => e.ElementName == path[^1]);
    }

    public void Dispose()
    {
        Hooking.UnloadLevel();
        if (Scene != null)
        {
            Object.Destroy(Scene.Rig.gameObject);
            Object.Destroy(Scene.Npc.gameObject);
        }
        Camera.main = null;
        Player.RigManager = null;
        Player.Head = null;
        Console.SetOut(_console);
        File.Delete(Prefs);
    }
}
