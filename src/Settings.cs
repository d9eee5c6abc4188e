/*
 * Registers the mod's preferences under one MelonLoader category and exposes each entry as a
 * static field that the rest of the mod reads. Init must run before any entry is read. It creates
 * every entry, then creates ConfigVersion, then calls Migrate, which rewrites chosen values in
 * older settings files and saves. Set writes one value and saves at once. GradeColorValue parses
 * the hex grade color only when its text changes, and falls back to a fixed green on bad input.
 */
using MelonLoader;
using UnityEngine;

namespace SandevistanFX
{
    internal static class Settings
    {
        private static MelonPreferences_Category _category;

        // Bump whenever existing installs should have settings rewritten with the current defaults.
        private const int CurrentConfigVersion = 3;
        /// <summary>
        /// These defaults are shared by entry creation and Migrate, so migrated values match those
        /// of a fresh install.
        /// </summary>
        public const float DefaultHueSpeed = 0.2f;
        public const int DefaultMaxCount = 50;
        public const float DefaultLifetime = 3f;
        public const int MaxCountLimit = 100;

        /// <summary>
        /// Version stamp of the settings file; its default of 0 marks a file that has not been
        /// migrated yet.
        /// </summary>
        public static MelonPreferences_Entry<int> ConfigVersion;
        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<bool> TriggerOnAnyTimeSlowdown;
        public static MelonPreferences_Entry<bool> UseFallbackShader;
        public static MelonPreferences_Entry<string> GradeColor;
        public static MelonPreferences_Entry<float> GradeStrength;
        public static MelonPreferences_Entry<float> GlowStrength;
        public static MelonPreferences_Entry<float> ActivationFlash;
        public static MelonPreferences_Entry<float> FadeInTime;
        public static MelonPreferences_Entry<float> FadeOutTime;
        public static MelonPreferences_Entry<bool> KeepPlayerColors;
        public static MelonPreferences_Entry<bool> AfterimagesEnabled;
        public static MelonPreferences_Entry<float> AfterimageInterval;
        public static MelonPreferences_Entry<float> AfterimageLifetime;
        public static MelonPreferences_Entry<float> AfterimageOpacity;
        public static MelonPreferences_Entry<float> AfterimageHueSpeed;
        public static MelonPreferences_Entry<float> AfterimageSaturation;
        public static MelonPreferences_Entry<float> AfterimageMinMove;
        public static MelonPreferences_Entry<float> AfterimageRevealDelay;
        public static MelonPreferences_Entry<float> AfterimageHeadHideRadius;
        public static MelonPreferences_Entry<float> AfterimageRevealDistance;
        public static MelonPreferences_Entry<int> AfterimageMaxCount;
        public static MelonPreferences_Entry<bool> AfterimageIncludeItems;
        public static MelonPreferences_Entry<bool> AfterimageAdditive;

        /// <summary>
        /// Last GradeColor text that was parsed; it starts as null, so the first read always
        /// parses.
        /// </summary>
        private static string _parsedColorSource;
        /// <summary>
        /// Cached parse result, starting as the same green used for invalid input.
        /// </summary>
        private static Color _parsedColor = new Color(0.24f, 1f, 0.45f, 1f);

        public static void Init()
        {
            // Category identifier and display name; the entries created below load any saved
            // values from it.
            _category = MelonPreferences.CreateCategory("SandevistanFX", "Sandevistan FX");

            Enabled = _category.CreateEntry("Enabled", true,
                description: "Master switch for the whole effect.");
            // Read by SlowMoDetector; when on, any time scale in its slowed range counts without
            // checking the game's slow-motion intensity.
            TriggerOnAnyTimeSlowdown = _category.CreateEntry("TriggerOnAnyTimeSlowdown", false,
                description: "Off: only BONELAB's slow-mo ability triggers the effect. On: any slowed time scale does (other slow-mo mods, Fusion, etc.).");
            UseFallbackShader = _category.CreateEntry("UseFallbackShader", false,
                description: "Troubleshooting: turn on if the green grade or afterimages never show up. Uses a simpler built-in shader (grade becomes a green wash).");
            GradeColor = _category.CreateEntry("GradeColor", "#3DFF73",
                description: "Hex color of the world grade.");
            // GradeStrength, GlowStrength and ActivationFlash are clamped to 0..1 by ScreenGrade
            // when used, not here.
            GradeStrength = _category.CreateEntry("GradeStrength", 0.7f,
                description: "0-1. How hard the world is pushed toward the grade color.");
            GlowStrength = _category.CreateEntry("GlowStrength", 0.1f,
                description: "0-1. Extra neon green light added on top of the grade.");
            ActivationFlash = _category.CreateEntry("ActivationFlash", 0.5f,
                description: "0-1. Brightness of the green flash when slow-mo kicks in.");
            // The controller divides each frame's time step by the fade time, and a value at or
            // below 0.0001 makes it snap instead of fade.
            FadeInTime = _category.CreateEntry("FadeInTime", 0.12f,
                description: "Seconds (real time) for the grade to fade in.");
            FadeOutTime = _category.CreateEntry("FadeOutTime", 0.15f,
                description: "Seconds (real time) for the grade to fade out. 0 = instant.");
            // Read by the controller on every scan; turning it off restores colors the shield has
            // already changed.
            KeepPlayerColors = _category.CreateEntry("KeepPlayerColors", true,
                description: "Keep your body, held weapons/items and holstered gear in their normal colors while the grade is up.");

            AfterimagesEnabled = _category.CreateEntry("AfterimagesEnabled", true,
                description: "Rainbow afterimages while slow-mo is on.");
            AfterimageInterval = _category.CreateEntry("AfterimageInterval", 0.06f,
                description: "Seconds (real time) between afterimages.");
            // Uses DefaultLifetime, the same value Migrate writes for files older than version 2.
            AfterimageLifetime = _category.CreateEntry("AfterimageLifetime", DefaultLifetime,
                description: "Seconds (real time) each afterimage stays before disappearing instantly (no fade).");
            AfterimageOpacity = _category.CreateEntry("AfterimageOpacity", 0.5f,
                description: "0-1. Opacity of each afterimage (constant until it disappears).");
            // Default shared with Migrate through DefaultHueSpeed.
            AfterimageHueSpeed = _category.CreateEntry("AfterimageHueSpeed", DefaultHueSpeed,
                description: "How fast the afterimage color moves through the rainbow (cycles per second). Lower = slower color change.");
            AfterimageSaturation = _category.CreateEntry("AfterimageSaturation", 0.85f,
                description: "0-1. Color saturation of the afterimages.");
            AfterimageMinMove = _category.CreateEntry("AfterimageMinMove", 0.02f,
                description: "Meters your head, hands or held items must move before a new afterimage spawns.");
            // The default of 0 matches what Migrate writes for files older than version 3.
            AfterimageRevealDelay = _category.CreateEntry("AfterimageRevealDelay", 0f,
                description: "Seconds an afterimage stays hidden after spawning. 0 = appears instantly.");
            AfterimageHeadHideRadius = _category.CreateEntry("AfterimageHeadHideRadius", 0.45f,
                description: "Afterimage heads are hidden while your eyes are within this many meters of them, so they never block your view.");
            // Also reset to 0 by Migrate for files older than version 3.
            AfterimageRevealDistance = _category.CreateEntry("AfterimageRevealDistance", 0f,
                description: "Meters you must move away from an afterimage before it appears. 0 = appears instantly (raise to e.g. 0.12 to keep afterimages off your own body).");
            // Default shared with Migrate through DefaultMaxCount.
            AfterimageMaxCount = _category.CreateEntry("AfterimageMaxCount", DefaultMaxCount,
                description: "Maximum afterimages alive at once. When a new one spawns at the limit, the oldest disappears instantly.");
            AfterimageIncludeItems = _category.CreateEntry("AfterimageIncludeItems", true,
                description: "Include held and holstered weapons/items in the afterimages.");
            AfterimageAdditive = _category.CreateEntry("AfterimageAdditive", false,
                description: "Off: solid see-through afterimages. On: glowing additive afterimages.");

            // Migrate runs after this entry is created because it writes to the afterimage entries
            // above and reads this one.
            ConfigVersion = _category.CreateEntry("ConfigVersion", 0,
                description: "Internal: used to update old settings files. Don't edit.");
            Migrate();
        }

        // Runs once per install: rewrites the listed settings with the current defaults, then stamps the current version so it doesn't run again.
        private static void Migrate()
        {
            // Files already at version 3 or higher are left untouched.
            if (ConfigVersion.Value >= CurrentConfigVersion)
                return;

            // The steps add up: a file at version 0 or 1 gets both blocks, and a file at version 2
            // only the second. For example, a version 1 file has its hue speed, max count,
            // lifetime and both reveal settings reset.
            if (ConfigVersion.Value < 2)
            {
                AfterimageHueSpeed.Value = DefaultHueSpeed;
                AfterimageMaxCount.Value = DefaultMaxCount;
                AfterimageLifetime.Value = DefaultLifetime;
            }
            if (ConfigVersion.Value < 3)
            {
                AfterimageRevealDelay.Value = 0f;
                AfterimageRevealDistance.Value = 0f;
            }

            // The file is stamped and saved, so these steps run only once per file.
            ConfigVersion.Value = CurrentConfigVersion;
            Save();
        }

        public static void Save()
        {
            // Does nothing until Init has created the category.
            _category?.SaveToFile(false);
        }

        public static void Set<T>(MelonPreferences_Entry<T> entry, T value)
        {
            // Every Set writes the whole category to disk, so a batch of changes is saved once per
            // change.
            entry.Value = value;
            Save();
        }

        public static Color GradeColorValue
        {
            get
            {
                var source = GradeColor.Value;
                // Parses only when the text differs from the last text seen, so an invalid color
                // logs its warning once instead of on every frame.
                if (source != _parsedColorSource)
                {
                    _parsedColorSource = source;
                    if (FxMath.TryParseHexColor(source, out var parsed))
                    {
                        _parsedColor = parsed;
                    }
                    else
                    {
                        Main.Log.Warning($"GradeColor '{source}' isn't a valid hex color, using the default neon green.");
                        // Invalid text falls back to the same green the cache starts with, and
                        // keeps it until the text changes again.
                        _parsedColor = new Color(0.24f, 1f, 0.45f, 1f);
                    }
                }

                return _parsedColor;
            }
        }
    }
}
