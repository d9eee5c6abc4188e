/*
 * Leaves tinted copies of the player's avatar and held items behind as the player moves, and fades
 * them in once the player has moved away from them. Each Tick compares the eye and hand positions
 * with those at the last spawn. When they have moved far enough and the interval has passed, Spawn
 * builds a snapshot: a pooled avatar ghost posed bone by bone in world space, plus copies of
 * nearby item meshes, tinted with a hue that follows the clock. UpdateLive then reveals,
 * head-hides and expires each snapshot. An avatar profile records the renderers, shared bone pool
 * and head bones to copy; EnsureProfile validates it every half second and rebuilds it, with a
 * throttle, when the avatar's meshes or bones change. Ghosts, item parts and snapshots are pooled,
 * and a ghost is reused only while its profile id and material generation still match.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

namespace SandevistanFX;

/// <summary>
/// Ghost copies of the avatar left behind as the player moves, filled with a
/// colour that drifts across the hue wheel over time.
/// </summary>
///
/// <remarks>
/// Ghosts are built from the avatar's mesh renderers (skinned parts and static
/// meshes), using fresh objects:
///
///   [SandevistanFX] Afterimages
///     [SandevistanFX] Afterimage
///       Bone 0..N           an empty GameObject per bone used by the skinned parts
///       Skin (SkinnedMeshRenderer)   one per skinned part, built from the
///                                    original's mesh, bones and blend shapes
///       Static (MeshRenderer)        one per static mesh (hair, props...)
///
/// Every ghost bone is placed directly in world space from its source bone, so the
/// ghost bones don't form a hierarchy of their own.
/// </remarks>
internal sealed class AfterimageSystem
{
    /// <summary>
    /// Caps the item copies in one snapshot; SpawnItemParts spends this budget across all item
    /// roots and stops both of its loops when it runs out.
    /// </summary>
    private const int MaxItemPartsPerSnapshot = 48;
    /// <summary>
    /// Item copies whose position is closer than this to the current eye are deactivated in
    /// UpdateLive (0.30 squared is 0.09), so an item copy doesn't sit over the player's face.
    /// </summary>
    private const float ItemEyeHideRadius = 0.30f;

    /// <summary>How long after an avatar change before the body is trusted enough to rebuild.</summary>
    private const float AvatarSettleTime = 1f;
    /// <summary>
    /// Seconds between profile checks in EnsureProfile; each check either validates the meshes or
    /// only feeds part motion.
    /// </summary>
    private const float ValidateInterval = 0.5f;
    /// <summary>
    /// A hand has to move this many times the reveal distance to reveal a ghost; the factor is
    /// applied squared, 1.75² ≈ 3.06.
    /// </summary>
    private const float HandRevealFactor = 1.75f;

    /// <summary>
    /// Parent of every ghost and item part, kept across scene loads; EnsureRoot rebuilds it and
    /// clears the pools when it has been destroyed.
    /// </summary>
    private UnityEngine.GameObject? _root;
    /// <summary>
    /// Current body description; null until BuildProfile succeeds, and set back to null by
    /// DropProfile.
    /// </summary>
    private AvatarProfile? _profile;
    /// <summary>
    /// Incremented on every Rebuild and stamped on ghosts, so a ghost built for an older profile
    /// fails Reusable even on the same avatar.
    /// </summary>
    private int _nextProfileId;
    /// <summary>
    /// After BuildProfile returns null for this avatar, EnsureProfile skips it until
    /// _profileRetryAt, which Rebuild sets 2 s ahead.
    /// </summary>
    private IntPtr _failedAvatar = IntPtr.Zero;
    private float _profileRetryAt;
    /// <summary>
    /// Ghosts created since the last DropProfile or new root, whether through Prewarm or
    /// RentAvatarGhost; Prewarm stops once it reaches MaxAlive.
    /// </summary>
    private int _avatarGhostsCreated;
    /// <summary>
    /// Pointer of the last avatar EnsureProfile saw and the clock time it first appeared, used for
    /// the settle wait and for resetting the rebuild throttle.
    /// </summary>
    private IntPtr _seenAvatar = IntPtr.Zero;
    private float _seenAvatarAt;
    /// <summary>
    /// Clock time of the next profile check.
    /// </summary>
    private float _nextValidate;
    /// <summary>
    /// Set by Spawn when a profile bone has been destroyed; the next EnsureProfile rebuilds and
    /// DropProfile clears it.
    /// </summary>
    private bool _forceRebuild;
    /// <summary>
    /// Turned on by Rebuild when the avatar rebuilds too often; from then on only part motion is
    /// tracked until the avatar pointer changes.
    /// </summary>
    private bool _validationOff;
    /// <summary>
    /// Clock times of recent rebuilds; Rebuild drops entries older than 10 s before counting them.
    /// </summary>
    private readonly Queue<float> _rebuildTimes = new();
    /// <summary>
    /// Scratch buffer of source bone positions, grown but never shrunk; shared by PoseAvatarGhost
    /// and TrackPartMotion.
    /// </summary>
    private Vector3[] _bonePositions = new Vector3[0];

    /// <summary>
    /// Idle avatar ghosts, kept inactive; DropProfile destroys them all.
    /// </summary>
    private readonly Stack<AvatarGhost> _avatarPool = new();
    private readonly Stack<ItemPart> _itemPool = new();
    /// <summary>
    /// Idle snapshots; each keeps its own item material while pooled, which DestroyAll destroys.
    /// </summary>
    private readonly Stack<Snapshot> _snapshotPool = new();
    /// <summary>
    /// Live snapshots, oldest first, so Spawn can evict from index 0.
    /// </summary>
    private readonly List<Snapshot> _live = new();
    /// <summary>
    /// Cached renderer and filter lists per item root, keyed by the root's native pointer.
    /// </summary>
    private readonly Dictionary<IntPtr, ItemSources> _itemSources = new();

    /// <summary>
    /// Tracked points in a fixed order: eye, then left hand, then right hand, each hand only when
    /// present.
    /// </summary>
    private readonly List<Vector3> _points = new();
    private readonly List<Vector3> _lastPoints = new();
    /// <summary>
    /// Starts far in the past so the spawn interval has already passed on the first comparison.
    /// </summary>
    private float _lastSpawn = -999f;

    public void Tick(PlayerScanner scanner, UnityEngine.Camera? camera)
    {
        // All timing here uses FxClock.Now, so lifetimes, hue and the profile throttles share one
        // clock.
        float now = FxClock.Now;
        if (!EnsureRoot())
        {
            return;
        }
        // Without a live camera there is no eye to measure from, so every ghost is recycled and
        // the baseline is cleared.
        if (!FxMath.Alive(camera))
        {
            HideAll();
            return;
        }

        // Called with immediate on, so a new avatar is measured at once instead of waiting out the
        // settle time as Prewarm does.
        EnsureProfile(now);
        var pose = PlayerPose.Read(camera!);

        // An empty baseline (at start or after HideAll) is only recorded; nothing spawns until the
        // player moves away from it.
        if (_lastPoints.Count == 0)
        {
            GatherTrackedPoints(pose);
            _lastPoints.AddRange(_points);
        }
        else if (now - _lastSpawn >= Math.Max(0.01f, Settings.AfterimageInterval.Value))
        {
            GatherTrackedPoints(pose);
            // The baseline only moves when a ghost spawns, so slow drift accumulates: at 2 cm per
            // interval and a 5 cm threshold, the third check spawns.
            if (HasMoved())
            {
                Spawn(scanner, now, pose);
                _lastSpawn = now;
                _lastPoints.Clear();
                _lastPoints.AddRange(_points);
            }
        }

        // Runs every tick, spawn or not, so reveals, head hiding and expiry keep up between
        // spawns.
        UpdateLive(now, pose);
    }

    public void HideAll()
    {
        // Recycle deactivates each snapshot and returns its ghost and item parts to their pools.
        for (int i = 0; i < _live.Count; i++)
        {
            Recycle(_live[i]);
        }
        _live.Clear();
        // Clearing the baseline and spawn time makes the next Tick start a fresh baseline instead
        // of spawning at once.
        _lastPoints.Clear();
        _lastSpawn = -999f;
    }

    /// <summary>
    /// Build one ghost copy during an idle frame (main thread, but nobody is
    /// waiting on it).
    /// </summary>
    public void Prewarm()
    {
        // Unlike Tick, this checks the enable setting itself and returns when afterimages are off.
        if (!Settings.AfterimagesEnabled.Value)
        {
            return;
        }
        if (!EnsureRoot())
        {
            return;
        }

        // immediate is off, so a freshly seen avatar isn't measured until AvatarSettleTime has
        // passed.
        EnsureProfile(FxClock.Now, immediate: false);
        if (_profile is null)
        {
            return;
        }

        int max = MaxAlive();
        // The created count includes ghosts rented by Spawn, so prewarming never builds more than
        // MaxAlive ghosts in total for one profile.
        if (_avatarGhostsCreated >= max)
        {
            return;
        }
        AvatarGhost? ghost = CreateAvatarGhost();
        if (ghost is not null)
        {
            // Pushed straight to the pool; it stays inactive until Spawn rents it and UpdateLive
            // reveals it.
            _avatarPool.Push(ghost);
        }
    }

    /// <summary>Forget everything tied to the current avatar.</summary>
    public void OnAvatarChanged()
    {
        // HideAll runs first so live ghosts go back to the pool, where DropProfile destroys them.
        HideAll();
        DropProfile();
        // Forgetting the seen avatar restarts the settle timer and rebuild throttle, even if the
        // same pointer comes back.
        _seenAvatar = IntPtr.Zero;
    }

    /// <summary>The material settings changed: every ghost's material is wrong,
    /// so all ghosts have to be rebuilt.</summary>
    public void OnMaterialSettingsChanged()
    {
        // Dropping the profile destroys the pooled ghosts and their materials; the next
        // EnsureProfile rebuilds it with the current settings.
        HideAll();
        DropProfile();
    }

    /// <summary>
    /// Read only when a material is created, so a blend change reaches existing ghosts only when
    /// they are rebuilt.
    /// </summary>
    private static BlendKind GhostBlend => Settings.AfterimageAdditive.Value ? BlendKind.Additive : BlendKind.Alpha;

    public void DestroyAll()
    {
        // HideAll and DropProfile return and destroy the avatar ghosts; the snapshot pool still
        // holds item materials, destroyed next.
        HideAll();
        DropProfile();
        while (_snapshotPool.Count > 0)
        {
            MaterialFactory.Destroy(_snapshotPool.Pop().ItemMaterial);
        }
        // Item parts are children of the root, so destroying the root below also takes their
        // GameObjects with it.
        _itemPool.Clear();
        _itemSources.Clear();
        _seenAvatar = IntPtr.Zero;
        _failedAvatar = IntPtr.Zero;
        if (FxMath.Alive(_root))
        {
            UnityEngine.Object.Destroy(_root);
        }
        _root = null;
    }

    private void Spawn(PlayerScanner scanner, float now, PlayerPose pose)
    {
        int max = MaxAlive();
        // Evicts the oldest snapshots until there is room: with a max of 3 and 3 live, index 0 is
        // recycled and the new one becomes the third.
        while (_live.Count >= max)
        {
            Recycle(_live[0]);
            _live.RemoveAt(0);
        }

        // Every per-spawn field is reset here because pooled snapshots keep their old values.
        Snapshot snapshot = _snapshotPool.Count > 0 ? _snapshotPool.Pop() : new Snapshot();
        snapshot.Born = now;
        snapshot.Revealed = false;
        snapshot.HeadHidden = false;
        snapshot.Eye = pose.Eye;
        snapshot.LeftHand = pose.LeftHand;
        snapshot.RightHand = pose.RightHand;
        snapshot.HasLeftHand = pose.HasLeftHand;
        snapshot.HasRightHand = pose.HasRightHand;

        // The hue grows linearly with the clock, so consecutive ghosts step across the hue wheel
        // at a rate set by the hue speed.
        float hue = now * Settings.AfterimageHueSpeed.Value;
        snapshot.Color = FxMath.HsvToRgb(hue, Settings.AfterimageSaturation.Value, 1f);

        try
        {
            if (_profile is not null)
            {
                AvatarGhost? ghost = RentAvatarGhost();
                if (ghost is not null)
                {
                    // Posing is judged against the player's body reference, which is the head or,
                    // failing that, the eye.
                    PoseResult posed = PoseAvatarGhost(ghost, pose.Body);
                    if (posed == PoseResult.Ok)
                    {
                        snapshot.Avatar = ghost;
                    }
                    else
                    {
                        // A ghost that can't be shown goes back to the pool, or is destroyed if it
                        // no longer fits the profile.
                        ReturnAvatarGhost(ghost);
                        // Only a stale layout forces a rebuild. "Nothing to show"
                        // just skips this ghost.
                        if (posed == PoseResult.Stale)
                        {
                            _forceRebuild = true;
                        }
                    }
                }
            }

            // Items are gathered only when the setting is on and the scanner found item roots.
            if (Settings.AfterimageIncludeItems.Value && scanner.ItemRoots.Count > 0)
            {
                SpawnItemParts(snapshot, scanner, now, pose.Body);
            }
        }
        catch
        {
            // Don't leak whatever was rented before the failure.
            Recycle(snapshot);
            throw;
        }

        // A snapshot with neither a ghost nor items goes back to the pool without ever entering
        // _live.
        if (snapshot.Avatar is null && snapshot.Items.Count == 0)
        {
            _snapshotPool.Push(snapshot);
            return;
        }

        // Spawned fully transparent and inactive; UpdateLive raises the alpha and activates it
        // once the player has moved away.
        SetSnapshotAlpha(snapshot, 0f);
        _live.Add(snapshot);
    }

    private void UpdateLive(float now, PlayerPose pose)
    {
        // Lifetime is floored at 0.05 s so a zero setting can't produce snapshots that expire
        // before their first frame.
        float life = Math.Max(0.05f, Settings.AfterimageLifetime.Value);
        // The reveal delay is clamped to [0, half the lifetime]: with a 1 s life and a 0.8 s
        // delay, snapshots wait 0.5 s.
        float revealAfter = Math.Min(Math.Max(0f, Settings.AfterimageRevealDelay.Value), life * 0.5f);
        float opacity = FxMath.Clamp01(Settings.AfterimageOpacity.Value);
        // Negative radii become 0, so the head never hides; all distances are compared squared.
        float headSq = Math.Max(0f, Settings.AfterimageHeadHideRadius.Value);
        headSq *= headSq;
        float revealDistance = Math.Max(0f, Settings.AfterimageRevealDistance.Value);
        float revealSq = revealDistance * revealDistance;
        // With a 0.4 m reveal distance, revealSq is 0.16 and the hand threshold is 0.16 × 3.0625 =
        // 0.49, i.e. 0.7 m.
        float revealHandSq = revealSq * HandRevealFactor * HandRevealFactor;
        float itemEyeSq = ItemEyeHideRadius * ItemEyeHideRadius;
        Vector3 eye = pose.Eye;

        // Walks backwards so RemoveAt doesn't shift snapshots that haven't been visited yet.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            Snapshot snapshot = _live[i];
            float age = now - snapshot.Born;
            // Expired snapshots are recycled whether or not they were ever revealed.
            if (age >= life)
            {
                Recycle(snapshot);
                _live.RemoveAt(i);
                continue;
            }

            // Checked on every frame, revealed or not, and applied only when the state changes, so
            // bone scales aren't rewritten each frame.
            bool headHidden = FxMath.DistanceSq(eye, snapshot.Eye) < headSq;
            if (headHidden != snapshot.HeadHidden)
            {
                SetHeadHidden(snapshot, headHidden);
            }

            // A snapshot shows once it is old enough and either the eye has moved the reveal
            // distance from where it was taken, or a hand tracked both then and now has moved the
            // larger hand distance.
            if (!snapshot.Revealed)
            {
                if (age < revealAfter)
                {
                    continue;
                }
                bool seen = FxMath.DistanceSq(eye, snapshot.Eye) >= revealSq;
                if (!seen && pose.HasLeftHand && snapshot.HasLeftHand
                    && FxMath.DistanceSq(pose.LeftHand, snapshot.LeftHand) >= revealHandSq)
                {
                    seen = true;
                }
                if (!seen && pose.HasRightHand && snapshot.HasRightHand
                    && FxMath.DistanceSq(pose.RightHand, snapshot.RightHand) >= revealHandSq)
                {
                    seen = true;
                }
                if (!seen)
                {
                    continue;
                }

                // The alpha goes from 0 to the opacity setting in a single step; there is no
                // gradual fade here.
                SetSnapshotAlpha(snapshot, opacity);
                if (snapshot.Avatar is not null && FxMath.Alive(snapshot.Avatar.Root))
                {
                    snapshot.Avatar.Root!.SetActive(true);
                }
                snapshot.Revealed = true;
            }

            // Reached only for revealed snapshots, so item copies stay hidden until reveal, then
            // switch on and off with their distance from the eye.
            for (int e = 0; e < snapshot.Items.Count; e++)
            {
                ItemPart part = snapshot.Items[e];
                bool shown = FxMath.DistanceSq(part.Position, eye) >= itemEyeSq;
                if (shown != part.Shown && FxMath.Alive(part.Go))
                {
                    part.Go!.SetActive(shown);
                    part.Shown = shown;
                }
            }
        }
    }

    private static int MaxAlive()
    {
        // Clamps the setting to between 1 and Settings.MaxCountLimit, so Spawn always has room for
        // at least one snapshot.
        int value = Settings.AfterimageMaxCount.Value;
        if (value < 1)
        {
            return 1;
        }
        return value > Settings.MaxCountLimit ? Settings.MaxCountLimit : value;
    }

    private void GatherTrackedPoints(PlayerPose pose)
    {
        // The list is rebuilt in place to avoid allocating each tick; the order matters because
        // HasMoved compares by index.
        _points.Clear();
        _points.Add(pose.Eye);
        if (pose.HasLeftHand)
        {
            _points.Add(pose.LeftHand);
        }
        if (pose.HasRightHand)
        {
            _points.Add(pose.RightHand);
        }
    }

    private bool HasMoved()
    {
        // A hand appearing or disappearing changes the point count, and that alone counts as
        // movement.
        if (_lastPoints.Count != _points.Count)
        {
            return true;
        }

        // Any single point moving at least the minimum counts: with 0.05 m the squared threshold
        // is 0.0025.
        float minMove = Math.Max(0f, Settings.AfterimageMinMove.Value);
        float minSq = minMove * minMove;
        for (int i = 0; i < _points.Count; i++)
        {
            if (FxMath.DistanceSq(_points[i], _lastPoints[i]) >= minSq)
            {
                return true;
            }
        }
        return false;
    }

    private void SetSnapshotAlpha(Snapshot snapshot, float alpha)
    {
        // Keeps the snapshot's hue and replaces only alpha; the ghost material and the item
        // material are tinted separately.
        Color color = snapshot.Color;
        color.a = alpha;
        if (snapshot.Avatar is not null)
        {
            MaterialFactory.SetColor(snapshot.Avatar.Material, color);
        }
        if (snapshot.Items.Count > 0)
        {
            MaterialFactory.SetColor(snapshot.ItemMaterial, color);
        }
    }

    /// <summary>
    /// Used only to hide snapshots on recycle; reveal activates the ghost root directly in
    /// UpdateLive.
    /// </summary>
    private void SetVisible(Snapshot snapshot, bool visible)
    {
        if (snapshot.Avatar is not null && FxMath.Alive(snapshot.Avatar.Root))
        {
            snapshot.Avatar.Root!.SetActive(visible);
        }

        for (int i = 0; i < snapshot.Items.Count; i++)
        {
            ItemPart part = snapshot.Items[i];
            if (FxMath.Alive(part.Go))
            {
                part.Go!.SetActive(visible);
            }
            // Shown is updated even when the GameObject is gone, so UpdateLive's change check
            // stays consistent.
            part.Shown = visible;
        }
    }

    private void SetHeadHidden(Snapshot snapshot, bool hidden)
    {
        // Stored even when there is no ghost, so UpdateLive stops calling this every frame for
        // item-only snapshots.
        snapshot.HeadHidden = hidden;
        AvatarGhost? ghost = snapshot.Avatar;
        if (ghost is null || _profile is null)
        {
            return;
        }

        // Head bone indices point into the shared bone pool, which ghost.Bones mirrors; HeadScales
        // runs parallel to this array.
        int[] head = _profile.HeadBones;
        for (int i = 0; i < head.Length; i++)
        {
            int boneIndex = head[i];
            Transform? bone = ghost.Bones[boneIndex];
            if (bone == null)
            {
                continue;
            }
            // Zeroing the scale of the head bones collapses the vertices skinned
            // to them; the posed scale is put back when the head shows again.
            bone!.localScale = hidden ? Vector3.zero : ghost.HeadScales[i];
        }

        // Static head parts aren't skinned, so their renderers are switched
        // directly.
        for (int i = 0; i < ghost.Statics.Length; i++)
        {
            // Live snapshots always hold ghosts of the current profile, because Rebuild recycles
            // them all before dropping it, so the static arrays line up.
            if (_profile.Statics[i].IsHead)
            {
                UnityEngine.MeshRenderer? renderer = ghost.Statics[i];
                if (renderer != null)
                {
                    // StaticOn keeps parts that posing switched off hidden when the head shows
                    // again.
                    renderer!.enabled = ghost.StaticOn[i] && !hidden;
                }
            }
        }
    }

    private void Recycle(Snapshot snapshot)
    {
        // Deactivation comes first, so nothing stays visible while its pieces return to their
        // pools.
        SetVisible(snapshot, false);

        if (snapshot.Avatar is not null)
        {
            AvatarGhost ghost = snapshot.Avatar;
            snapshot.Avatar = null;
            // The field is cleared before returning, so a snapshot never keeps a ghost that is
            // back in the pool.
            ReturnAvatarGhost(ghost);
        }

        for (int i = 0; i < snapshot.Items.Count; i++)
        {
            ItemPart part = snapshot.Items[i];
            // Parts whose GameObject was destroyed are dropped instead of pooled.
            if (FxMath.Alive(part.Go))
            {
                _itemPool.Push(part);
            }
        }
        snapshot.Items.Clear();

        snapshot.Revealed = false;
        snapshot.HeadHidden = false;
        _snapshotPool.Push(snapshot);
    }

    // ------------------------------------------------------------------
    // Avatar ghosts
    // ------------------------------------------------------------------

    private bool Reusable(AvatarGhost ghost)
    {
        // A ghost fits only the profile it was built for, with a live root and material built in
        // the current material generation.
        return _profile is not null
            && ghost.ProfileId == _profile.Id
            && FxMath.Alive(ghost.Root)
            && FxMath.Alive(ghost.Material)
            && ghost.Generation == MaterialFactory.Generation;
    }

    private AvatarGhost? RentAvatarGhost()
    {
        // Stale ghosts met along the way are destroyed rather than put back.
        while (_avatarPool.Count > 0)
        {
            AvatarGhost ghost = _avatarPool.Pop();
            if (Reusable(ghost))
            {
                return ghost;
            }
            DestroyAvatarGhost(ghost);
        }
        // Returns null when there is no profile or material creation fails; Spawn then makes an
        // items-only snapshot.
        return CreateAvatarGhost();
    }

    private void ReturnAvatarGhost(AvatarGhost ghost)
    {
        // Null is tolerated here even though the parameter type is non-nullable.
        if (ghost is null)
        {
            return;
        }
        if (FxMath.Alive(ghost.Root))
        {
            // Deactivated before the reuse check, so even a ghost about to be destroyed is hidden
            // at once.
            ghost.Root!.SetActive(false);
        }
        if (Reusable(ghost))
        {
            _avatarPool.Push(ghost);
        }
        else
        {
            DestroyAvatarGhost(ghost);
        }
    }

    private AvatarGhost? CreateAvatarGhost()
    {
        AvatarProfile? profile = _profile;
        if (profile is null)
        {
            return null;
        }

        // The material starts white and transparent; SetSnapshotAlpha later writes the snapshot's
        // colour and alpha.
        UnityEngine.Material? material = MaterialFactory.Create("Afterimage", GhostBlend,
            new Color(1f, 1f, 1f, 0f), RenderOrder.Afterimage, cullOff: false, alwaysOnTop: false);
        if (material == null)
        {
            return null;
        }

        var root = new UnityEngine.GameObject("[SandevistanFX] Afterimage");
        // Created inactive, so a ghost is never drawn before it is posed and revealed.
        root.SetActive(false);
        FxMath.AttachAtOrigin(root.transform, _root!.transform);

        var ghost = new AvatarGhost
        {
            Root = root,
            Material = material,
            Generation = MaterialFactory.Generation,
            ProfileId = profile.Id,
            Bones = new Transform[profile.Bones.Length],
            HeadScales = new Vector3[profile.HeadBones.Length],
            Skinned = new SkinnedMeshRenderer[profile.Skinned.Count],
            SkinnedOn = new bool[profile.Skinned.Count],
            Statics = new UnityEngine.MeshRenderer[profile.Statics.Count],
            StaticTransforms = new Transform[profile.Statics.Count],
            StaticOn = new bool[profile.Statics.Count]
        };

        // One empty object per pooled bone, all flat under the ghost root; posing places each one
        // in world space.
        for (int i = 0; i < ghost.Bones.Length; i++)
        {
            var bone = new UnityEngine.GameObject();
            FxMath.AttachAtOrigin(bone.transform, root.transform);
            ghost.Bones[i] = bone.transform;
        }

        for (int i = 0; i < profile.Skinned.Count; i++)
        {
            SkinnedProfile part = profile.Skinned[i];
            var go = new UnityEngine.GameObject("Skin");
            // The layer is copied from the source renderer, so cameras draw or cull the ghost part
            // as they do the original.
            go.layer = part.Source!.gameObject.layer;
            FxMath.AttachAtOrigin(go.transform, root.transform);

            var bones = new Transform[part.BoneMap.Length];
            for (int b = 0; b < bones.Length; b++)
            {
                // BoneMap turns the renderer's own bone slots into pool indices, so several
                // renderers can share one ghost bone.
                bones[b] = ghost.Bones[part.BoneMap[b]]!;
            }
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = part.Source.sharedMesh;
            smr.bones = new Il2CppReferenceArray<Transform>(bones);
            smr.rootBone = ghost.Bones[part.RootIndex];
            // A fixed box big enough for a whole body, so the ghost doesn't get
            // culled in poses that leave the source's bounds.
            smr.localBounds = new UnityEngine.Bounds(
                new Vector3(0f, 0f, 0f),
                new Vector3(5f, 5f, 5f));
            RendererUtil.DisableShadows(smr);
            // One copy of the ghost material for each sub-mesh slot.
            smr.sharedMaterials = new Il2CppReferenceArray<UnityEngine.Material>(RendererUtil.Repeat(material, part.SubMeshCount));

            ghost.Skinned[i] = smr;
        }

        for (int i = 0; i < profile.Statics.Count; i++)
        {
            StaticProfile part = profile.Statics[i];
            var go = new UnityEngine.GameObject("Static");
            go.layer = part.Source!.gameObject.layer;
            FxMath.AttachAtOrigin(go.transform, root.transform);

            go.AddComponent<UnityEngine.MeshFilter>().sharedMesh = part.Filter!.sharedMesh;
            var mr = go.AddComponent<UnityEngine.MeshRenderer>();
            RendererUtil.DisableShadows(mr);
            mr.sharedMaterials = new Il2CppReferenceArray<UnityEngine.Material>(RendererUtil.Repeat(material, part.SubMeshCount));

            ghost.Statics[i] = mr;
            ghost.StaticTransforms[i] = go.transform;
        }

        // Counts toward Prewarm's limit, whichever caller created the ghost.
        _avatarGhostsCreated++;
        return ghost;
    }

    /// <summary>
    /// Copy the avatar's current pose onto a ghost. Read-only on the avatar.
    /// </summary>
    private PoseResult PoseAvatarGhost(AvatarGhost ghost, Vector3 body)
    {
        AvatarProfile profile = _profile!;
        Transform?[] bones = profile.Bones;
        Transform?[] ghostBones = ghost.Bones;

        // The scratch buffer is only grown, and it is shared with TrackPartMotion.
        if (_bonePositions.Length < bones.Length)
        {
            _bonePositions = new Vector3[bones.Length];
        }

        for (int i = 0; i < bones.Length; i++)
        {
            Transform? bone = bones[i];
            // A destroyed source bone aborts at once with Stale; bones earlier in the loop are
            // already posed, but the caller returns the ghost.
            if (bone == null)
            {
                return PoseResult.Stale;
            }
            Vector3 position = bone!.position;
            _bonePositions[i] = position;
            Transform ghostBone = ghostBones[i]!;
            // World position and rotation are copied as they are, and the world scale is written
            // as local scale, since ghost bones have no hierarchy among themselves.
            ghostBone.SetPositionAndRotation(position, bone.rotation);
            ghostBone.localScale = bone.lossyScale;
        }

        // Remember each head bone's real scale: hiding a head zeroes it and
        // showing it again puts it back.
        int[] head = profile.HeadBones;
        // Each spawn reposes the bones with real scales and a fresh snapshot starts with its head
        // shown, so these are the scales SetHeadHidden restores.
        for (int i = 0; i < head.Length; i++)
        {
            ghost.HeadScales[i] = ghostBones[head[i]]!.localScale;
        }

        // Judge parts by their distance from the player's own body and by their
        // own recent motion.
        float reachSq = profile.Reach * profile.Reach;

        bool any = false;
        for (int i = 0; i < profile.Skinned.Count; i++)
        {
            SkinnedProfile part = profile.Skinned[i];
            SkinnedMeshRenderer smr = ghost.Skinned[i]!;

            // Renderers that are disabled, inactive or destroyed on the avatar are switched off on
            // the ghost too.
            bool show = FxMath.Alive(part.Source)
                && part.Source!.enabled
                && part.Source.gameObject.activeInHierarchy;
            if (show)
            {
                // A skinned part is placed by the average position of its distinct bones.
                Vector3 center = Center(part.UniqueBones, _bonePositions);
                float travelSq = FxMath.DistanceSq(center, body);
                // With a 2.5 m reach the limit is 6.25; a part centred 3 m from the body gives 9,
                // so it is left out and reported once.
                if (travelSq > reachSq)
                {
                    show = false;
                    ReportFar(ref part.ReportedFar, part.Name, travelSq);
                }
                else if (part.Motion.Update(center, body, part.Name))
                {
                    show = false;
                }
            }

            // The shown state is stored so SetHeadHidden can respect it later.
            ghost.SkinnedOn[i] = show;
            smr.enabled = show;
            if (show)
            {
                any = true;
                if (part.BlendShapeCount > 0)
                {
                    // Blend shape weights are copied only for shown parts with blend shapes, so
                    // the ghost keeps the face's current expression.
                    CopyBlendShapes(part.Source!, smr, part.BlendShapeCount);
                }
            }
        }

        for (int i = 0; i < profile.Statics.Count; i++)
        {
            StaticProfile part = profile.Statics[i];
            bool show = FxMath.Alive(part.Source)
                && part.Source!.enabled
                && part.Source.gameObject.activeInHierarchy;

            Transform? source = null;
            if (show)
            {
                source = part.Source!.transform;
                Vector3 position = source.position;
                float travelSq = FxMath.DistanceSq(position, body);
                if (travelSq > reachSq)
                {
                    show = false;
                    ReportFar(ref part.ReportedFar, part.Name, travelSq);
                }
                else if (part.Motion.Update(position, body, part.Name))
                {
                    show = false;
                }
            }

            ghost.StaticOn[i] = show;
            ghost.Statics[i]!.enabled = show;
            if (show)
            {
                any = true;
                Transform ghostTransform = ghost.StaticTransforms[i]!;
                // Static copies are placed where the source renderer is, not through the bone
                // pool.
                ghostTransform.SetPositionAndRotation(source!.position, source.rotation);
                ghostTransform.localScale = source.lossyScale;
            }
        }

        // Stale is returned only from the bone check above; an empty result only skips this ghost.
        return any ? PoseResult.Ok : PoseResult.NothingToShow;
    }

    private static Vector3 Center(int[] indices, Vector3[] positions)
    {
        float x = 0f, y = 0f, z = 0f;
        for (int i = 0; i < indices.Length; i++)
        {
            Vector3 p = positions[indices[i]];
            x += p.x;
            y += p.y;
            z += p.z;
        }
        // Dividing by at least 1 keeps an empty index list from dividing by zero; it then returns
        // the origin.
        float inv = 1f / Math.Max(1, indices.Length);
        return new Vector3(x * inv, y * inv, z * inv);
    }

    private static void ReportFar(ref bool reported, string name, float distSq)
    {
        // The flag lives on the part profile, so each part is logged at most once per profile
        // build.
        if (reported)
        {
            return;
        }
        reported = true;
        Main.Log.Msg($"Leaving '{name}' out of afterimages: it's {Math.Sqrt(distSq):0.0} m from you, so it isn't following your body.");
    }

    private void DestroyAvatarGhost(AvatarGhost ghost)
    {
        if (ghost is null)
        {
            return;
        }
        if (FxMath.Alive(ghost.Root))
        {
            // Destroys the ghost's hierarchy and its own material; the meshes are shared with the
            // avatar and are left alone.
            UnityEngine.Object.Destroy(ghost.Root);
        }
        MaterialFactory.Destroy(ghost.Material);
    }

    private void SpawnItemParts(Snapshot snapshot, PlayerScanner scanner, float now, Vector3 body)
    {
        // Each snapshot owns one item material, recreated when it is gone or was made in an older
        // material generation.
        if (!FxMath.Alive(snapshot.ItemMaterial) || snapshot.ItemMaterialGeneration != MaterialFactory.Generation)
        {
            MaterialFactory.Destroy(snapshot.ItemMaterial);
            snapshot.ItemMaterial = MaterialFactory.Create(
                "Afterimage Item",
                GhostBlend,
                new Color(1f, 1f, 1f, 0f),
                RenderOrder.Afterimage,
                cullOff: false,
                alwaysOnTop: false);
            snapshot.ItemMaterialGeneration = MaterialFactory.Generation;
        }
        if (snapshot.ItemMaterial == null)
        {
            return;
        }

        int budget = MaxItemPartsPerSnapshot;
        // The material's pointer identifies it, so a pooled part with matching slots can keep its
        // material array.
        IntPtr materialKey = snapshot.ItemMaterial!.Pointer;
        // Items farther from the body than the avatar's reach plus a margin are
        // left out.
        float itemReach = (_profile?.Reach ?? 2.5f) + 1.5f;
        float itemReachSq = itemReach * itemReach;
        // The budget check in both loops stops the whole gather at the 48th part.
        for (int r = 0; r < scanner.ItemRoots.Count && budget > 0; r++)
        {
            UnityEngine.GameObject? root = scanner.ItemRoots[r];
            if (!FxMath.Alive(root))
            {
                continue;
            }

            // Renderer lists are cached per root and refreshed at most once a second.
            ItemSources sources = GetItemSources(root!, now);
            for (int i = 0; i < sources.Renderers.Count && budget > 0; i++)
            {
                UnityEngine.MeshRenderer renderer = sources.Renderers[i]!;
                UnityEngine.MeshFilter filter = sources.Filters[i]!;
                if (!FxMath.Alive(renderer) || !FxMath.Alive(filter))
                {
                    continue;
                }
                // Hidden item renderers are skipped, so the ghost matches what is currently drawn.
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                UnityEngine.Mesh? mesh = filter.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Transform source = renderer.transform;
                Vector3 position = source.position;
                // Renderers of an item far from the body are skipped one by one, not by root.
                if (FxMath.DistanceSq(position, body) > itemReachSq)
                {
                    continue;
                }

                ItemPart part = RentItemPart();
                part.Go!.layer = renderer.gameObject.layer;
                // The item's shared mesh is referenced, not copied, so the part follows later
                // edits to that mesh.
                part.Filter!.sharedMesh = mesh;

                int slots = SubMeshCount(mesh);
                // The material array is reassigned only when the slot count or the material
                // changed.
                if (part.MaterialSlots != slots || part.MaterialKey != materialKey)
                {
                    part.Renderer!.sharedMaterials = new Il2CppReferenceArray<UnityEngine.Material>(RendererUtil.Repeat(snapshot.ItemMaterial, slots));
                    part.MaterialSlots = slots;
                    part.MaterialKey = materialKey;
                }

                part.Transform!.SetPositionAndRotation(position, source.rotation);
                part.Transform.localScale = source.lossyScale;
                // The position is kept for UpdateLive's eye-distance check, since the part doesn't
                // move afterwards.
                part.Position = position;
                // Cleared so the first revealed frame in UpdateLive turns the part on if it is far
                // enough from the eye.
                part.Shown = false;
                snapshot.Items.Add(part);
                budget--;
            }
        }
    }

    private ItemSources GetItemSources(UnityEngine.GameObject root, float now)
    {
        IntPtr key = root.Pointer;
        if (!_itemSources.TryGetValue(key, out ItemSources? sources))
        {
            // Dead roots pile up over time; start over once the cache grows large.
            if (_itemSources.Count > 128)
            {
                _itemSources.Clear();
            }
            sources = new ItemSources();
            _itemSources[key] = sources;
        }

        // A new entry has RefreshAt 0, so it is filled on first use; later refreshes come at most
        // once a second.
        if (now >= sources.RefreshAt)
        {
            sources.RefreshAt = now + 1f;
            sources.Renderers.Clear();
            sources.Filters.Clear();

            // Inactive children are included, and SpawnItemParts checks each one's active state
            // per spawn; Renderers and Filters stay parallel by index.
            foreach (UnityEngine.MeshRenderer? renderer in root.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                UnityEngine.MeshFilter? filter = renderer.GetComponent<UnityEngine.MeshFilter>();
                if (filter == null)
                {
                    continue;
                }
                sources.Renderers.Add(renderer);
                sources.Filters.Add(filter);
            }
        }

        return sources;
    }

    private ItemPart RentItemPart()
    {
        while (_itemPool.Count > 0)
        {
            ItemPart part = _itemPool.Pop();
            // Parts whose GameObject was destroyed are dropped here.
            if (FxMath.Alive(part.Go))
            {
                return part;
            }
        }

        // A new part starts inactive with MaterialSlots at -1, so its first use always assigns
        // materials.
        var go = new UnityEngine.GameObject("[SandevistanFX] Afterimage Item");
        go.SetActive(false);
        FxMath.AttachAtOrigin(go.transform, _root!.transform);

        var created = new ItemPart
        {
            Go = go,
            Transform = go.transform,
            Filter = go.AddComponent<UnityEngine.MeshFilter>(),
            Renderer = go.AddComponent<UnityEngine.MeshRenderer>()
        };
        RendererUtil.DisableShadows(created.Renderer!);
        return created;
    }

    private bool EnsureRoot()
    {
        if (FxMath.Alive(_root))
        {
            return true;
        }

        // A destroyed root took its children with it, so the pools and live list are emptied
        // without destroying anything.
        _live.Clear();
        _avatarPool.Clear();
        _itemPool.Clear();
        _avatarGhostsCreated = 0;
        _root = new UnityEngine.GameObject("[SandevistanFX] Afterimages");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // Always ends with a live root, so this currently returns true every time.
        return true;
    }

    /// <summary>
    /// Build (or, when the avatar changed, rebuild) the body profile from the
    /// avatar's mesh renderers and bones.
    /// </summary>
    private void EnsureProfile(float now, bool immediate = true)
    {
        // Without a rig or avatar the current profile is kept untouched.
        RigManager? rig = Player.RigManager;
        if (!FxMath.Alive(rig))
        {
            return;
        }
        Il2CppSLZ.VRMK.Avatar? avatar = rig!.avatar;
        if (!FxMath.Alive(avatar))
        {
            return;
        }

        IntPtr key = avatar!.Pointer;
        // A new avatar pointer restarts the settle timer and clears the rebuild throttle, turning
        // validation back on.
        if (key != _seenAvatar)
        {
            _seenAvatar = key;
            _seenAvatarAt = now;
            _rebuildTimes.Clear();
            _validationOff = false;
        }

        if (_profile is not null && _profile.AvatarKey == key)
        {
            // A stale bone seen during Spawn rebuilds at once, ahead of the validation timer.
            if (_forceRebuild)
            {
                Rebuild(avatar!.gameObject, key, now);
            }
            else if (now >= _nextValidate)
            {
                _nextValidate = now + ValidateInterval;
                // With validation off only part motion is tracked; a destroyed bone still forces a
                // rebuild through Spawn.
                if (_validationOff)
                {
                    // The avatar keeps changing its meshes; re-checking them every
                    // half second would just rebuild forever. Switching avatars
                    // resets this.
                    TrackPartMotion();
                }
                else if (!ProfileMatches(avatar!.gameObject))
                {
                    Main.Log.Msg("Avatar meshes or bones changed; refreshing afterimages.");
                    Rebuild(avatar!.gameObject, key, now);
                }
                else
                {
                    TrackPartMotion();
                }
            }
            return;
        }

        // Only Prewarm waits out the settle time; Tick passes immediate and builds at once.
        if (!immediate && now - _seenAvatarAt < AvatarSettleTime)
        {
            // A new avatar is still being set up: wait a moment before measuring it.
            return;
        }
        // A failed avatar is retried only after its 2 s wait.
        if (key == _failedAvatar && now < _profileRetryAt)
        {
            return;
        }

        Rebuild(avatar!.gameObject, key, now);
    }

    private void Rebuild(UnityEngine.GameObject avatar, IntPtr key, float now)
    {
        // Live snapshots are recycled first so their ghosts return to the pool, and DropProfile
        // then destroys them with the pool.
        HideAll();
        DropProfile();

        // An avatar whose meshes keep changing would otherwise rebuild itself
        // forever.
        _rebuildTimes.Enqueue(now);
        // Only rebuilds from the last 10 s are counted.
        while (_rebuildTimes.Count > 0 && now - _rebuildTimes.Peek() > 10f)
        {
            _rebuildTimes.Dequeue();
        }
        // The fifth rebuild within 10 s switches validation off: rebuilds at 0, 2, 4, 6 and 8 s
        // trip it on the last.
        if (_rebuildTimes.Count > 4 && !_validationOff)
        {
            _validationOff = true;
            Main.Log.Warning("This avatar keeps changing its meshes; afterimages will stop re-checking it until you switch avatars.");
        }
        // Each build gets a new id, so no old ghost passes Reusable.
        _profile = BuildProfile(avatar, key, ++_nextProfileId);
        _nextValidate = now + ValidateInterval;
        if (_profile is null)
        {
            // A failed build is recorded so EnsureProfile waits 2 s before trying this avatar
            // again.
            _failedAvatar = key;
            _profileRetryAt = now + 2f;
        }
    }

    /// <summary>
    /// Judge each rendered part on its motion relative to the head (see
    /// <see cref="PartMotion"/>).
    /// </summary>
    private void TrackPartMotion()
    {
        // Motion is judged against the head; without one, nothing is tracked this time.
        Transform? head = Player.Head;
        if (!FxMath.Alive(head))
        {
            return;
        }
        Vector3 headPosition = head!.position;

        AvatarProfile profile = _profile!;
        if (_bonePositions.Length < profile.Bones.Length)
        {
            _bonePositions = new Vector3[profile.Bones.Length];
        }
        for (int i = 0; i < profile.Bones.Length; i++)
        {
            Transform? bone = profile.Bones[i];
            if (bone == null)
            {
                // A destroyed bone stops tracking for this round; the next Spawn reports Stale and
                // forces a rebuild.
                return;
            }
            _bonePositions[i] = bone!.position;
        }

        for (int i = 0; i < profile.Skinned.Count; i++)
        {
            SkinnedProfile part = profile.Skinned[i];
            // Fed between spawns too, so PartMotion can judge parts before any ghost is posed.
            part.Motion.Update(Center(part.UniqueBones, _bonePositions), headPosition, part.Name);
        }
        for (int i = 0; i < profile.Statics.Count; i++)
        {
            StaticProfile part = profile.Statics[i];
            if (FxMath.Alive(part.Source))
            {
                part.Motion.Update(part.Source!.transform.position, headPosition, part.Name);
            }
        }
    }

    /// <summary>
    /// Checks that the avatar is still the same body: its skinned and static meshes,
    /// their bone arrays, their root bones and their component counts.
    /// </summary>
    private bool ProfileMatches(UnityEngine.GameObject avatar)
    {
        AvatarProfile profile = _profile!;

        // Compares each profiled skinned part with its source: live renderer, same mesh, same root
        // bone and same bone array by pointer.
        for (int i = 0; i < profile.Skinned.Count; i++)
        {
            SkinnedProfile part = profile.Skinned[i];
            SkinnedMeshRenderer? source = part.Source;
            if (!FxMath.Alive(source))
            {
                return false;
            }
            if (PointerOf(source!.sharedMesh) != part.MeshKey)
            {
                return false;
            }
            if (PointerOf(source.rootBone) != part.RootKey)
            {
                return false;
            }
            Il2CppReferenceArray<Transform> bones = source.bones;
            if (bones!.Length != part.BoneKeys.Length)
            {
                return false;
            }
            for (int b = 0; b < part.BoneKeys.Length; b++)
            {
                if (PointerOf(bones[b]) != part.BoneKeys[b])
                {
                    return false;
                }
            }
        }

        // Static parts must keep a live renderer and filter showing the same mesh.
        for (int i = 0; i < profile.Statics.Count; i++)
        {
            StaticProfile part = profile.Statics[i];
            if (!FxMath.Alive(part.Source) || !FxMath.Alive(part.Filter))
            {
                return false;
            }
            if (PointerOf(part.Filter!.sharedMesh) != part.MeshKey)
            {
                return false;
            }
        }

        // The counts include renderers BuildProfile skipped, so adding or removing any renderer
        // under the avatar also fails the match.
        if (avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != profile.SkinnedComponentCount)
        {
            return false;
        }
        if (avatar.GetComponentsInChildren<MeshRenderer>(true).Length != profile.StaticComponentCount)
        {
            return false;
        }

        return true;
    }

    private static IntPtr PointerOf(UnityEngine.Object? obj)
    {
        // Destroyed or null objects map to IntPtr.Zero, which is also what BuildProfile stored for
        // missing ones.
        return obj == null ? IntPtr.Zero : obj.Pointer;
    }

    private void DropProfile()
    {
        // Every pooled ghost is destroyed; ghosts still held by live snapshots are destroyed later
        // when returned, since they then fail Reusable.
        while (_avatarPool.Count > 0)
        {
            DestroyAvatarGhost(_avatarPool.Pop());
        }
        // The pool is empty now, so the count of prewarmed ghosts starts over.
        _avatarGhostsCreated = 0;
        // Clearing the profile also makes SetHeadHidden and posing skip until a rebuild.
        _profile = null;
        _forceRebuild = false;
    }

    private static AvatarProfile? BuildProfile(UnityEngine.GameObject avatar, IntPtr key, int id)
    {
        // Found once per build; it decides which statics and bones count as head.
        Transform? head = FindHead(avatar);

        var profile = new AvatarProfile
        {
            AvatarKey = key,
            Id = id
        };

        // Bones referenced by the skinned parts form one shared pool, so a body
        // rendered by several mesh renderers doesn't get several copies of its
        // skeleton. Each renderer keeps its own list of indices into that pool.
        var union = new List<Transform?>();
        var unionIndex = new Dictionary<IntPtr, int>();
        // Returns -1 for a null bone and otherwise the bone's pool index, adding it on first
        // sight, with bones told apart by native pointer.
        int IndexOf(Transform? bone)
        {
            if (bone == null)
            {
                return -1;
            }
            if (unionIndex.TryGetValue(bone.Pointer, out int existing))
            {
                return existing;
            }
            int added = union.Count;
            union.Add(bone);
            unionIndex[bone.Pointer] = added;
            return added;
        }

        foreach (SkinnedMeshRenderer? smr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Counted before any skip, so the total matches ProfileMatches' raw component count.
            profile.SkinnedComponentCount++;
            if (smr == null)
            {
                continue;
            }

            Mesh? mesh = smr!.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            Il2CppReferenceArray<Transform> bones = smr.bones;
            int count = bones!.Length;
            // Renderers without bones are skipped, since posing works only through bones.
            if (count == 0)
            {
                continue;
            }

            Transform? rootBone = smr.rootBone;
            // Without a root bone the renderer's own transform is pooled and used as the root.
            int rootIndex = IndexOf(rootBone != null ? rootBone : smr.transform);

            var boneMap = new int[count];
            var boneKeys = new IntPtr[count];
            var seen = new HashSet<int>();
            for (int b = 0; b < count; b++)
            {
                Transform? bone = bones[b];
                boneKeys[b] = PointerOf(bone);
                int index = IndexOf(bone);
                // Null bone slots are bound to the root, so every slot maps to a real ghost bone.
                boneMap[b] = index < 0 ? rootIndex : index;
                if (index >= 0)
                {
                    seen.Add(index);
                }
            }
            // With no real bones the root alone is the part's centre for the reach and motion
            // checks.
            if (seen.Count == 0)
            {
                seen.Add(rootIndex);
            }

            // The set's order is not meaningful, but Center only averages, so order doesn't
            // matter.
            var unique = new int[seen.Count];
            seen.CopyTo(unique);

            profile.Skinned.Add(new SkinnedProfile
            {
                Source = smr,
                Name = smr.name,
                BoneMap = boneMap,
                UniqueBones = unique,
                RootIndex = rootIndex,
                SubMeshCount = SubMeshCount(mesh!),
                BlendShapeCount = BlendShapeCount(mesh!),
                MeshKey = mesh!.Pointer,
                RootKey = PointerOf(rootBone),
                BoneKeys = boneKeys
            });
        }

        // Static meshes (hair, props...) come from mesh renderers that have a
        // mesh filter.
        foreach (MeshRenderer? mr in avatar.GetComponentsInChildren<MeshRenderer>(true))
        {
            profile.StaticComponentCount++;
            if (mr == null)
            {
                continue;
            }

            MeshFilter? mf = mr!.GetComponent<MeshFilter>();
            if (mf == null)
            {
                continue;
            }

            Mesh? mesh = mf!.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            profile.Statics.Add(new StaticProfile
            {
                Source = mr,
                Filter = mf,
                Name = mr.name,
                // A static mesh belongs to the head when its renderer is a child of
                // the head bone (eyebrows, eyelashes, irises...).
                IsHead = head != null && FxMath.IsDescendantOf(mr.transform!, head!),
                SubMeshCount = SubMeshCount(mesh!),
                MeshKey = mesh!.Pointer
            });
        }

        // An avatar with nothing to copy yields null, which Rebuild treats as a failed build.
        if (profile.Skinned.Count == 0 && profile.Statics.Count == 0)
        {
            return null;
        }

        // The pool is fixed here; every ghost gets one bone per entry, in this order.
        profile.Bones = union.ToArray();

        var headBones = new List<int>();
        if (head != null)
        {
            for (int b = 0; b < profile.Bones.Length; b++)
            {
                if (FxMath.IsDescendantOf(profile.Bones[b]!, head!))
                {
                    headBones.Add(b);
                }
            }
        }
        profile.HeadBones = headBones.ToArray();

        float size = SkeletonSize(profile.Bones);
        // Reach is 1.25 times the skeleton size but at least 2.5 m: size 1.8 gives 2.25, raised to
        // 2.5; size 3 gives 3.75.
        profile.Reach = Math.Max(2.5f, size * 1.25f);

        var summary = new StringBuilder();
        for (int i = 0; i < profile.Skinned.Count; i++)
        {
            summary.Append(i == 0 ? "" : ", ").Append(profile.Skinned[i].Name);
        }
        Main.Log.Msg($"Afterimage profile built: {profile.Skinned.Count} skinned mesh(es) [{summary}], {profile.Statics.Count} static mesh(es), {profile.Bones.Length} bones, size {size:0.0} m{(head == null ? ", no head bone found" : ", head found")}");
        return profile;
    }

    /// <summary>
    /// The diagonal of the box around the avatar's bones.
    /// </summary>
    private static float SkeletonSize(Transform?[] bones)
    {
        // Builds an axis-aligned box over the live bones and returns its diagonal.
        bool any = false;
        Vector3 min = default;
        Vector3 max = default;
        for (int i = 0; i < bones.Length; i++)
        {
            Transform? bone = bones[i];
            if (bone == null)
            {
                continue;
            }
            Vector3 p = bone!.position;
            if (!any)
            {
                min = p;
                max = p;
                any = true;
                continue;
            }
            if (p.x < min.x) min.x = p.x;
            if (p.y < min.y) min.y = p.y;
            if (p.z < min.z) min.z = p.z;
            if (p.x > max.x) max.x = p.x;
            if (p.y > max.y) max.y = p.y;
            if (p.z > max.z) max.z = p.z;
        }
        // With no live bones min and max stay at zero, so the size is 0 and Reach falls back to
        // 2.5 m.
        return (float)Math.Sqrt(FxMath.DistanceSq(min, max));
    }

    /// <summary>
    /// The head bone, if the avatar declares one. Falls back to a transform named
    /// like a head, in case the rig doesn't declare its bones.
    /// </summary>
    private static Transform? FindHead(UnityEngine.GameObject avatar)
    {
        // The humanoid lookup comes first; any exception from it is logged and the name search is
        // used instead.
        try
        {
            Transform? fromAnimator = FindHumanoidHead(avatar);
            if (fromAnimator != null)
            {
                return fromAnimator;
            }
        }
        catch (Exception ex)
        {
            Main.Log.Warning("Humanoid head lookup failed, searching by name instead: " + ex.Message);
        }

        foreach (Transform? transform in avatar.GetComponentsInChildren<Transform>(true))
        {
            if (transform == null)
            {
                continue;
            }
            string name = transform!.name;
            // Takes the first transform with "head" in its name that contains neither "end" nor
            // "top": "Head" qualifies, "HeadTop_End" doesn't.
            if (name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("end", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("top", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return transform;
            }
        }
        return null;
    }

    // Kept in its own method so a failure surfaces in the caller's try block.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Transform? FindHumanoidHead(UnityEngine.GameObject avatar)
    {
        // Takes the first Animator under the avatar, inactive ones included, and asks it for the
        // humanoid head bone.
        UnityEngine.Animator? animator = avatar.GetComponentInChildren<UnityEngine.Animator>(true);
        if (animator == null)
        {
            return null;
        }
        return animator!.GetBoneTransform(UnityEngine.HumanBodyBones.Head);
    }

    // Once a mesh API has thrown, it isn't called again.
    private static bool _meshInfoBroken;
    /// <summary>
    /// Static, so once a mesh call fails it stays off for every avatar until the game restarts.
    /// </summary>
    private static bool _blendShapesBroken;

    private static int SubMeshCount(UnityEngine.Mesh? mesh)
    {
        // Falls back to one material slot when mesh info is unavailable.
        if (_meshInfoBroken || mesh == null)
        {
            return 1;
        }
        try
        {
            // Floored at 1, so every renderer gets at least one material slot.
            return Math.Max(1, ReadSubMeshCount(mesh!));
        }
        catch (Exception ex)
        {
            _meshInfoBroken = true;
            Main.Log.Warning("Couldn't read sub-mesh counts (afterimages use one material slot): " + ex.Message);
            return 1;
        }
    }

    // Kept in its own method so a failure surfaces in the caller's try block.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int ReadSubMeshCount(UnityEngine.Mesh mesh)
    {
        return mesh.subMeshCount;
    }

    private static int BlendShapeCount(UnityEngine.Mesh? mesh)
    {
        if (_blendShapesBroken || mesh == null)
        {
            // Zero means blend shapes are never copied for this part.
            return 0;
        }
        try
        {
            return ReadBlendShapeCount(mesh!);
        }
        catch (Exception ex)
        {
            _blendShapesBroken = true;
            Main.Log.Warning("Couldn't read blend shapes (afterimages keep a neutral face): " + ex.Message);
            return 0;
        }
    }

    // Kept in its own method so a failure surfaces in the caller's try block.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int ReadBlendShapeCount(UnityEngine.Mesh mesh)
    {
        return mesh.blendShapeCount;
    }

    private static void CopyBlendShapes(SkinnedMeshRenderer from, SkinnedMeshRenderer to, int count)
    {
        // After one failure, blend shapes are no longer copied for any ghost.
        if (_blendShapesBroken)
        {
            return;
        }

        try
        {
            CopyBlendShapeWeights(from, to, count);
        }
        catch (Exception ex)
        {
            _blendShapesBroken = true;
            Main.Log.Warning("Couldn't copy blend shapes (afterimages keep a neutral face): " + ex.Message);
        }
    }

    // Kept in its own method so a failure surfaces in the caller's try block.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CopyBlendShapeWeights(SkinnedMeshRenderer from, SkinnedMeshRenderer to, int count)
    {
        // Indices match because the ghost renderer uses the source's own shared mesh.
        for (int i = 0; i < count; i++)
        {
            to.SetBlendShapeWeight(i, from.GetBlendShapeWeight(i));
        }
    }

    /// <summary>
    /// Tells whether a part follows the player: once the head has travelled far
    /// enough from the reference point, a part that barely moved is left behind.
    /// </summary>
    private sealed class PartMotion
    {
        /// <summary>
        /// The head must travel 1 m from the reference before a verdict, and a part that moved less
        /// than 10 cm meanwhile counts as stationary.
        /// </summary>
        private const float HeadTravel = 1f;
        private const float StillLimit = 0.1f;
        private Vector3 _refPart;
        private Vector3 _refHead;
        private bool _hasRef;
        /// <summary>
        /// Limits the stationary message to one per part profile.
        /// </summary>
        private bool _reported;

        /// <summary>True when the part stayed put the last time the head travelled
        /// far enough to judge it.</summary>
        public bool Stationary;

        /// <returns>True when the part is held back from the ghost.</returns>
        public bool Update(Vector3 part, Vector3 head, string name)
        {
            // The first call only records both positions and returns the initial verdict, which is
            // false.
            if (!_hasRef)
            {
                _refPart = part;
                _refHead = head;
                _hasRef = true;
                return Stationary;
            }

            // Until the head has travelled 1 m the previous verdict stands.
            if (FxMath.DistanceSq(head, _refHead) < HeadTravel * HeadTravel)
            {
                return Stationary;
            }

            // Head moved 1.2 m while the part moved 4 cm: 0.0016 < 0.01, so the part is held back;
            // a later judgment can clear it.
            Stationary = FxMath.DistanceSq(part, _refPart) < StillLimit * StillLimit;
            if (Stationary && !_reported)
            {
                _reported = true;
                Main.Log.Msg($"Leaving '{name}' out of afterimages: it stays put while you move, so it isn't part of your body.");
            }

            // References restart after every judgment, so each verdict covers one stretch of head
            // travel.
            _refPart = part;
            _refHead = head;
            return Stationary;
        }
    }

    private sealed class SkinnedProfile
    {
        public SkinnedMeshRenderer? Source;
        public string Name = "";
        /// <summary>
        /// For each bone slot of the source renderer, its index in the profile's bone pool.
        /// </summary>
        public int[] BoneMap = new int[0];
        /// <summary>Distinct indices into the profile's bone pool.</summary>
        public int[] UniqueBones = new int[0];
        /// <summary>
        /// Pool index of the root bone, or of the renderer's own transform when it has no root
        /// bone.
        /// </summary>
        public int RootIndex;
        public int SubMeshCount;
        public int BlendShapeCount;
        /// <summary>
        /// Pointers captured at build time; ProfileMatches compares the live renderer against them.
        /// </summary>
        public IntPtr MeshKey;
        public IntPtr RootKey;
        public IntPtr[] BoneKeys = new IntPtr[0];
        /// <summary>
        /// Per-part motion state, kept across spawns and discarded with the profile.
        /// </summary>
        public readonly PartMotion Motion = new();
        public bool ReportedFar;
    }

    private sealed class StaticProfile
    {
        public UnityEngine.MeshRenderer? Source;
        public UnityEngine.MeshFilter? Filter;
        public string Name = "";
        /// <summary>
        /// Set when the renderer sits under the head transform; SetHeadHidden toggles these
        /// renderers directly.
        /// </summary>
        public bool IsHead;
        public int SubMeshCount;
        public IntPtr MeshKey;
        public readonly PartMotion Motion = new();
        public bool ReportedFar;
    }

    private sealed class AvatarProfile
    {
        /// <summary>
        /// Matches AvatarGhost.ProfileId for ghosts built from this profile.
        /// </summary>
        public int Id;
        public IntPtr AvatarKey;
        /// <summary>
        /// Shared bone pool of all skinned parts; ghost bones are indexed the same way.
        /// </summary>
        public Transform?[] Bones = new Transform[0];
        public readonly List<SkinnedProfile> Skinned = new();
        public readonly List<StaticProfile> Statics = new();
        /// <summary>
        /// Pool indices of bones under the head transform.
        /// </summary>
        public int[] HeadBones = new int[0];
        /// <summary>
        /// Max distance from the body at which a part is still copied; also widens the item reach.
        /// </summary>
        public float Reach;
        /// <summary>
        /// Raw renderer counts under the avatar at build time, skipped ones included.
        /// </summary>
        public int SkinnedComponentCount;
        public int StaticComponentCount;
    }

    private sealed class AvatarGhost
    {
        public UnityEngine.GameObject? Root;
        public Transform?[] Bones = new Transform[0];
        /// <summary>
        /// Head bone scales from the last pose, parallel to the profile's HeadBones.
        /// </summary>
        public Vector3[] HeadScales = new Vector3[0];
        public SkinnedMeshRenderer?[] Skinned = new SkinnedMeshRenderer[0];
        /// <summary>
        /// Visibility chosen by the last pose, kept so head hiding doesn't turn on parts posing
        /// turned off.
        /// </summary>
        public bool[] SkinnedOn = new bool[0];
        public UnityEngine.MeshRenderer?[] Statics = new UnityEngine.MeshRenderer[0];
        public Transform?[] StaticTransforms = new Transform[0];
        public bool[] StaticOn = new bool[0];
        public UnityEngine.Material? Material;
        /// <summary>
        /// Material generation and profile id at creation; Reusable compares both with the current
        /// ones.
        /// </summary>
        public int Generation;
        public int ProfileId;
    }

    private sealed class ItemPart
    {
        public UnityEngine.GameObject? Go;
        public Transform? Transform;
        public UnityEngine.MeshFilter? Filter;
        public UnityEngine.MeshRenderer? Renderer;
        /// <summary>
        /// World position at spawn, used for the eye-distance check.
        /// </summary>
        public Vector3 Position;
        public bool Shown;
        /// <summary>
        /// Slot count and material pointer last assigned, so SpawnItemParts can skip reassigning
        /// materials.
        /// </summary>
        public int MaterialSlots = -1;
        public IntPtr MaterialKey = IntPtr.Zero;
    }

    private sealed class Snapshot
    {
        /// <summary>
        /// Clock time at spawn, for lifetime and reveal delay.
        /// </summary>
        public float Born;
        public Color Color;
        /// <summary>
        /// Eye and hand positions at spawn; reveal and head hiding measure from these.
        /// </summary>
        public Vector3 Eye;
        public Vector3 LeftHand;
        public Vector3 RightHand;
        public bool HasLeftHand;
        public bool HasRightHand;
        /// <summary>
        /// Set once the snapshot reaches full opacity; cleared on recycle.
        /// </summary>
        public bool Revealed;
        public bool HeadHidden;
        public AvatarGhost? Avatar;
        /// <summary>
        /// Owned by this snapshot and kept across pooling; recreated when its material generation
        /// is stale.
        /// </summary>
        public UnityEngine.Material? ItemMaterial;
        public int ItemMaterialGeneration;
        public readonly List<ItemPart> Items = new();
    }

    private sealed class ItemSources
    {
        /// <summary>
        /// Clock time after which the lists are rebuilt.
        /// </summary>
        public float RefreshAt;
        public readonly List<UnityEngine.MeshRenderer?> Renderers = new();
        public readonly List<UnityEngine.MeshFilter?> Filters = new();
    }

    private struct PlayerPose
    {
        public Vector3 Eye;
        /// <summary>
        /// Head position when available, else the eye; the reference for all reach and motion
        /// checks during a spawn.
        /// </summary>
        public Vector3 Body;
        public Vector3 LeftHand;
        public Vector3 RightHand;
        public bool HasLeftHand;
        public bool HasRightHand;

        public static PlayerPose Read(UnityEngine.Camera camera)
        {
            var pose = new PlayerPose
            {
                Eye = camera.transform.position
            };
            // Hands are read only when alive; their Has flags gate the reveal checks and point
            // gathering.
            pose.Body = BodyReference(pose.Eye);

            Il2CppSLZ.Marrow.Hand? left = Player.LeftHand;
            if (FxMath.Alive(left))
            {
                pose.LeftHand = left!.transform.position;
                pose.HasLeftHand = true;
            }
            Il2CppSLZ.Marrow.Hand? right = Player.RightHand;
            if (FxMath.Alive(right))
            {
                pose.RightHand = right!.transform.position;
                pose.HasRightHand = true;
            }

            return pose;
        }
    }

    /// <summary>
    /// Result of posing a ghost; Spawn keeps the ghost only on Ok and forces a rebuild only on
    /// Stale.
    /// </summary>
    private enum PoseResult
    {
        /// <summary>The ghost holds a body: show it.</summary>
        Ok,
        /// <summary>No part of the body is shown this time; the profile stays as it is.</summary>
        NothingToShow,
        /// <summary>A bone of the profile is gone - rebuild.</summary>
        Stale
    }

    /// <summary>Where the player itself is, for judging nearness.</summary>
    private static Vector3 BodyReference(Vector3 fallback)
    {
        // Falls back to the given eye position when the player's head transform isn't alive.
        Transform? head = Player.Head;
        return FxMath.Alive(head) ? head!.position : fallback;
    }
}
