// Plays the loader and the game for the mod, and no more: starts the mod, builds the player's scene,
// runs frames in real time through normal time, slow motion and normal time again, then unloads the
// level, and prints what the mod left in the scene after each phase.
using System.Diagnostics;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;

// The game's shaders and the menu exist before mods start.
_ = new Shader("Universal Render Pipeline/Unlit");
_ = new Shader("UI/Default");
Page.Root = new Page("Root", Color.white);
var mod = Loader.Start("SandevistanFX");

var scene = new PlayerScene();
scene.Enter();

var clock = Stopwatch.StartNew();
Run("Normal time", 1.5f, 1f, 1f, moving: false);
Run("Slow motion (time scale 0.3, intensity 1.5), moving", 2f, 0.3f, 1.5f, moving: true);
Run("Normal time again", 1f, 1f, 1f, moving: false);
Hooking.UnloadLevel();
Report("Level unloaded");

// Frames at about 60 a second.
void Run(string phase, float seconds, float timeScale, float intensity, bool moving)
{
    Time.timeScale = timeScale;
    TimeManager.cur_intensity = intensity;
    var end = clock.Elapsed.TotalSeconds + seconds;
    while (clock.Elapsed.TotalSeconds < end)
    {
        if (moving)
        {
            // The player walks forward at 1 m/s and swings the hands.
            var t = (float)clock.Elapsed.TotalSeconds;
            scene.Rig.transform.position = scene.Rig.transform.position + new Vector3(0f, 0f, 1f / 60f);
            scene.LeftHand.transform.localPosition = new Vector3(-0.3f, 1.2f + 0.2f * MathF.Sin(6f * t), 0.3f);
            scene.RightHand.transform.localPosition = new Vector3(0.3f, 1.2f - 0.2f * MathF.Sin(6f * t), 0.3f);
        }
        Loader.Frame(mod);
        Thread.Sleep(16);
    }
    Report(phase);
}

void Report(string phase)
{
    Console.WriteLine($"--- {phase} ---");
    var grade = Resources.FindObjectsOfTypeAll<MeshRenderer>().Where(r => r.transform.parent?.name == "[SandevistanFX] Screen Grade").ToArray();
    Console.WriteLine(grade.Length == 0 ? "grade: none" : "grade: " + string.Join("; ", grade.Select(r =>
        $"{r.name} {(r.gameObject.activeInHierarchy && r.enabled ? "shown" : "hidden")} {r.sharedMaterials[0].GetColor("_BaseColor")}")));
    foreach (var renderer in new Renderer[] { scene.Body, scene.Visor, scene.PistolMesh, scene.KnifeMesh, scene.NpcMesh })
    {
        Console.WriteLine($"{renderer.name} queues: {string.Join(", ", renderer.sharedMaterials.Select(m => m.renderQueue))}");
    }
    var ghosts = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "[SandevistanFX] Afterimage" && g.activeInHierarchy).ToArray();
    var items = Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "[SandevistanFX] Afterimage Item" && g.activeInHierarchy);
    Console.WriteLine($"afterimages shown: {ghosts.Length} ghosts, {items} item parts");
    foreach (var ghost in ghosts.Take(4))
    {
        Console.WriteLine($"  ghost, hips at {ghost.transform.GetComponentsInChildren<Transform>(true)[1].position}: {ghost.GetComponentInChildren<Renderer>(true)!.sharedMaterials[0].GetColor("_BaseColor")}");
    }
}
