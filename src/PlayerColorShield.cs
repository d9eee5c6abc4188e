/*
 * Keeps the materials on a given set of renderers separate from the rest by swapping each original
 * shared material for a clone whose render queue comes from RenderOrder.PlayerQueue. Apply takes
 * the current renderer list, protects each one, and restores the originals on renderers missing
 * from the list. Clones are cached per original and reused across calls, while a reverse map lets
 * a material be recognized as a clone and mapped back. RestoreAll puts the originals back on every
 * tracked renderer and, when asked, destroys the cached clones. All keys are native pointers, so
 * separate wrapper objects for one native object share an entry.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SandevistanFX;

/// <summary>
/// Replaces the shared materials of the given renderers with per-material clones placed in the player's render
/// queue, and puts the original materials back when a renderer leaves the set or everything is restored.
/// </summary>
internal sealed class PlayerColorShield
{
    /// <summary>
    /// Renderers currently wearing clones, keyed by native pointer.
    /// </summary>
    private readonly Dictionary<nint, Renderer> _protected = new();

    /// <summary>Original material pointer → the clone created for it.</summary>
    private readonly Dictionary<nint, Material> _cloneByOriginal = new();

    /// <summary>Clone material pointer → original.</summary>
    private readonly Dictionary<nint, Material> _originalByClone = new();

    /// <summary>
    /// Scratch collections reused on every Apply call to avoid per-frame allocation.
    /// </summary>
    private readonly HashSet<nint> _seen = new();
    private readonly List<nint> _stale = new();

    public void Apply(List<Renderer> renderers)
    {
        _seen.Clear();
        for (int i = 0; i < renderers.Count; i++)
        {
            Renderer renderer = renderers[i];
            if (!FxMath.Alive(renderer))
            {
                continue;
            }

            nint ptr = renderer.Pointer;
            // A renderer listed twice is handled once.
            if (!_seen.Add(ptr))
            {
                continue;
            }

            EnsureProtected(renderer);
            // Stores the latest wrapper for the pointer; Restore later uses it.
            _protected[ptr] = renderer;
        }

        // Renderers that are no longer in the set get their original materials back.
        _stale.Clear();
        // Stale keys are collected first because removing entries while enumerating the dictionary
        // would throw.
        foreach (var pair in _protected)
        {
            if (!_seen.Contains(pair.Key))
            {
                _stale.Add(pair.Key);
            }
        }
        for (int i = 0; i < _stale.Count; i++)
        {
            // Originals go back before the entry is dropped; after removal the renderer would no
            // longer be reachable.
            Restore(_protected[_stale[i]]);
            _protected.Remove(_stale[i]);
        }
    }

    public void RestoreAll(bool destroyClones)
    {
        foreach (var pair in _protected)
        {
            Restore(pair.Value);
        }
        _protected.Clear();

        // Kept clones stay in the caches, so a later Apply reuses them instead of creating new
        // ones.
        if (!destroyClones)
        {
            return;
        }
        foreach (var pair in _cloneByOriginal)
        {
            if (FxMath.Alive(pair.Value))
            {
                Object.Destroy(pair.Value);
            }
        }
        _cloneByOriginal.Clear();
        _originalByClone.Clear();
    }

    /// <summary>
    /// Also true when no renderer is tracked but cached clones still exist.
    /// </summary>
    public bool IsActive => _protected.Count > 0 || _cloneByOriginal.Count > 0;

    /// <summary>
    /// Swaps each original material on the renderer for its clone; materials that already are clones stay.
    /// </summary>
    private void EnsureProtected(Renderer renderer)
    {
        Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
        int count = materials.Length;
        if (count == 0)
        {
            return;
        }
        Material[]? swapped = null;
        for (int m = 0; m < count; m++)
        {
            Material material = materials[m];
            // A slot that already holds a clone is left alone, so repeated Apply calls never clone
            // a clone.
            if (material == null || _originalByClone.ContainsKey(material.Pointer))
            {
                continue;
            }

            // The copy is made only when a slot actually changes; the whole array is written back
            // since sharedMaterials is assigned as one array.
            if (swapped == null)
            {
                swapped = new Material[count];
                for (int i = 0; i < count; i++)
                {
                    swapped[i] = materials[i];
                }
            }
            swapped[m] = CloneFor(material);
        }
        if (swapped != null)
        {
            renderer.sharedMaterials = swapped;
        }
    }

    private void Restore(Renderer renderer)
    {
        if (!FxMath.Alive(renderer))
        {
            return;
        }
        Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
        int count = materials.Length;
        Material[]? restored = null;
        for (int m = 0; m < count; m++)
        {
            Material material = materials[m];
            // Materials that aren't known clones, such as ones the game swapped in meanwhile, are
            // kept as they are.
            if (material == null || !_originalByClone.TryGetValue(material.Pointer, out Material? original))
            {
                continue;
            }

            if (restored == null)
            {
                restored = new Material[count];
                for (int i = 0; i < count; i++)
                {
                    restored[i] = materials[i];
                }
            }
            restored[m] = original;
        }
        if (restored != null)
        {
            renderer.sharedMaterials = restored;
        }
    }

    private Material CloneFor(Material original)
    {
        nint key = original.Pointer;
        // A cached clone is reused only while it's alive; a destroyed one is replaced with a fresh
        // copy.
        if (_cloneByOriginal.TryGetValue(key, out Material? existing) && FxMath.Alive(existing))
        {
            return existing!;
        }

        var clone = new Material(original);
        clone.name = original.name + " [SandevistanFX]";
        // HideAndDontSave keeps this throwaway out of scene serialization.
        clone.hideFlags = HideFlags.HideAndDontSave;
        // The clone keeps the original's shader and properties; only its queue moves, derived from
        // the original's queue.
        clone.renderQueue = RenderOrder.PlayerQueue(original.renderQueue);

        _cloneByOriginal[key] = clone;
        // The reverse entry is what lets EnsureProtected skip this clone and Restore map it back.
        _originalByClone[clone.Pointer] = original;
        return clone;
    }
}
