/*
 * Draws the full-screen grade as a root object parented to the camera, holding a tint quad and a
 * glow quad that each have their own material. Update builds the setup lazily and rebuilds it when
 * the camera, either material or the material generation changes. It also places the quads just in
 * front of the near plane and sets their colors from settings, scaled by the fade weight and the
 * flash. Where the material factory supports free blending, the tint multiplies the screen and the
 * glow adds to it. Otherwise the tint falls back to an alpha wash and the glow stays off. Owns
 * reports the quads so the player scanner can skip them.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SandevistanFX
{
    // The green color grade, rendered as two quads parented to the camera.
    internal sealed class ScreenGrade
    {
        /// <summary>
        /// Native pointers of the quads' renderers, looked up by Owns.
        /// </summary>
        private readonly HashSet<nint> _ownRenderers = new HashSet<nint>();

        private GameObject _root;
        private Camera _camera;
        private MeshRenderer _tint;
        private MeshRenderer _glow;
        private Material _tintMaterial;
        private Material _glowMaterial;
        /// <summary>
        /// Whether the current materials were built with free blending; this picks the color path
        /// in Update.
        /// </summary>
        private bool _freeBlend;
        /// <summary>
        /// MaterialFactory generation the current materials were built at.
        /// </summary>
        private int _generation;

        public bool Owns(Renderer renderer) => renderer != null && _ownRenderers.Contains(renderer.Pointer);

        public void Update(Camera camera, float weight, float flash)
        {
            // When both are zero the root is hidden rather than destroyed, so turning the grade
            // back on needs no rebuild.
            var wanted = weight > 0.0001f || flash > 0.0001f;
            if (!wanted)
            {
                if (FxMath.Alive(_root) && _root.activeSelf)
                    _root.SetActive(false);
                return;
            }

            // A missing camera or a failed build also hides the grade.
            if (!FxMath.Alive(camera) || !EnsureBuilt(camera))
            {
                if (FxMath.Alive(_root) && _root.activeSelf)
                    _root.SetActive(false);
                return;
            }

            if (!_root.activeSelf)
                _root.SetActive(true);

            // Just past the near plane, so nothing renders in between and buries it.
            var distance = Mathf.Max(_camera.nearClipPlane * 2f, 0.025f);
            // For example, a near plane of 0.01 gives max(0.02, 0.025) = 0.025 m, and a near plane
            // of 0.1 gives 0.2 m.
            _root.transform.localPosition = new Vector3(0f, 0f, distance);
            // Reset every frame so the quads face straight down the camera's view.
            _root.transform.localRotation = Quaternion.identity;

            var color = Settings.GradeColorValue;
            // The setting clamped to 0..1 and scaled by the fade weight; for example, 0.7 at
            // weight 0.5 gives 0.35.
            var strength = FxMath.Clamp01(Settings.GradeStrength.Value) * weight;
            var activation = flash * FxMath.Clamp01(Settings.ActivationFlash.Value);

            if (_freeBlend)
            {
                // Multiply path: strength 0 leaves white, which changes nothing, and strength 1
                // multiplies by the full grade color.
                var mixed = FxMath.Lerp(new Color(1f, 1f, 1f, 1f), color, strength);
                mixed.a = 1f; // colour only on the way out, never a see-through screen
                MaterialFactory.SetColor(_tintMaterial, mixed);

                // Adds 60% of the flash on top of the weighted glow; for example, weight 1,
                // GlowStrength 0.1, flash 1 and ActivationFlash 0.5 give 0.1 + 0.3 = 0.4.
                var glow = FxMath.Clamp01(Settings.GlowStrength.Value) * weight + activation * 0.6f;
                // The glow quad is switched off rather than drawn at near-zero intensity.
                var showGlow = glow > 0.001f;
                _glow.enabled = showGlow;
                if (showGlow)
                    MaterialFactory.SetColor(_glowMaterial, new Color(color.r, color.g, color.b, FxMath.Clamp01(glow)));
            }
            else
            {
                // Alpha path: for example, strength 0.7 with no flash gives alpha 0.315, and a
                // full flash at ActivationFlash 0.5 adds 0.175.
                var alpha = FxMath.Clamp01(strength * 0.45f + activation * 0.35f);
                MaterialFactory.SetColor(_tintMaterial, new Color(color.r, color.g, color.b, alpha));
                _glow.enabled = false;
            }
        }

        public void Destroy()
        {
            if (FxMath.Alive(_root))
                Object.Destroy(_root);

            // Materials are released through the factory, and the fields below are nulled so
            // EnsureBuilt treats the setup as gone.
            MaterialFactory.Destroy(_tintMaterial);
            MaterialFactory.Destroy(_glowMaterial);

            _root = null;
            _camera = null;
            _tint = null;
            _glow = null;
            _tintMaterial = null;
            _glowMaterial = null;
            _ownRenderers.Clear();
        }

        private bool EnsureBuilt(Camera camera)
        {
            // The setup is reused only if the root, the camera, both materials and the generation
            // all still match the requested camera.
            if (FxMath.Alive(_root) && FxMath.Alive(_camera) && _camera.Pointer == camera.Pointer &&
                FxMath.Alive(_tintMaterial) && FxMath.Alive(_glowMaterial) && _generation == MaterialFactory.Generation)
            {
                return true;
            }

            // Any mismatch tears everything down before rebuilding from scratch.
            Destroy();

            // If the factory isn't ready, the grade stays hidden and the build is tried again on
            // the next Update.
            if (!MaterialFactory.Ready())
                return false;

            _freeBlend = MaterialFactory.UsesFreeBlend;
            _tintMaterial = MaterialFactory.Create("Grade",
                _freeBlend ? BlendKind.Multiply : BlendKind.Alpha,
                new Color(1f, 1f, 1f, 0f), RenderOrder.GradeTint, true, true);
            _glowMaterial = MaterialFactory.Create("Glow", BlendKind.Additive,
                new Color(0f, 0f, 0f, 0f), RenderOrder.GradeGlow, true, true);

            // If either creation fails, both are undone, so no half-built state remains.
            if (_tintMaterial == null || _glowMaterial == null)
            {
                Destroy();
                return false;
            }

            _camera = camera;
            _generation = MaterialFactory.Generation;

            _root = new GameObject("[SandevistanFX] Screen Grade");
            // The root goes on a layer the camera renders, so the quads are visible to it.
            _root.layer = PickLayer(camera);
            FxMath.AttachAtOrigin(_root.transform, camera.transform);

            _tint = CreateQuad("Tint", _tintMaterial);
            _glow = CreateQuad("Glow", _glowMaterial);
            return true;
        }

        private MeshRenderer CreateQuad(string name, Material material)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // DestroyImmediate removes the primitive's collider at once, so the screen quad has no
            // collision shape.
            var collider = quad.GetComponent<Collider>();
            if (collider != null)
                Object.DestroyImmediate(collider);

            quad.name = "[SandevistanFX] " + name;
            quad.layer = _root.layer;
            FxMath.AttachAtOrigin(quad.transform, _root.transform);
            // A 6 by 6 unit quad a few centimeters from the camera spans the whole view.
            quad.transform.localScale = new Vector3(6f, 6f, 1f);

            var renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterials = RendererUtil.Repeat(material, 1);
            RendererUtil.DisableShadows(renderer);
            // Registered so Owns excludes this renderer from player scans.
            _ownRenderers.Add(renderer.Pointer);
            return renderer;
        }

        /// <summary>
        /// Prefers layer 0 if the camera renders it, otherwise the lowest layer it renders; for
        /// example, mask 0b1100 gives layer 2, and a mask of 0 falls back to 0.
        /// </summary>
        private static int PickLayer(Camera camera)
        {
            var mask = camera.cullingMask;
            if ((mask & (1 << 0)) != 0)
                return 0;

            for (var i = 1; i < 32; i++)
            {
                if ((mask & (1 << i)) != 0)
                    return i;
            }

            return 0;
        }
    }
}
