/*
 * Finds the camera that renders the player's view and caches it, searching again at most once per
 * second of real time. Within that second a cached camera that is still active and enabled is
 * returned as is, and a dead cached camera yields null with no search. A search prefers
 * Camera.main when it sits within 1 unit of the player's head, then the nearest usable camera
 * under the rig, then Camera.main as a last resort. Reset clears the cache so the next call
 * searches at once.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace SandevistanFX;

internal static class CameraLocator
{
    private const float MaxDistanceFromHead = 1f;

    private static Camera? _camera;
    private static float _nextLookup;

    public static Camera? Get()
    {
        float now = FxClock.Now;
        if (now < _nextLookup)
        {
            if (!FxMath.Alive(_camera))
            {
                return null;
            }
            if (_camera!.isActiveAndEnabled)
            {
                return _camera;
            }
        }

        _nextLookup = now + 1f;

        var head = Player.Head;
        bool hasHead = FxMath.Alive(head);
        Vector3 headPos = hasHead ? head!.position : Vector3.zero;

        Camera? best = null;

        Camera? main = Camera.main;
        // With no head to measure against, any usable main camera is taken.
        if (Usable(main) && (!hasHead || FxMath.DistanceSq(main!.transform.position, headPos) <= MaxDistanceFromHead * MaxDistanceFromHead))
        {
            best = main;
        }
        else
        {
            float bestDist = float.MaxValue;
            RigManager? rig = Player.RigManager;
            if (FxMath.Alive(rig))
            {
                foreach (var cam in rig!.GetComponentsInChildren<Camera>(false))
                {
                    if (!Usable(cam))
                    {
                        continue;
                    }
                    // Without a head every distance is 0, so the first usable camera wins, since a
                    // later 0 is never below the kept 0.
                    float dist = hasHead ? FxMath.DistanceSq(cam.transform.position, headPos) : 0f;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = cam;
                    }
                }
            }

            if (best == null && Usable(main))
            {
                best = main;
            }
        }

        _camera = best;
        return best;
    }

    public static void Reset()
    {
        _camera = null;
        _nextLookup = 0f;
    }

    /// <summary>
    /// Cameras that render into a texture are excluded, since they don't draw the player's view.
    /// </summary>
    private static bool Usable(Camera? cam)
        => FxMath.Alive(cam) && cam!.isActiveAndEnabled && cam.targetTexture == null;
}
