/*
 * Reports whether slow motion is on. The time scale must be strictly between 0.001 and 0.995, and
 * unless any slowdown counts, the game's TimeManager intensity must also exceed 1.01. After the
 * first failure to read TimeManager, it stops trying and relies on the time scale alone.
 */
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SandevistanFX
{
    internal static class SlowMoDetector
    {
        private static bool _timeManagerUnavailable;

        public static bool IsSlowMoActive()
        {
            var timeScale = Time.timeScale;
            // Rules out paused time (0) and normal time (1); for example, 0.5 passes and 0.998
            // does not.
            if (!(timeScale > 0.001f && timeScale < 0.995f))
                return false;

            if (Settings.TriggerOnAnyTimeSlowdown.Value || _timeManagerUnavailable)
                return true;

            try
            {
                return ReadSlowMoIntensity() > 1.01f;
            }
            catch (Exception ex)
            {
                _timeManagerUnavailable = true;
                Main.Log.Warning("Couldn't read BONELAB's TimeManager, falling back to watching Time.timeScale: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// NoInlining keeps the TimeManager access in its own method, so an error resolving it is
        /// thrown at the call and caught in IsSlowMoActive.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static float ReadSlowMoIntensity()
        {
            return TimeManager.cur_intensity;
        }
    }
}
