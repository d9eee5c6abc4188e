// Stand-in for the game's own assemblies (Il2CppSLZ.Marrow, .Interaction, .AI and Il2CppSLZ.VRMK):
// the components the mod looks for on the player's rig, items and NPCs, and the game's slow-motion
// intensity. They carry no game logic; the host builds the scene from them.
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public sealed class Avatar : Behaviour
    {
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : Behaviour
    {
        public Il2CppSLZ.VRMK.Avatar? avatar;
    }

    public sealed class Hand : Behaviour
    {
    }

    public sealed class InventorySlotReceiver : Behaviour
    {
        /// <summary>What sits in the holster, if anything.</summary>
        public Component? _slottedWeapon;
    }

    public static class TimeManager
    {
        /// <summary>How strongly the game's own slow motion is engaged; 1 when it is off.</summary>
        public static float cur_intensity = 1f;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class MarrowEntity : Behaviour
    {
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public sealed class AIBrain : Behaviour
    {
    }
}
