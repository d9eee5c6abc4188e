/*
 * Mod entry point: on initialization it stores the logger, loads settings, creates the controller
 * and forwards level, avatar, grab and release hooks to it. Late initialization warns when a
 * required companion assembly isn't loaded and then builds the in-game menu, catching any failure
 * so settings stay usable through the preferences file. Each frame Update and LateUpdate are
 * forwarded to the controller, and any exception is routed to FxLog so it never escapes the game's
 * callback.
 */
using BoneLib;
using MelonLoader;

[assembly: MelonInfo(typeof(SandevistanFX.Main), SandevistanFX.BuildInfo.Name, SandevistanFX.BuildInfo.Version, SandevistanFX.BuildInfo.Author)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace SandevistanFX;

/// <summary>
/// Mod entry point: hooks level, avatar and grab events and drives the controller from OnUpdate()/OnLateUpdate().
/// Settings live in MelonPreferences; the BoneMenu page is an optional convenience created in OnLateInitializeMelon().
/// </summary>
public sealed class Main : MelonMod
{
    /// <summary>
    /// Static so the static helper classes can log; it stays null until OnInitializeMelon runs,
    /// which is why callers use ?. or check it.
    /// </summary>
    internal static MelonLogger.Instance? Log { get; private set; }

    private SandevistanController? _controller;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        // Settings are loaded before the controller is built and before any hook is registered.
        Settings.Init();
        _controller = new SandevistanController();

        Hooking.OnLevelUnloaded += () => _controller.OnLevelUnloaded();
        Hooking.OnLevelLoaded += (info) => _controller.OnLevelLoaded();
        Hooking.OnSwitchAvatarPostfix += (avatar) => _controller.OnAvatarChanged();
        // Grab and release only ask the controller for a rescan rather than doing any work inside
        // the hook.
        Hooking.OnGrabObject += (go, hand) => _controller.RequestRescan();
        Hooking.OnReleaseObject += (hand) => _controller.RequestRescan();

        Log.Msg("Loaded. Hit slow-mo to go Sandevistan.");
    }

    public override void OnLateInitializeMelon()
    {
        // Only a warning is logged; the mod keeps loading without the assembly.
        if (!IsAssemblyLoaded("Quicksilver"))
        {
            Log?.Warning("Quicksilver isn't installed. SandevistanFX requires it so you can move at full speed during slow-mo: https://thunderstore.io/c/bonelab/p/Lakatrazz/Quicksilver/");
        }

        try
        {
            MenuSetup.Create(_controller!);
        }
        catch (Exception e)
        {
            Log?.Warning("BoneMenu page could not be created (settings still work through MelonPreferences.cfg): " + e.Message);
        }
    }

    private static bool IsAssemblyLoaded(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // The simple assembly name is compared case-insensitively, ignoring version and
            // culture.
            if (string.Equals(asm.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public override void OnUpdate()
    {
        // Frames that arrive before OnInitializeMelon has run are skipped.
        if (_controller == null)
        {
            return;
        }
        try
        {
            _controller.Update();
        }
        catch (Exception e)
        {
            FxLog.Error("Update", e);
        }
    }

    public override void OnLateUpdate()
    {
        if (_controller == null)
        {
            return;
        }
        try
        {
            _controller.LateUpdate();
        }
        catch (Exception e)
        {
            FxLog.Error("LateUpdate", e);
        }
    }
}
