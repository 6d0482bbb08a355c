/*
 * Lets each player set a size factor by holding a key and scrolling, and gets that factor applied
 * to their avatar through ScalerCore. Update checks every frame whether input is allowed, turns
 * wheel notches into a factor, and then picks a path by role. The host or a single player records
 * the factor and reconciles every avatar every 0.4 seconds. A client whose host advertises the mod
 * in a room property sends its factor to the master by Photon event, and the host clamps and
 * applies it in OnEvent. A client whose host lacks the mod falls back to ScalerCore's manual
 * shrink and expand requests. Held is shared with the push/pull patch and the on-screen label.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ScalerCore;
using ScalerCore.Handlers;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FreeScale
{
    [BepInPlugin(Guid, "FreeScale", "1.0.1")]
    [BepInDependency("Vippy.ScalerCore", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        public const string Guid = "valrilix.repo.freescale";
        /// <summary>
        /// OnEvent drops any event whose code differs from this, so sender and host must use the
        /// same value.
        /// </summary>
        internal const byte EventCode = 166;
        /// <summary>
        /// Clients compare the stored number with the current master's actor number, so after a
        /// host change a stale value counts as "host lacks the mod".
        /// </summary>
        internal const string RoomKey = "valrilix.freescale.host"; // room property: actor number of the host running FreeScale

        internal static ManualLogSource Log;
        internal static ConfigEntry<Key> HoldKey;
        internal static ConfigEntry<float> MinScale;
        internal static ConfigEntry<float> MaxScale;
        internal static ConfigEntry<int> StepPercent;
        internal static ConfigEntry<bool> VoicePitch;

        internal static bool Held; // read by the patch below
        internal static float MuteUntil; // screen effects stay off this long after a size change
        // Fixed-size mode (host didn't load the mod): drive ScalerCore's normal shrink request directly.
        internal static bool FixedShrunk;
        /// <summary>
        /// Set by the first shrink in fixed mode and cleared by FixedTick once the avatar is back
        /// to normal; FixedTick does nothing while it is false.
        /// </summary>
        static bool fixedUsed;
        /// <summary>
        /// Unscaled times: the end of the scroll cooldown, and the time of the last manual request,
        /// which FixedTick waits 1.5 seconds past.
        /// </summary>
        static float nextFixedScroll, lastFixedRequest;
        static bool fixedLogged;
        /// <summary>
        /// A value of 1 means normal size; on the host, HostTick reads it directly for its own
        /// avatar.
        /// </summary>
        internal static float LocalFactor = 1f;
        /// <summary>
        /// Set by SetLocal on clients and cleared when ClientFlush sends the factor.
        /// </summary>
        bool dirty;
        float lastSend, lastHeartbeat, nextHostTick;
        GUIStyle labelStyle;

        // Host side. actor -> wanted factor; actor -> factor currently applied.
        static readonly Dictionary<int, float> Desired = new Dictionary<int, float>();
        /// <summary>
        /// A missing key counts as factor 1 in Reconcile; key 0 is used for avatars whose owner
        /// can't be read.
        /// </summary>
        static readonly Dictionary<int, float> Applied = new Dictionary<int, float>();

        void Awake()
        {
            Log = Logger;

            HoldKey = Config.Bind("General", "HoldKey", Key.C,
                "按住此键并滚动鼠标滚轮来调节自身大小。");
            MinScale = Config.Bind("General", "MinScale", 0.01f,
                new ConfigDescription("最小倍数，最低可设为 0.01。连续调节模式下，由房主的设置决定实际范围。",
                new AcceptableValueRange<float>(0.01f, 1f)));
            MaxScale = Config.Bind("General", "MaxScale", 1000f,
                new ConfigDescription("最大倍数，最高可设为 1000，基本等于不限制。连续调节模式下，由房主的设置决定实际范围。",
                new AcceptableValueRange<float>(1f, 1000f)));
            // A step of 8 makes each notch multiply or divide the factor by 1.08.
            StepPercent = Config.Bind("General", "StepPercent", 8,
                new ConfigDescription("滚轮每滚一格，大小变化的百分比。",
                new AcceptableValueRange<int>(1, 50)));
            VoicePitch = Config.Bind("General", "VoicePitch", true,
                "语音音调是否随大小变化（变小音调变高，变大音调变低）。");

            // Force the push & pull input to 0 while the hold key is held.
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(PushPullPatch));

            PatchScreenEffects(harmony);
        }

        /// <summary>
        /// Photon only calls OnEvent on registered targets, so the host receives no factors while
        /// this component is disabled.
        /// </summary>
        void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        // Screen effects (impact flash, shake, glitch) fire on every size change - silence them while this
        // client is at a non-normal size.
        static void PatchScreenEffects(Harmony harmony)
        {
            // The method is looked up by name, so if ScalerCore lacks it the mod still loads and
            // only logs a warning.
            var cls = AccessTools.TypeByName("ScalerCore.Handlers.PlayerHandler");
            var target = cls == null ? null : AccessTools.Method(cls, "PlayerShrinkScreenEffects");
            var prefix = typeof(Plugin).GetMethod(nameof(MuteScreenEffects), BindingFlags.Static | BindingFlags.NonPublic);
            if (target == null)
            {
                Log.LogWarning("ScalerCore PlayerShrinkScreenEffects not found; screen glitch will play on every size step.");
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
        }

        // Returning false skips the original effects for the local player.
        static bool MuteScreenEffects(ScaleController ctrl)
        {
            var local = PlayerAvatar.instance;
            // Effects on any avatar other than the local one always run.
            if (ctrl == null || local == null || ctrl.gameObject != local.gameObject) return true;
            // Mutes while fixed-shrunk, while the factor is more than 0.001 away from 1, or inside
            // the MuteUntil window, so stepping back to 1 stays quiet for 2 seconds.
            return !(FixedShrunk || Mathf.Abs(LocalFactor - 1f) > 0.001f || Time.unscaledTime < MuteUntil);
        }

        void Update()
        {
            var local = PlayerAvatar.instance;
            bool canAct = local != null && !local.deadSet && !SemiFunc.MenuLevel()
                && SemiFunc.NoTextInputsActive()
                && (MenuManager.instance == null || MenuManager.instance.currentMenuPage == null); // escape menu / pause

            var kb = Keyboard.current;
            // Held turns false whenever acting is blocked, which also releases the push/pull
            // override.
            Held = canAct && kb != null && kb[HoldKey.Value].isPressed;

            if (Held) ReadScroll(local);

            // The role is checked every frame, so after a host change the new path takes over on
            // the next frame.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (Time.unscaledTime >= nextHostTick)
                {
                    nextHostTick = Time.unscaledTime + 0.4f;
                    HostTick();
                }
            }
            else if (!HostHasMod())
            {
                FixedTick();
            }
            else
            {
                ClientFlush();
            }
        }

        void ReadScroll(PlayerAvatar local)
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            float y = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(y) < 0.01f) return;

            // Without a host running the mod, only the shrink/restore toggle is available.
            if (!SemiFunc.IsMasterClientOrSingleplayer() && !HostHasMod()) { FixedScroll(local, y); return; }

            float step = 1f + StepPercent.Value / 100f;
            // Worked example with an 8% step: from 0.95, scrolling up gives 1.026, which crosses 1
            // and snaps to 1; from 1, scrolling up gives 1.08.
            float next = y > 0f ? LocalFactor * step : LocalFactor / step;
            // snap to 1 when stepping back across the boundary, so it's easy to return to normal size
            if ((LocalFactor < 1f && next >= 1f) || (LocalFactor > 1f && next <= 1f)) next = 1f;
            // Clamping comes after the snap, and 1 always lies within the configured range, so a
            // snapped value stays at 1.
            next = Mathf.Clamp(next, MinScale.Value, MaxScale.Value);
            // Rounding to four decimals keeps repeated multiply and divide steps from piling up
            // float noise.
            next = Mathf.Round(next * 10000f) / 10000f;

            // At a clamp bound further notches give the same value and are ignored, so nothing is
            // resent.
            if (Mathf.Approximately(next, LocalFactor)) return;
            SetLocal(local, next);
        }

        void SetLocal(PlayerAvatar local, float f)
        {
            LocalFactor = f;
            MuteUntil = Time.unscaledTime + 2f; // animation tails some time after the factor lands
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Desired[ActorOf(local)] = f;
                Reconcile(local, f);
            }
            else
            {
                // The client only marks the change; ClientFlush decides when to send it.
                dirty = true;
            }
        }

        // Fixed-size mode: host without FreeScale. Only shrink/restore is driven, one discrete step per
        // scroll notch, with a cooldown between requests.

        static void FixedScroll(PlayerAvatar local, float y)
        {
            // At most one toggle per 0.35 seconds, however many notches arrive.
            if (Time.unscaledTime < nextFixedScroll) return;
            nextFixedScroll = Time.unscaledTime + 0.35f;

            bool shrink = y < 0f;
            // Scrolling in the direction already applied does nothing, so only real changes reach
            // ScalerCore; a factor left from a host that ran the mod is not normal size, so up releases it.
            if (shrink == FixedShrunk && Mathf.Approximately(LocalFactor, 1f)) return;
            if (!fixedLogged)
            {
                fixedLogged = true;
                Log.LogInfo("Host does not run FreeScale: using ScalerCore's fixed-size request (scroll down = shrink, up = restore).");
            }
            FixedShrunk = shrink;
            LocalFactor = 1f;
            if (shrink) fixedUsed = true;
            MuteUntil = Time.unscaledTime + 2f; // restore-phase tail
            FixedRequest(local, shrink);
        }

        // ScalerCore's manual shrink / expand request for the local player.
        static void FixedRequest(PlayerAvatar local, bool shrink)
        {
            var ctrl = ScaleManager.GetController(local.gameObject);
            if (ctrl == null) return;
            lastFixedRequest = Time.unscaledTime;
            if (shrink) ctrl.RequestManualShrink(); else ctrl.RequestManualExpand();
        }

        // Re-fire while shrunk if the shrink ended early; stop once the normal size is back.
        static void FixedTick()
        {
            // Waits 1.5 seconds after the last request so ScalerCore has time to change size
            // before the state is checked.
            if (!fixedUsed || Time.unscaledTime - lastFixedRequest < 1.5f) return;
            var local = PlayerAvatar.instance;
            if (local == null || local.deadSet) return;
            var ctrl = ScaleManager.GetController(local.gameObject);
            if (ctrl == null) return;
            if (FixedShrunk)
            {
                // The shrink ended without the player asking, so it is requested again.
                if (!ctrl.IsScaled) FixedRequest(local, true);
            }
            else if (ctrl.IsScaled)
            {
                FixedRequest(local, false);
            }
            else
            {
                // The avatar is back to normal, so the re-check stops until the next shrink.
                fixedUsed = false;
            }
        }

        void ClientFlush()
        {
            float now = Time.unscaledTime;
            // Sends at most once per 0.06 seconds; the value is read at send time, so only the
            // latest factor from a burst of scrolling goes out.
            if (dirty && now - lastSend >= 0.06f) // coalesce scrolling
            {
                dirty = false;
                lastSend = lastHeartbeat = now;
                Send(LocalFactor);
                return;
            }

            // Heartbeat: keep resending a non-1 factor so the host still knows our size,
            // e.g. after a host change.
            if (!Mathf.Approximately(LocalFactor, 1f) && now - lastHeartbeat >= 3f)
            {
                lastSend = lastHeartbeat = now;
                Send(LocalFactor);
            }
        }

        // [factor] -> the host, reliable.
        static void Send(float f)
        {
            // Offline there is no master to receive it.
            if (!PhotonNetwork.InRoom) return;
            // OnEvent expects an object array with a float at index 0; any other shape is ignored
            // there.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { f },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        // Advertise in a room property that the host runs FreeScale.
        static void PublishHost()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || PhotonNetwork.LocalPlayer == null) return;
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            var cur = room.CustomProperties;
            // Skips the write when the property already names this host, since HostTick calls this
            // every 0.4 seconds.
            if (cur != null && cur.ContainsKey(RoomKey) && cur[RoomKey] is int a && a == me) return;
            room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, me } });
        }

        static bool HostHasMod()
        {
            // Returning true offline keeps ReadScroll on the continuous path.
            if (!PhotonNetwork.InRoom) return true; // offline: nothing to screen
            var master = PhotonNetwork.MasterClient;
            var room = PhotonNetwork.CurrentRoom;
            if (master == null || room == null) return false;
            var cur = room.CustomProperties;
            return cur != null && cur.ContainsKey(RoomKey) && cur[RoomKey] is int a && a == master.ActorNumber;
        }

        // Host only: keep every player at the size they asked for.
        void HostTick()
        {
            PublishHost();
            var gd = GameDirector.instance;
            if (gd == null) return;
            foreach (var avatar in gd.PlayerList)
            {
                if (avatar == null) continue;
                // A remote player with no recorded factor gets 1, so HostTick restores anyone who
                // hasn't asked for a size.
                float want = avatar.isLocal ? LocalFactor : (Desired.TryGetValue(ActorOf(avatar), out var d) ? d : 1f);
                Reconcile(avatar, want);
            }
        }

        public void OnEvent(EventData e)
        {
            if (e.Code != EventCode || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!(e.CustomData is object[] d) || d.Length < 1 || !(d[0] is float f)) return;
            if (float.IsNaN(f) || float.IsInfinity(f)) return;
            // The host clamps with its own MinScale and MaxScale, so the host's settings set the
            // range: a client sending 500 to a host with MaxScale 10 gets 10.
            f = Mathf.Round(Mathf.Clamp(f, MinScale.Value, MaxScale.Value) * 10000f) / 10000f;

            // Stored even when no avatar matches yet, so HostTick applies it once the avatar
            // appears.
            Desired[e.Sender] = f;
            var gd = GameDirector.instance;
            if (gd == null) return;
            foreach (var avatar in gd.PlayerList)
            {
                if (avatar == null || avatar.isLocal || ActorOf(avatar) != e.Sender) continue;
                Reconcile(avatar, f);
                break;
            }
        }

        static int ActorOf(PlayerAvatar a)
        {
            var owner = a != null && a.photonView != null ? a.photonView.Owner : null;
            // Returns 0 when the avatar, its view or its owner is missing.
            return owner == null ? 0 : owner.ActorNumber;
        }

        // Idempotent: touch the avatar only when its factor drifts from what we asked for.
        static void Reconcile(PlayerAvatar a, float want)
        {
            int actor = ActorOf(a);
            float have = Applied.TryGetValue(actor, out var h) ? h : 1f;

            if (Mathf.Approximately(want, 1f))
            {
                if (Mathf.Approximately(have, 1f)) return;
                // A dead avatar is not restored but is still recorded as 1, so it is not restored
                // again later.
                if (!a.deadSet) ScaleManager.ForceRestore(a.gameObject);
                Applied[actor] = 1f;
                return;
            }

            // Applied is left unchanged, so a later HostTick applies the size again after respawn.
            if (a.deadSet) return; // hold the size until they respawn
            var ctrl = ScaleManager.GetController(a.gameObject);
            if (ctrl == null) return;

            // The controller already holds this factor, so only the record is updated and
            // ScalerCore is not called again.
            if (ctrl.IsScaled && Mathf.Approximately(ctrl.CurrentOptions.Factor, want))
            {
                Applied[actor] = want;
                return;
            }

            ScaleManager.ForceApply(a.gameObject, BuildOptions(want));
            Applied[actor] = want;
        }

        static ScaleOptions BuildOptions(float f)
        {
            // Factors above 1 start from the Growth preset and all others from Default, and the
            // fields below then override them.
            var o = f > 1f ? ScaleOptions.Growth : ScaleOptions.Default;
            o.Factor = f;
            o.Duration = 0f;            // hold until we release it
            o.Speed = 3f;
            o.RestoreSpeed = 3f;
            o.BonkImmuneDuration = 0f;
            // Example: f = 2 gives 2^-0.415 ≈ 0.75, so a larger avatar animates more slowly.
            o.AnimSpeedMultiplier = Mathf.Pow(f, -0.415f);
            // Example: f = 2 gives about 0.66, while f = 0.1 gives about 3.98, which is clamped to
            // 2.
            o.FootstepPitchMultiplier = Mathf.Clamp(Mathf.Pow(f, -0.6f), 0.5f, 2f);
            o.AllowedTargets = ScaleTargets.None;
            o.InvertedMode = false;
            o.IgnoreBonkExpand = true;
            o.RejectExternalApply = true;
            o.SuppressImpactFlash = true;
            o.SuppressCameraShake = true;
            o.SuppressVoicePitch = !VoicePitch.Value;
            o.KeepThroughRespawn = false;
            return o;
        }

        void OnGUI()
        {
            if (!Held) return;
            // Built on first use because GUI.skin can only be read inside OnGUI.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 26,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
            }
            var r = new Rect(0f, Screen.height * 0.78f, Screen.width, 40f);
            string text = !SemiFunc.IsMasterClientOrSingleplayer() && !HostHasMod()
                ? (FixedShrunk ? "x" + ScaleOptions.Default.Factor.ToString("0.00") + " (fixed)" : "x1.00 (fixed)")
                : "x" + LocalFactor.ToString("0.00##");
            // The label is drawn first in black, offset by 2 pixels, then in white on top, giving
            // a shadow that stays readable on any background.
            labelStyle.normal.textColor = Color.black;
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, labelStyle);
            labelStyle.normal.textColor = Color.white;
            GUI.Label(r, text, labelStyle);
        }
    }

    // Zero the push/pull input while the hold key is held.
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.KeyPullAndPush))]
    internal static class PushPullPatch
    {
        static void Postfix(ref float __result)
        {
            // Zeroing the result while Held keeps the scroll used for resizing from also pushing
            // or pulling.
            if (Plugin.Held) __result = 0f;
        }
    }
}
