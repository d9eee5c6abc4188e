using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SandevistanFX;

/// <summary>
/// Builds the materials for the effect renderables: the game's URP Unlit shader with explicit blend, cull and
/// depth settings, or a UI/sprite fallback shader when URP Unlit isn't available or the fallback is forced.
/// </summary>
internal static class MaterialFactory
{
    private const string UrpUnlitName = "Universal Render Pipeline/Unlit";

    // URP blend, cull and depth-test values.
    private const float BlendZero = 0f;
    private const float BlendOne = 1f;
    private const float BlendDstColor = 2f;            // multiplies by the framebuffer color
    private const float BlendSrcAlpha = 5f;
    private const float BlendOneMinusSrcAlpha = 10f;

    private const float CullOff = 0f;
    private const float CullBack = 2f;                 // UnityEngine.Rendering.CullMode.Back
    private const float ZTestLessEqual = 4f;           // CompareFunction.LessEqual
    private const float ZTestAlways = 8f;              // CompareFunction.Always

    private static Shader? _urpUnlit;
    private static Shader? _fallback;
    private static float _nextSearch;
    private static bool _reported;
    private static bool _keywordsBroken;

    /// <summary>Counter raised by <see cref="BumpGeneration"/>.</summary>
    public static int Generation { get; private set; } = 1;

    /// <summary>
    /// Raised when material settings change so that holders of old materials can tell theirs are
    /// out of date and rebuild.
    /// </summary>
    public static void BumpGeneration() => Generation++;

    /// <summary>
    /// True when materials are built on the URP Unlit shader with free blend settings, i.e. the shader was found
    /// and the fallback isn't forced on while available.
    /// </summary>
    public static bool UsesFreeBlend
    {
        get
        {
            bool urp = FxMath.Alive(_urpUnlit);
            bool fallback = FxMath.Alive(_fallback);
            // Forcing the fallback has an effect only when a fallback shader was found; otherwise
            // URP Unlit stays in use.
            if (Settings.UseFallbackShader.Value && fallback)
            {
                return false;
            }
            return urp;
        }
    }

    private static readonly string[] FallbackNames = { "UI/Default", "Sprites/Default" };

    /// <summary>
    /// Lazily locates a shader: the game's URP Unlit first, then the first fallback that exists. Retries at most
    /// every three seconds while nothing is available.
    /// </summary>
    public static bool Ready()
    {
        // Once either shader is found no further search happens, even if the other one would
        // appear later.
        if (FxMath.Alive(_urpUnlit) || FxMath.Alive(_fallback))
        {
            return true;
        }

        float now = FxClock.Now;
        if (now < _nextSearch)
        {
            return false;
        }
        // Set before the search, because Resources.FindObjectsOfTypeAll is expensive and a miss
        // would otherwise rescan every frame.
        _nextSearch = now + 3f;

        _urpUnlit = FindShader(UrpUnlitName);
        _fallback = null;
        foreach (string name in FallbackNames)
        {
            _fallback = FindShader(name);
            if (_fallback != null)
            {
                break;
            }
        }

        bool ready = _urpUnlit != null || _fallback != null;
        // Reported only on the first search, so a later success after an early miss is not logged.
        if (!_reported)
        {
            _reported = true;
            if (ready)
            {
                Main.Log?.Msg("Using shader: " + (_urpUnlit != null ? UrpUnlitName : _fallback!.name)
                    + (_fallback != null ? " (fallback available: " + _fallback.name + ")" : ""));
            }
            else
            {
                Main.Log?.Warning("No usable unlit shader found yet; will keep looking.");
            }
        }
        return ready;
    }

    /// <summary>
    /// Creates a material for the effect renderables this mod builds.
    /// </summary>
    /// <param name="alwaysOnTop">
    /// Draw through geometry: <c>_ZTest = Always</c> on URP Unlit, <c>unity_GUIZTestMode = Always</c> on the fallback.
    /// </param>
    public static Material? Create(string name, BlendKind kind, Color color, int queue, bool cullOff,
        bool alwaysOnTop)
    {
        if (!Ready())
        {
            return null;
        }

        bool urp = UsesFreeBlend;
        // When free blend is off, the fallback is preferred and URP Unlit is used only if no
        // fallback exists; that material then gets none of the URP blend setup below.
        Shader? shader = urp ? _urpUnlit : (FxMath.Alive(_fallback) ? _fallback : _urpUnlit);
        if (!FxMath.Alive(shader))
        {
            return null;
        }

        var material = new Material(shader);
        material.name = "[SandevistanFX] " + name;
        // HideAndDontSave keeps the material out of scene saves and unloads; it lives until
        // Destroy is called.
        material.hideFlags = HideFlags.HideAndDontSave;

        if (urp)
        {
            float src, dst;
            switch (kind)
            {
                case BlendKind.Multiply:
                    // Multiplies the framebuffer by the source color.
                    src = BlendDstColor; dst = BlendZero; break;
                case BlendKind.Additive:
                    // Framebuffer + alpha * color.
                    src = BlendSrcAlpha; dst = BlendOne; break;
                default:
                    // Standard alpha translucency.
                    src = BlendSrcAlpha; dst = BlendOneMinusSrcAlpha; break;
            }

            // Surface 1 is transparent, and ZWrite 0 stops the overlays from hiding geometry drawn
            // after them.
            SetFloat(material, "_Surface", 1f);
            SetFloat(material, "_AlphaClip", 0f);
            SetFloat(material, "_ZWrite", 0f);
            SetFloat(material, "_Cull", cullOff ? CullOff : CullBack);
            SetFloat(material, "_SrcBlend", src);
            SetFloat(material, "_DstBlend", dst);
            // Alpha always blends One / OneMinusSrcAlpha whatever the colour blend mode is.
            SetFloat(material, "_SrcBlendAlpha", BlendOne);
            SetFloat(material, "_DstBlendAlpha", BlendOneMinusSrcAlpha);
            if (alwaysOnTop)
            {
                SetFloat(material, "_ZTest", ZTestAlways);
            }
            // The keywords have to match _Surface, or the shader variant may still draw the
            // material as opaque.
            ApplyTransparentKeywords(material);
        }
        else
        {
            // The fallback UI shaders take their depth test from unity_GUIZTestMode.
            SetFloat(material, "unity_GUIZTestMode", alwaysOnTop ? ZTestAlways : ZTestLessEqual);
        }

        // Set after the shader properties; the queue decides the draw order relative to the player
        // clones.
        material.renderQueue = queue;

        SetColor(material, color);
        return material;
    }

    public static void SetColor(Material? material, Color color)
    {
        if (material == null)
        {
            return;
        }
        material.SetColor("_BaseColor", color);
        // Both names are set because URP Unlit reads _BaseColor and the UI and sprite shaders read
        // _Color.
        material.SetColor("_Color", color);
    }

    public static void Destroy(Material? material)
    {
        if (FxMath.Alive(material))
        {
            Object.Destroy(material);
        }
    }

    private static void SetFloat(Material material, string property, float value)
        => material.SetFloat(Shader.PropertyToID(property), value);

    /// <summary>
    /// Sets the transparent-surface keywords (<c>_SURFACE_TYPE_TRANSPARENT</c> on, alpha test and premultiply off).
    /// A failure disables keyword setting for the session and never loses the material.
    /// </summary>
    private static void ApplyTransparentKeywords(Material material)
    {
        if (_keywordsBroken)
        {
            return;
        }
        try
        {
            SetKeywords(material);
        }
        catch (Exception e)
        {
            // After one failure, later materials skip keywords entirely instead of throwing again
            // and writing a warning each time.
            _keywordsBroken = true;
            Main.Log?.Warning("Couldn't set shader keywords (continuing without them): " + e.Message);
        }
    }

    /// <summary>
    /// Kept out of line so that a failure to bind the keyword calls is raised inside the try block
    /// in ApplyTransparentKeywords.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetKeywords(Material material)
    {
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
    }

    /// <summary>
    /// Shader.Find can miss shaders that are loaded, so loaded shaders are scanned as well.
    /// </summary>
    private static Shader? FindShader(string name)
    {
        Shader found = Shader.Find(name);
        if (FxMath.Alive(found))
        {
            return found;
        }

        foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>())
        {
            // Scans every loaded shader, so this is expensive; Ready limits it to once every three
            // seconds.
            if (shader != null && shader.name == name)
            {
                return shader;
            }
        }

        return null;
    }
}
