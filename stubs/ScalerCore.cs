/*
 * Small replacement of the ScalerCore mod: the members FreeScale calls. A size applied with a Duration
 * above 0 ends by itself after that many seconds; every change of size plays
 * PlayerHandler.PlayerShrinkScreenEffects, which counts the plays on the controller.
 */
using System;
using System.Runtime.CompilerServices;
using ScalerCore.Handlers;
using UnityEngine;

namespace ScalerCore
{
    [Flags]
    public enum ScaleTargets { None = 0 }

    public struct ScaleOptions
    {
        public float Factor, Duration, Speed, RestoreSpeed, BonkImmuneDuration, AnimSpeedMultiplier, FootstepPitchMultiplier;
        public ScaleTargets AllowedTargets;
        public bool InvertedMode, IgnoreBonkExpand, RejectExternalApply, SuppressImpactFlash, SuppressCameraShake, SuppressVoicePitch, KeepThroughRespawn;

        // The manual shrink.
        public static ScaleOptions Default => new ScaleOptions { Factor = 0.5f, Duration = 5f };
        public static ScaleOptions Growth => new ScaleOptions { Factor = 2f };
    }

    public class ScaleController : MonoBehaviour
    {
        float endsAt;
        public int ScreenEffectPlays; // counted by PlayerHandler
        public bool IsScaled { get; private set; }
        public ScaleOptions CurrentOptions { get; private set; }

        public void RequestManualShrink() { Apply(ScaleOptions.Default); }
        public void RequestManualExpand() { Restore(); }

        internal void Apply(ScaleOptions options)
        {
            CurrentOptions = options;
            IsScaled = true;
            endsAt = options.Duration > 0f ? Time.unscaledTime + options.Duration : float.MaxValue;
            PlayerHandler.PlayerShrinkScreenEffects(this);
        }

        internal void Restore()
        {
            if (!IsScaled) return;
            IsScaled = false;
            PlayerHandler.PlayerShrinkScreenEffects(this);
        }

        void Update()
        {
            if (IsScaled && Time.unscaledTime >= endsAt) Restore();
        }
    }

    public static class ScaleManager
    {
        // The mod attaches one controller to each player.
        public static ScaleController GetController(GameObject target)
        {
            return target.GetComponent<ScaleController>() ?? target.AddComponent<ScaleController>();
        }

        public static void ForceApply(GameObject target, ScaleOptions options) { GetController(target).Apply(options); }
        public static void ForceRestore(GameObject target) { GetController(target).Restore(); }
    }
}

namespace ScalerCore.Handlers
{
    public static class PlayerHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayerShrinkScreenEffects(ScaleController ctrl) { ctrl.ScreenEffectPlays++; }
    }
}
