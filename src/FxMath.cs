/*
 * Small helpers shared by the effect code: a liveness test for native Unity objects, a hierarchy
 * test by native pointer, parenting at the origin, scalar easing, color interpolation, HSV to RGB
 * conversion and hex color parsing. The easing and color helpers clamp their factors to 0..1
 * instead of rejecting out-of-range input.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SandevistanFX;

internal static class FxMath
{
    /// <summary>A native Unity object that is usable. <see cref="Il2CppObjectBase.WasCollected"/> is true once the backing object is gone.</summary>
    public static bool Alive(Object? obj) => obj != null && !obj.WasCollected;

    /// <summary>True when <paramref name="child"/> is the same transform as, or sits under, <paramref name="ancestor"/>.</summary>
    public static bool IsDescendantOf(Transform? child, Transform? ancestor)
    {
        if (child == null || ancestor == null)
        {
            return false;
        }

        IntPtr ancestorPtr = ancestor.Pointer;
        var current = child;
        // Native pointers are compared so two wrapper objects for the same transform still match;
        // the walk stops after 256 levels, and a deeper ancestor reports false.
        for (int i = 0; i < 256 && current != null; i++, current = current.parent)
        {
            if (current.Pointer == ancestorPtr)
            {
                return true;
            }
        }

        return false;
    }

    public static void AttachAtOrigin(Transform child, Transform parent)
    {
        child.SetParent(parent);
        // After SetParent the local values are reset, so the child lands on the parent's origin
        // with its rotation and scale.
        child.localPosition = Vector3.zero;
        child.localRotation = Quaternion.identity;
        child.localScale = Vector3.one;
    }

    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    public static float MoveTowards(float current, float target, float maxDelta)
    {
        float diff = target - current;
        // Example: MoveTowards(0.2, 1, 0.3) gives 0.5, while MoveTowards(0.9, 1, 0.3) returns 1
        // exactly instead of overshooting to 1.2.
        return Math.Abs(diff) <= maxDelta ? target : current + Math.Sign(diff) * maxDelta;
    }

    public static float SmoothStep01(float t)
    {
        t = Clamp01(t);
        // The curve 3t² − 2t³ has zero slope at both ends; t = 0.25 gives 0.0625 × 2.5 = 0.15625
        // and t = 0.5 gives 0.5.
        return t * t * (3f - 2f * t);
    }

    public static float DistanceSq(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
        // Squared distance skips the square root, so callers compare it against a squared
        // threshold.
        return dx * dx + dy * dy + dz * dz;
    }

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Clamp01(t);
        return new Color(
            a.r + (b.r - a.r) * t,
            a.g + (b.g - a.g) * t,
            a.b + (b.b - a.b) * t,
            a.a + (b.a - a.a) * t);
    }

    public static Color HsvToRgb(float h, float s, float v)
    {
        // The hue wraps into 0..1, so 1.25 becomes 0.25 and −0.25 becomes 0.75.
        h -= (float)Math.Floor(h);
        s = Clamp01(s);
        v = Clamp01(v);

        float hf = h * 6f;
        // Example with s = v = 1 and h = 0.25: hf = 1.5, sector 1, f = 0.5, q = 0.5, p = 0, giving
        // (0.5, 1, 0).
        int sector = ((int)Math.Floor(hf)) % 6;
        float f = hf - (float)Math.Floor(hf);
        float p = v * (1f - s);
        float q = v * (1f - f * s);
        float t = v * (1f - (1f - f) * s);

        return sector switch
        {
            0 => new Color(v, t, p, 1f),
            1 => new Color(q, v, p, 1f),
            2 => new Color(p, v, t, 1f),
            3 => new Color(p, q, v, 1f),
            4 => new Color(t, p, v, 1f),
            _ => new Color(v, p, q, 1f),
        };
    }

    /// <summary>Parses "#RGB", "#RRGGBB" or "#RRGGBBAA" (with or without "#"). Alpha defaults to 255.</summary>
    public static bool TryParseHexColor(string? text, out Color color)
    {
        color = Color.white;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        string s = text!.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal))
        {
            s = s.Substring(1);
        }
        if (s.Length == 3)
        {
            // The short form doubles each digit, so "abc" becomes "aabbcc".
            s = s[0].ToString() + s[0] + s[1] + s[1] + s[2] + s[2];
        }
        if (s.Length != 6 && s.Length != 8)
        {
            return false;
        }

        // Alpha starts at 255, and the loop overwrites it only for eight-digit input (four pairs);
        // six digits fill the first three slots.
        int[] bytes = { 0, 0, 0, 255 };
        for (int i = 0; i < s.Length / 2; i++)
        {
            int hi = HexDigit(s[i * 2]), lo = HexDigit(s[i * 2 + 1]);
            if (hi < 0 || lo < 0)
            {
                return false;
            }
            // Example: "f8" gives 15 × 16 + 8 = 248, which becomes 248 / 255 in the color.
            bytes[i] = hi * 16 + lo;
        }

        color = new Color(bytes[0] / 255f, bytes[1] / 255f, bytes[2] / 255f, bytes[3] / 255f);
        return true;
    }

    private static int HexDigit(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        // −1 marks a non-hex character, which makes TryParseHexColor fail and leave color white.
        return -1;
    }
}
