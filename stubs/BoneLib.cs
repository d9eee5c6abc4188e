// Stand-in for BoneLib, the modding library: the player's rig and hands, the game events the mod
// hooks (which the host raises here), and BoneMenu pages whose elements keep their value, step,
// bounds and callback so that the host can press them.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        private static readonly Dictionary<Hand, GameObject> Held = new();

        public static RigManager? RigManager { get; set; }

        public static Transform? Head { get; set; }

        public static Hand? LeftHand { get; set; }

        public static Hand? RightHand { get; set; }

        /// <summary>What the hand holds since the last grab, until it lets go.</summary>
        public static GameObject? GetObjectInHand(Hand? hand)
            => hand != null && Held.TryGetValue(hand, out var go) ? go : null;

        internal static void SetHeld(Hand hand, GameObject? go)
        {
            if (go == null)
            {
                Held.Remove(hand);
            }
            else
            {
                Held[hand] = go;
            }
        }
    }

    public sealed class LevelInfo
    {
        public LevelInfo(string title) => Title = title;

        public string Title { get; }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo>? OnLevelLoaded;
        public static event Action? OnLevelUnloaded;
        public static event Action<Il2CppSLZ.VRMK.Avatar>? OnSwitchAvatarPostfix;
        public static event Action<GameObject, Hand>? OnGrabObject;
        public static event Action<Hand>? OnReleaseObject;

        /// <summary>
        /// LoadLevel, UnloadLevel, SwitchAvatar, Grab and Release exist only in this stub, so that
        /// the host can raise the events by hand; in BoneLib these events fire from its patches on
        /// the game.
        /// </summary>
        public static void LoadLevel(LevelInfo info) => OnLevelLoaded?.Invoke(info);

        public static void UnloadLevel() => OnLevelUnloaded?.Invoke();

        public static void SwitchAvatar(Il2CppSLZ.VRMK.Avatar avatar) => OnSwitchAvatarPostfix?.Invoke(avatar);

        public static void Grab(GameObject go, Hand hand)
        {
            Player.SetHeld(hand, go);
            OnGrabObject?.Invoke(go, hand);
        }

        public static void Release(Hand hand)
        {
            Player.SetHeld(hand, null);
            OnReleaseObject?.Invoke(hand);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        /// <summary>
        /// The color is dropped in this stub, unlike BoneLib, which keeps it on the element for the
        /// menu to draw.
        /// </summary>
        protected Element(string name, Color color)
        {
            ElementName = name;
        }

        public string ElementName { get; }
    }

    public sealed class Page : Element
    {
        public Page(string name, Color color) : base(name, color)
        {
        }

        /// <summary>The menu's top page; null until the menu exists.</summary>
        public static Page? Root { get; set; }

        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
            => Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue,
            float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue,
            int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;

        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public T Value { get; private set; }

        protected void Set(T value)
        {
            Value = value;
            _callback(value);
        }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback)
        {
        }

        public void Press() => Set(!Value);
    }

    /// <summary>Steps by Increment within MinValue..MaxValue.</summary>
    public abstract class RangeElement<T> : ValueElement<T> where T : struct, IConvertible
    {
        protected RangeElement(string name, Color color, T value, T increment, T minValue, T maxValue,
            Action<T> callback) : base(name, color, value, callback)
        {
            Increment = increment;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T Increment { get; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public void Increase() => Step(1);

        public void Decrease() => Step(-1);

        private void Step(int sign)
        {
            double next = Convert.ToDouble(Value) + sign * Convert.ToDouble(Increment);
            next = Math.Clamp(next, Convert.ToDouble(MinValue), Convert.ToDouble(MaxValue));
            Set((T)Convert.ChangeType(next, typeof(T)));
        }
    }

    public sealed class FloatElement : RangeElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float minValue, float maxValue,
            Action<float> callback) : base(name, color, value, increment, minValue, maxValue, callback)
        {
        }
    }

    public sealed class IntElement : RangeElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int minValue, int maxValue,
            Action<int> callback) : base(name, color, value, increment, minValue, maxValue, callback)
        {
        }
    }
}
