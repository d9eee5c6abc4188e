/*
 * Drives the effect each frame. It decides whether slow motion or preview should show the effect,
 * fades a weight and an activation flash, and passes them to the screen grade, the player color
 * shield and the afterimages. Update runs the fades, the periodic player scans and the grade, and
 * LateUpdate ticks the afterimages only while active. Each subsystem call has its own try/catch,
 * so a failing piece logs an error and the others keep running. The hooks for level load and
 * unload, avatar change and settings change reset or refresh the pieces and request a fresh scan.
 */
using System;
using BoneLib;
using UnityEngine;

namespace SandevistanFX
{
    internal sealed class SandevistanController
    {
        /// <summary>
        /// Seconds between player scans while the effect is visible.
        /// </summary>
        private const float ScanInterval = 0.2f;
        /// <summary>
        /// Seconds for the activation flash to decay from 1 to 0.
        /// </summary>
        private const float FlashDuration = 0.3f;

        private readonly PlayerScanner _scanner = new PlayerScanner();
        private readonly PlayerColorShield _shield = new PlayerColorShield();
        private readonly ScreenGrade _grade = new ScreenGrade();
        private readonly AfterimageSystem _afterimages = new AfterimageSystem();
        /// <summary>
        /// Filter handed to the scanner so the grade's own quads are never treated as player
        /// renderers.
        /// </summary>
        private readonly Func<Renderer, bool> _isOwnRenderer;

        private bool _active;
        private bool _rescanRequested;
        /// <summary>
        /// Fade weight from 0 to 1, moving toward 1 while active and toward 0 while not.
        /// </summary>
        private float _weight;
        private float _flash;
        private float _nextScan;
        /// <summary>
        /// A negative value marks the first Update, which then uses a zero time step.
        /// </summary>
        private float _lastUpdate = -1f;
        /// <summary>
        /// Frame counter used to prewarm afterimages on every eighth Update while idle.
        /// </summary>
        private int _frame;

        public bool Preview { get; set; }

        public SandevistanController()
        {
            _isOwnRenderer = _grade.Owns;
        }

        public void Update()
        {
            var now = FxClock.Now;
            // Capped at 0.1 s so a hitch can't jump the fade; for example, a 0.5 s stall advances
            // it only as far as 0.1 s would.
            var dt = _lastUpdate < 0f ? 0f : now - _lastUpdate;
            _lastUpdate = now;
            if (dt > 0.1f)
                dt = 0.1f;

            var enabled = Settings.Enabled.Value;
            var hasRig = FxMath.Alive(Player.RigManager);
            var wantsActive = enabled && hasRig && (Preview || SlowMoDetector.IsSlowMoActive());

            if (wantsActive && !_active)
                Activate();
            else if (!wantsActive && _active)
                Deactivate();

            var target = _active ? 1f : 0f;
            var fadeTime = _active ? Settings.FadeInTime.Value : Settings.FadeOutTime.Value;
            // Each frame steps by dt/fadeTime: with FadeInTime 0.12 and dt 0.012 the weight rises
            // by 0.1 per frame and reaches 1 in ten frames. A near-zero fade time snaps straight
            // to the target.
            _weight = fadeTime <= 0.0001f ? target : FxMath.MoveTowards(_weight, target, dt / fadeTime);
            _flash = FxMath.MoveTowards(_flash, 0f, dt / FlashDuration);

            // Without the master setting or a rig, the effect is cut at once instead of faded.
            if (!enabled || !hasRig)
            {
                _weight = 0f;
                _flash = 0f;
            }

            // The effect stays visible during fade-out and flash decay even after _active turns
            // false.
            var effectOn = _weight > 0.0001f || _flash > 0.0001f;

            try
            {
                if (effectOn)
                {
                    // Scans on request or every 0.2 s, and each scan refreshes the shield from the
                    // new renderer list.
                    if (_rescanRequested || now >= _nextScan)
                    {
                        _rescanRequested = false;
                        _nextScan = now + ScanInterval;
                        _scanner.Scan(_isOwnRenderer, CameraLocator.Get());

                        if (Settings.KeepPlayerColors.Value)
                            _shield.Apply(_scanner.Renderers);
                        else if (_shield.IsActive)
                            _shield.RestoreAll(true);
                    }
                }
                else if (_shield.IsActive)
                {
                    _shield.RestoreAll(true);
                }
            }
            catch (Exception ex)
            {
                FxLog.Error("Keeping player colors", ex);
            }

            try
            {
                // Called every frame even at zero weight, so the grade can hide itself.
                _grade.Update(CameraLocator.Get(), _weight, _flash);
            }
            catch (Exception ex)
            {
                FxLog.Error("Color grade", ex);
            }

            _frame++;
            // Prewarming runs only while idle with the effect enabled and a rig present, which
            // spreads the preparation over frames.
            if (!_active && enabled && hasRig && _frame % 8 == 0)
            {
                try
                {
                    _afterimages.Prewarm();
                }
                catch (Exception ex)
                {
                    FxLog.Error("Preparing afterimages", ex);
                }
            }
        }

        public void LateUpdate()
        {
            if (!_active)
                return;

            try
            {
                if (!Settings.AfterimagesEnabled.Value)
                {
                    // When the setting is off, existing afterimages are hidden instead of ticked.
                    _afterimages.HideAll();
                    return;
                }

                _afterimages.Tick(_scanner, CameraLocator.Get());
            }
            catch (Exception ex)
            {
                FxLog.Error("Afterimages", ex);
                // After a failure the afterimages are hidden behind a separate guard, so a second
                // error is logged as well.
                SafeHideAfterimages();
            }
        }

        private void SafeHideAfterimages()
        {
            try
            {
                _afterimages.HideAll();
            }
            catch (Exception ex2)
            {
                FxLog.Error("Hiding afterimages", ex2);
            }
        }

        public void RequestRescan() => _rescanRequested = true;

        public void OnAvatarChanged()
        {
            try
            {
                _afterimages.OnAvatarChanged();
            }
            catch (Exception ex)
            {
                FxLog.Error("Avatar change", ex);
            }

            // Set after the afterimage call, so a rescan happens even if that call threw.
            _rescanRequested = true;
        }

        public void OnMaterialSettingsChanged()
        {
            // ScreenGrade compares its stored generation with MaterialFactory.Generation and
            // rebuilds its materials when they differ.
            MaterialFactory.BumpGeneration();

            try
            {
                _afterimages.OnMaterialSettingsChanged();
            }
            catch (Exception ex)
            {
                FxLog.Error("Applying settings", ex);
            }
        }

        public void OnLevelUnloaded()
        {
            // Effect state is zeroed before teardown, so the next Update starts inactive and
            // unfaded.
            _active = false;
            _weight = 0f;
            _flash = 0f;

            try { _shield.RestoreAll(true); } catch (Exception ex) { FxLog.Error("Level unload (colors)", ex); }
            try { _afterimages.DestroyAll(); } catch (Exception ex) { FxLog.Error("Level unload (afterimages)", ex); }
            try { _grade.Destroy(); } catch (Exception ex) { FxLog.Error("Level unload (grade)", ex); }

            // Scanner and camera caches are reset after the subsystems have released what they
            // hold.
            _scanner.Reset();
            CameraLocator.Reset();
        }

        public void OnLevelLoaded()
        {
            _scanner.Reset();
            CameraLocator.Reset();
            // Forces a scan on the first visible frame of the new level.
            _rescanRequested = true;
        }

        private void Activate()
        {
            _active = true;
            _rescanRequested = true;
            // Each activation restarts the flash at full strength.
            _flash = 1f;
            SafeHideAfterimages();
        }

        private void Deactivate()
        {
            _active = false;
            // Deactivation drops the flash at once, while the weight fades out over FadeOutTime.
            _flash = 0f;
            SafeHideAfterimages();
        }
    }
}
