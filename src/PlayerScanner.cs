/*
 * Gathers the renderers that make up the local player: the rig, its avatar, and the whole entities
 * of objects held in either hand or sitting in inventory slots. Scan clears and refills the public
 * Renderers and ItemRoots lists on each call, so callers read them right after scanning. Items
 * farther than 4 m from the head (or from the camera when the head is gone) are left out, and so
 * are entities carrying an AI brain. The slot list is cached per rig and gathered again every 5
 * seconds. NPC verdicts are cached per entity pointer across scans until Reset.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace SandevistanFX
{
    internal sealed class PlayerScanner
    {
        /// <summary>
        /// Output of the latest Scan, cleared at the start of every Scan.
        /// </summary>
        public readonly List<Renderer> Renderers = new List<Renderer>();

        public readonly List<GameObject> ItemRoots = new List<GameObject>();

        private const float MaxItemDistance = 4f;

        /// <summary>
        /// Native pointers of roots already in ItemRoots, so an entity reached from both a hand and
        /// a slot is added once.
        /// </summary>
        private readonly HashSet<IntPtr> _itemKeys = new HashSet<IntPtr>();

        /// <summary>
        /// Cache of IsNpc results keyed by entity pointer, kept across scans and cleared by Reset
        /// or once it grows past 512 entries.
        /// </summary>
        private readonly Dictionary<IntPtr, bool> _npcCache = new Dictionary<IntPtr, bool>();

        private readonly List<InventorySlotReceiver> _slots = new List<InventorySlotReceiver>();

        /// <summary>
        /// FxClock time after which the cached slot list is gathered again.
        /// </summary>
        private float _slotsRefreshAt;

        /// <summary>
        /// Pointer of the rig the cached slots came from; a different rig forces a refresh.
        /// </summary>
        private IntPtr _slotsRig = IntPtr.Zero;

        private Vector3 _eye;

        /// <summary>
        /// False when neither head nor camera is alive, which turns off the item distance check in
        /// AddEntityOf.
        /// </summary>
        private bool _hasEye;

        /// <summary>
        /// Unlike Scan, also drops the NPC cache and the slot cache, so the next Scan gathers slots
        /// at once.
        /// </summary>
        public void Reset()
        {
            Renderers.Clear();
            ItemRoots.Clear();
            _itemKeys.Clear();
            _npcCache.Clear();
            _slots.Clear();
            _slotsRig = IntPtr.Zero;
            _slotsRefreshAt = 0;
        }

        public void Scan(Func<Renderer, bool> exclude, Camera camera)
        {
            Renderers.Clear();
            ItemRoots.Clear();
            _itemKeys.Clear();

            var head = Player.Head;
            // The head position is preferred as the eye, and the camera is the fallback.
            _hasEye = FxMath.Alive(head) || FxMath.Alive(camera);
            if (FxMath.Alive(head))
                _eye = head.position;
            else if (_hasEye)
                _eye = camera.transform.position;

            var rig = Player.RigManager;
            // With no rig nothing is gathered and both lists stay empty for this scan.
            if (!FxMath.Alive(rig))
                return;

            // Items are collected first so ItemRoots is complete before its renderers are added at
            // the end.
            CollectHeld(Player.LeftHand, rig);
            CollectHeld(Player.RightHand, rig);
            CollectHolstered(rig);

            AddRenderers(rig.gameObject, exclude);

            var avatar = rig.avatar;
            if (FxMath.Alive(avatar))
                AddRenderers(avatar.gameObject, exclude);

            for (var i = 0; i < ItemRoots.Count; i++)
                AddRenderers(ItemRoots[i], exclude);
        }

        private void CollectHeld(Hand hand, RigManager rig)
        {
            if (!FxMath.Alive(hand))
                return;

            var held = Player.GetObjectInHand(hand);
            if (!FxMath.Alive(held))
                return;

            AddEntityOf(held.transform, rig);
        }

        private void CollectHolstered(RigManager rig)
        {
            var now = FxClock.Now;
            // Example: the first call after Reset has _slotsRefreshAt at 0, so it gathers; calls
            // within the next 5 s reuse the list unless the rig changed.
            if (_slotsRig != rig.Pointer || now >= _slotsRefreshAt)
            {
                _slots.Clear();
                // Passing true includes receivers on inactive objects.
                foreach (var receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                {
                    if (receiver != null)
                        _slots.Add(receiver);
                }

                _slotsRig = rig.Pointer;
                _slotsRefreshAt = now + 5f;
            }

            for (var i = 0; i < _slots.Count; i++)
            {
                var receiver = _slots[i];
                if (!FxMath.Alive(receiver))
                    continue;

                var weapon = receiver._slottedWeapon;
                if (!FxMath.Alive(weapon))
                    continue;

                AddEntityOf(weapon.transform, rig);
            }
        }

        private void AddEntityOf(Transform part, RigManager rig)
        {
            // Compared squared: the 4 m limit becomes 16, so no square root is needed; a weapon 5
            // m away gives 25 > 16 and is skipped.
            if (_hasEye && FxMath.DistanceSq(part.position, _eye) > MaxItemDistance * MaxItemDistance)
                return;

            var entity = part.GetComponentInParent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
            if (!FxMath.Alive(entity))
                return;

            // Skip the entity that contains our own hand, i.e. the player rig itself.
            var hand = Player.LeftHand;
            // Falls back to the right hand only when the left is not alive.
            if (!FxMath.Alive(hand))
                hand = Player.RightHand;
            if (FxMath.Alive(hand) && FxMath.IsDescendantOf(hand.transform, entity.transform))
                return;

            if (IsNpc(entity))
                return;

            var root = entity.gameObject;
            // HashSet.Add returns false for a root already listed, which keeps ItemRoots free of
            // duplicates.
            if (_itemKeys.Add(root.Pointer))
                ItemRoots.Add(root);
        }

        private bool IsNpc(Il2CppSLZ.Marrow.Interaction.MarrowEntity entity)
        {
            var key = entity.Pointer;
            if (_npcCache.TryGetValue(key, out var cached))
                return cached;

            // Any AIBrain under the entity, inactive ones included, marks it as an NPC.
            var result = entity.GetComponentInChildren<AIBrain>(true) != null;
            // The cache is wiped whole instead of evicting single entries, which keeps it to at
            // most 513 entries.
            if (_npcCache.Count > 512)
                _npcCache.Clear();
            _npcCache[key] = result;
            return result;
        }

        private void AddRenderers(GameObject root, Func<Renderer, bool> exclude)
        {
            if (!FxMath.Alive(root))
                return;

            // Inactive children are included; the exclude callback drops renderers the caller
            // owns, such as the grade quads.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || exclude(renderer))
                    continue;

                Renderers.Add(renderer);
            }
        }
    }
}
