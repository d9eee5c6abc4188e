/*
 * Small renderer helpers: turning off shadow casting, which is no longer tried after its first
 * failure, and building a material array that repeats one material.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace SandevistanFX
{
    internal static class RendererUtil
    {
        /// <summary>
        /// Set after the first exception, so later calls skip the attempt and the warning is logged
        /// only once.
        /// </summary>
        private static bool _shadowsBroken;

        public static void DisableShadows(Renderer renderer)
        {
            if (_shadowsBroken || renderer == null)
                return;

            try
            {
                SetShadowsOff(renderer);
            }
            catch (Exception ex)
            {
                _shadowsBroken = true;
                Main.Log.Warning("Couldn't turn off effect shadows (harmless): " + ex.Message);
            }
        }

        /// <summary>
        /// NoInlining keeps this access in its own method, so an error raised while compiling or
        /// resolving the shadow property is thrown at the call and caught by DisableShadows.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SetShadowsOff(Renderer renderer)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        public static Material[] Repeat(Material material, int count)
        {
            // A count below 1 still gives one slot; for example, 0 yields a one-element array.
            var materials = new Material[Math.Max(1, count)];
            for (var i = 0; i < materials.Length; i++)
                materials[i] = material;
            return materials;
        }
    }
}
