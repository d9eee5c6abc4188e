/*
 * Builds the mod's menu page with two subpages, returning without doing anything when the menu
 * root doesn't exist. Every persistent element starts at the setting's current value and writes
 * changes back through Settings.Set. The preview toggle is not stored: it always starts off and
 * sets the controller's Preview flag directly. The shader and additive toggles also call
 * OnMaterialSettingsChanged on the controller after saving, since both affect how effect materials
 * are built.
 */
using BoneLib.BoneMenu;
using UnityEngine;

namespace SandevistanFX;

internal static class MenuSetup
{
    public static void Create(SandevistanController controller)
    {
        // Without a root page there is nowhere to attach the menu, so the mod runs on preference
        // values alone.
        if (Page.Root == null)
        {
            return;
        }

        // The accent color marks the page and its subpages; highlight marks the preview toggle.
        var accent = new Color(0.24f, 1f, 0.45f);
        var normal = new Color(1f, 1f, 1f);
        var highlight = new Color(1f, 0.92f, 0.2f);

        var page = Page.Root.CreatePage("Sandevistan FX", accent);

        page.CreateBool("Enabled", normal, Settings.Enabled.Value, (bool v) => Settings.Set(Settings.Enabled, v));
        page.CreateBool("Preview (force on)", highlight, false, (bool v) => controller.Preview = v);

        var grade = page.CreatePage("Color Grade", accent);
        // CreateFloat takes start value, step, minimum and maximum, so Strength moves in 0.05
        // steps between 0 and 1.
        grade.CreateFloat("Strength", normal, Settings.GradeStrength.Value, 0.05f, 0f, 1f, (float v) => Settings.Set(Settings.GradeStrength, v));
        grade.CreateFloat("Glow", normal, Settings.GlowStrength.Value, 0.02f, 0f, 1f, (float v) => Settings.Set(Settings.GlowStrength, v));
        grade.CreateFloat("Activation Flash", normal, Settings.ActivationFlash.Value, 0.1f, 0f, 1f, (float v) => Settings.Set(Settings.ActivationFlash, v));
        grade.CreateFloat("Fade In (s)", normal, Settings.FadeInTime.Value, 0.05f, 0f, 2f, (float v) => Settings.Set(Settings.FadeInTime, v));
        grade.CreateFloat("Fade Out (s)", normal, Settings.FadeOutTime.Value, 0.05f, 0f, 2f, (float v) => Settings.Set(Settings.FadeOutTime, v));
        grade.CreateBool("Keep Player Colors", normal, Settings.KeepPlayerColors.Value, (bool v) => Settings.Set(Settings.KeepPlayerColors, v));
        // Both the setting and the controller are updated, because a saved value alone wouldn't
        // touch materials that already exist.
        grade.CreateBool("Use Fallback Shader", normal, Settings.UseFallbackShader.Value, (bool v) => { Settings.Set(Settings.UseFallbackShader, v); controller.OnMaterialSettingsChanged(); });

        var afterimages = page.CreatePage("Afterimages", accent);
        afterimages.CreateBool("Enabled", normal, Settings.AfterimagesEnabled.Value, (bool v) => Settings.Set(Settings.AfterimagesEnabled, v));
        // The 0.02 s minimum caps spawning at 50 afterimages per second.
        afterimages.CreateFloat("Spawn Interval (s)", normal, Settings.AfterimageInterval.Value, 0.01f, 0.02f, 0.5f, (float v) => Settings.Set(Settings.AfterimageInterval, v));
        afterimages.CreateFloat("Lifetime (s)", normal, Settings.AfterimageLifetime.Value, 0.25f, 0.25f, 10f, (float v) => Settings.Set(Settings.AfterimageLifetime, v));
        afterimages.CreateFloat("Opacity", normal, Settings.AfterimageOpacity.Value, 0.05f, 0.05f, 1f, (float v) => Settings.Set(Settings.AfterimageOpacity, v));
        afterimages.CreateFloat("Rainbow Speed", normal, Settings.AfterimageHueSpeed.Value, 0.05f, 0f, 2f, (float v) => Settings.Set(Settings.AfterimageHueSpeed, v));
        afterimages.CreateFloat("Saturation", normal, Settings.AfterimageSaturation.Value, 0.05f, 0f, 1f, (float v) => Settings.Set(Settings.AfterimageSaturation, v));
        // Max Count moves in steps of 5, from 5 up to Settings.MaxCountLimit.
        afterimages.CreateInt("Max Count", normal, Settings.AfterimageMaxCount.Value, 5, 5, Settings.MaxCountLimit, (int v) => Settings.Set(Settings.AfterimageMaxCount, v));
        afterimages.CreateBool("Include Items", normal, Settings.AfterimageIncludeItems.Value, (bool v) => Settings.Set(Settings.AfterimageIncludeItems, v));
        afterimages.CreateBool("Glowing (Additive)", normal, Settings.AfterimageAdditive.Value, (bool v) => { Settings.Set(Settings.AfterimageAdditive, v); controller.OnMaterialSettingsChanged(); });
    }
}
