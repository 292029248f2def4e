/*
 * Drives the ledge catch on the client. A hotkey handler decides whether to hang at once or to
 * wait until the eyes reach a ledge. Tick listeners run the wait and the hold-to-catch check, and
 * AnimationHelper maps the combined states to one grab, hang or climb animation per tick.
 * AnimationHelper keeps its last applied state in static fields, so callers that stop animations
 * themselves call ResetState and the next update starts from None. A Harmony postfix also makes
 * the render API's CameraStuck getter report false.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

namespace CatchingLedge {
    /// <summary>
    /// Harmony postfix on the CameraStuck property getter; it replaces whatever the original getter
    /// computed with false on every call.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Vintagestory.Client.RenderAPIBase), "get_CameraStuck")]
    internal static class Patch_RenderAPI_CameraStuck_Getter
    {
        private static void Postfix(ref bool __result) => __result = false;
    }
    internal static class AnimationHelper {
        private const string AnimGrabbing = "grabbing";
        private const string AnimHanging = "hanging";
        private const string AnimClimbing = "climbing";
        private const string AnimHangingLeft = "hangingleft";
        private const string AnimHangingRight = "hangingright";
        private const string AnimHangingBackLeft = "hangingbackleft";
        private const string AnimHangingBackRight = "hangingbackright";

        /// <summary>
        /// Exact codes stopped in the first pass of SuppressLocomotion; the substring pass after it
        /// catches other codes of the same kind.
        /// </summary>
        private static readonly string[] Locomotion =
            { "walk", "sprint", "sneakwalk", "sneakidle", "idle1" };

        private enum LedgeAnimState { None, Grabbing, Hanging, Climbing }

        /// <summary>
        /// A single static record of the last applied state, shared by every entity passed in, so
        /// the helper tracks one entity at a time.
        /// </summary>
        private static LedgeAnimState current = LedgeAnimState.None;
        /// <summary>
        /// The hanging code that was started, or null outside the Hanging state; compared each tick
        /// to detect a change of direction.
        /// </summary>
        private static string currentHangingVariant = null;

        /// <summary>
        /// Reconciles animations with the ledge states on each call, for example from the wait
        /// listener. It derives one desired state, then either refreshes the current state or stops
        /// the old state's animation before starting the new one.
        /// </summary>
        public static void UpdateFromStates(Entity e) {
            if (e == null) return;
            var mgr = e.AnimManager;
            if (mgr == null) return;

            // Priority order: being on the ground wins, then climb input, then an active hang,
            // then the wait phase. Example: climb input while still hanging yields Climbing, not
            // Hanging.
            var desired =
                e.OnGround ? LedgeAnimState.None :
                HangingState.IsClimbInput ? LedgeAnimState.Climbing :
                HangingState.IsActive ? LedgeAnimState.Hanging :
                CatchingLedgeClient.IsWaiting ? LedgeAnimState.Grabbing :
                LedgeAnimState.None;

            // No state change, so only the hanging direction can differ; locomotion is suppressed
            // again on every call while any ledge state is held.
            if (desired == current) {
                if (current == LedgeAnimState.Hanging) {
                    // Looking left or right picks a back variant before sideways input is
                    // considered; with none of the four flags set, the plain hanging animation is
                    // used.
                    var desiredVariant = HangingState.IsLookingLeft ? AnimHangingBackLeft :
                                         HangingState.IsLookingRight ? AnimHangingBackRight :
                                         HangingState.IsHangLeftInput ? AnimHangingLeft :
                                         HangingState.IsHangRightInput ? AnimHangingRight :
                                         AnimHanging;
                    // Acts only on a change: the previous code is sent as stopped and the new one
                    // as started, every local hanging variant is stopped, then the new one starts
                    // locally.
                    if (currentHangingVariant != desiredVariant) {
                        if (currentHangingVariant != null)
                            CatchingLedgeModSystem.SendAnimStop(currentHangingVariant);
                        CatchingLedgeModSystem.SendAnimStart(desiredVariant);
                        StopHangingVariants(mgr);
                        // Back variants also stop every other active animation; the keys are
                        // copied first so the loop does not enumerate the live collection while
                        // entries are stopped.
                        if (desiredVariant == AnimHangingBackLeft || desiredVariant == AnimHangingBackRight) {
                            foreach (var active in mgr.ActiveAnimationsByAnimCode.Keys.ToList())
                                if (active != desiredVariant) mgr.StopAnimation(active);
                        }
                        mgr.StartAnimation(desiredVariant);
                        currentHangingVariant = desiredVariant;
                        CatchingLedgeModSystem.SendPurgeLocomotion();
                    }
                }
                if (current != LedgeAnimState.None) SuppressLocomotion(e);
                return;
            }

            // Transition: first end the previous state. Grabbing and Climbing are stopped locally
            // only if active; Hanging stops whichever variant was recorded and clears it.
            switch (current) {
                case LedgeAnimState.Grabbing:
                    CatchingLedgeModSystem.SendAnimStop(AnimGrabbing);
                    if (mgr.IsAnimationActive(AnimGrabbing)) mgr.StopAnimation(AnimGrabbing);
                    break;
                case LedgeAnimState.Hanging:
                    if (currentHangingVariant != null) CatchingLedgeModSystem.SendAnimStop(currentHangingVariant);
                    StopHangingVariants(mgr);
                    currentHangingVariant = null;
                    break;
                case LedgeAnimState.Climbing:
                    CatchingLedgeModSystem.SendAnimStop(AnimClimbing);
                    if (mgr.IsAnimationActive(AnimClimbing)) mgr.StopAnimation(AnimClimbing);
                    break;
            }

            // Then enter the new state, suppressing locomotion and sending a purge before the
            // start message. None starts nothing, so a move to None only ends the old state.
            switch (desired) {
                case LedgeAnimState.Grabbing:
                    SuppressLocomotion(e);
                    CatchingLedgeModSystem.SendPurgeLocomotion();
                    CatchingLedgeModSystem.SendAnimStart(AnimGrabbing);
                    if (!mgr.IsAnimationActive(AnimGrabbing)) mgr.StartAnimation(AnimGrabbing);
                    break;
                case LedgeAnimState.Hanging:
                    SuppressLocomotion(e);
                    CatchingLedgeModSystem.SendPurgeLocomotion();
                    // Same variant priority as the unchanged-state branch; the choice is recorded
                    // so later calls react only when it changes.
                    var variant = HangingState.IsLookingLeft ? AnimHangingBackLeft :
                                  HangingState.IsLookingRight ? AnimHangingBackRight :
                                  HangingState.IsHangLeftInput ? AnimHangingLeft :
                                  HangingState.IsHangRightInput ? AnimHangingRight :
                                  AnimHanging;
                    CatchingLedgeModSystem.SendAnimStart(variant);
                    if (variant == AnimHangingBackLeft || variant == AnimHangingBackRight) {
                        foreach (var active in mgr.ActiveAnimationsByAnimCode.Keys.ToList())
                            if (active != variant) mgr.StopAnimation(active);
                    }
                    if (!mgr.IsAnimationActive(variant)) mgr.StartAnimation(variant);
                    currentHangingVariant = variant;
                    break;
                case LedgeAnimState.Climbing:
                    SuppressLocomotion(e);
                    CatchingLedgeModSystem.SendPurgeLocomotion();
                    CatchingLedgeModSystem.SendAnimStart(AnimClimbing);
                    if (!mgr.IsAnimationActive(AnimClimbing)) mgr.StartAnimation(AnimClimbing);
                    break;
                case LedgeAnimState.None:
                    break;
            }

            // Set last, so a state counts as current only after its start steps have run.
            current = desired;
        }

        /// <summary>
        /// Stops each of the five hanging codes that is active, whichever one was recorded, so a
        /// variant started elsewhere is cleared as well.
        /// </summary>
        private static void StopHangingVariants(IAnimationManager mgr) {
            if (mgr.IsAnimationActive(AnimHanging)) mgr.StopAnimation(AnimHanging);
            if (mgr.IsAnimationActive(AnimHangingLeft)) mgr.StopAnimation(AnimHangingLeft);
            if (mgr.IsAnimationActive(AnimHangingRight)) mgr.StopAnimation(AnimHangingRight);
            if (mgr.IsAnimationActive(AnimHangingBackLeft)) mgr.StopAnimation(AnimHangingBackLeft);
            if (mgr.IsAnimationActive(AnimHangingBackRight)) mgr.StopAnimation(AnimHangingBackRight);
        }

        /// <summary>
        /// Forgets the tracked state without stopping anything. Because the previous-state switch
        /// does nothing for None, the next update treats any ledge state as a fresh transition.
        /// </summary>
        public static void ResetState() {
            current = LedgeAnimState.None;
            currentHangingVariant = null;
        }

        /// <summary>
        /// Works in two passes: the fixed Locomotion codes, then every active code whose lowercase
        /// form contains walk, idle, look, sprint, sneak, fly or creative. Example: a code such as
        /// SneakIdle lowers to sneakidle and is stopped. The ledge codes match none of these
        /// substrings and keep running.
        /// </summary>
        public static void SuppressLocomotion(Entity e) {
            var mgr = e?.AnimManager;
            if (mgr == null) return;
            foreach (var code in Locomotion)
                if (mgr.IsAnimationActive(code))
                    mgr.StopAnimation(code);
            foreach (var kv in mgr.ActiveAnimationsByAnimCode.ToList()) {
                var code = kv.Key.ToLowerInvariant();
                bool stop = code.Contains("walk") || code.Contains("idle")
                         || code.Contains("look") || code.Contains("sprint")
                         || code.Contains("sneak") || code.Contains("fly")
                         || code.Contains("creative");
                if (stop) mgr.StopAnimation(kv.Key);
            }
        }
    }

    /// <summary>
    /// Singleton that holds the catch hotkey handler and two tick listeners: one waits for a
    /// reachable ledge, the other ends the catch when the key is released in hold mode.
    /// </summary>
    internal sealed class CatchingLedgeClient {
        private static CatchingLedgeClient instance;
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Added to the entity's Y position to get the eye height that is compared against ledge
        /// tops.
        /// </summary>
        internal const double HeadLevel = 1.62;

        // wait phase state
        private bool waitActive;
        private long waitListenerId;
        /// <summary>
        /// One above a detected ledge block's Y; each wait tick overwrites it with the lowest ledge
        /// top within reach.
        /// </summary>
        private int waitLedgeTopY;
        private IPlayer waitPlayer;

        // hold-to-catch monitor
        private bool holdMonitorActive;
        private long holdMonitorId;

        /// <summary>
        /// False when no instance exists; AnimationHelper reads it to choose the Grabbing state.
        /// </summary>
        public static bool IsWaiting => instance?.waitActive ?? false;

        /// <summary>
        /// Creates the instance only once; the constructor registers the hotkey, so it is not
        /// registered twice until Shutdown clears the instance.
        /// </summary>
        public static void Init(ICoreClientAPI api) {
            if (instance == null) instance = new CatchingLedgeClient(api);
        }

        /// <summary>
        /// Starts the wait from outside the hotkey path; it does nothing until the mod config is
        /// ready.
        /// </summary>
        public static void BeginWaitForHeadLevel(ICoreClientAPI api, IPlayer player, int? targetTopY = null) {
            if (!CatchingLedgeModSystem.ConfigReady) return;
            Init(api);
            instance.BeginWait(player, targetTopY);
        }

        public static void Cancel(ICoreClientAPI api) {
            instance?.CancelWait();
        }

        /// <summary>
        /// Registers R under character controls with no modifier keys and routes presses to
        /// OnCatchLedgeKey.
        /// </summary>
        public CatchingLedgeClient(ICoreClientAPI api) {
            capi = api;
            capi.Input.RegisterHotKey(
                "catchledge", "Catch Ledge",
                GlKeys.R,
                HotkeyType.CharacterControls,
                false, false, false);
            capi.Input.SetHotKeyHandler("catchledge", OnCatchLedgeKey);
        }

        /// <summary>
        /// The main hand falls back to the active hotbar slot when the entity or its right-hand
        /// slot is missing, and a skill slot counts as free. When RequireEmptyHandsAuth is false,
        /// the result is true whatever is held.
        /// </summary>
        private static bool HandsFree(IPlayer p) {
            var entity = p.Entity;
            var main = entity?.RightHandItemSlot ?? p.InventoryManager?.ActiveHotbarSlot;
            var off = entity?.LeftHandItemSlot;
            bool mainFree = main == null || main.Empty || main.Itemstack == null || main is ItemSlotSkill;
            bool offFree = off == null || off.Empty || off.Itemstack == null;
            if (!CatchingLedgeModSystem.RequireEmptyHandsAuth) return true;
            return mainFree && offFree;
        }

        /// <summary>
        /// Returns true on every path, including the early exits, so each press counts as handled.
        /// </summary>
        private bool OnCatchLedgeKey(KeyCombination comb) {
            var player = capi.World.Player;
            if (player == null) return true;
            if (!CatchingLedgeModSystem.ConfigReady) return true;
            // A true crawling watched attribute blocks the catch with an in-game error.
            if (player.Entity?.WatchedAttributes?.GetBool("crawlanddive:crawling", false) ?? false) {
                capi.TriggerIngameError(player, "catchledge-crawl-block", "can't catch while crawling");
                return true;
            }

            // second press = cancel
            if (!CatchingLedgeConfig.HoldToCatch) {
                if (HangingState.IsActive) {
                    HangingState.Stop(capi);
                    AnimationHelper.ResetState();
                    return true;
                }
                if (waitActive) {
                    CancelWait();
                    AnimationHelper.ResetState();
                    return true;
                }
            }

            // A catch only starts in the air; presses on the ground are ignored without an error.
            if (player.Entity.OnGround) return true;

            if (!HandsFree(player)) {
                capi.TriggerIngameError(player, "hands-occupied", "free both hands to grab");
                return true;
            }

            // Takes the lowest ledge top (block Y plus one). Example: Pos.Y 64.5 gives eyes at
            // 66.12. A ledge block at Y 65 has top 66, so hanging starts at once; a block at Y 66
            // has top 67, which starts the wait with target 67.
            int? scannedTopY = null;
            var ledges = LedgeDetector.Detect(capi, player);
            if (ledges.Count > 0) {
                int minTopY = ledges[0].Y + 1;
                for (int i = 1; i < ledges.Count; i++) {
                    int topY = ledges[i].Y + 1;
                    if (topY < minTopY) minTopY = topY;
                }
                scannedTopY = minTopY;

                double eyeY = player.Entity.Pos.Y + HeadLevel;
                if (eyeY >= minTopY) {
                    HangingState.Start(capi, player);
                    if (CatchingLedgeConfig.HoldToCatch) StartHoldMonitor();
                    return true;
                }
            }

            BeginWait(player, scannedTopY);
            if (CatchingLedgeConfig.HoldToCatch) StartHoldMonitor();
            return true;
        }

        /// <summary>
        /// Ignored while crawling or already waiting, so only one wait listener exists at a time.
        /// </summary>
        private void BeginWait(IPlayer player, int? targetTopY) {
            if (player.Entity?.WatchedAttributes?.GetBool("crawlanddive:crawling", false) ?? false) return;
            if (waitActive) return;
            waitActive = true;
            waitPlayer = player;
            if (targetTopY.HasValue) waitLedgeTopY = targetTopY.Value;
            // Each tick cancels on a missing entity, crawling or landing; otherwise it updates
            // animations and looks for a ledge top no more than 0.3 above the eyes.
            waitListenerId = capi.Event.RegisterGameTickListener(dt => {
                var e = player.Entity;
                if (e == null) { CancelWait(); return; }
                if (e.WatchedAttributes.GetBool("crawlanddive:crawling", false))
                { CancelWait(); return; }

                AnimationHelper.UpdateFromStates(e);
                AnimationHelper.SuppressLocomotion(e);

                if (e.OnGround) { CancelWait(); return; }

                var ledges = LedgeDetector.Detect(capi, player);
                if (ledges.Count == 0) return;

                double eyeY = e.Pos.Y + HeadLevel;

                int? approachTopY = null;
                // Keeps the lowest acceptable top. Example: eyes at 65.8 with tops 66 and 67
                // accept 66 (limit 66.1) and skip 67; hanging starts once the eye height reaches
                // 66.
                for (int i = 0; i < ledges.Count; i++) {
                    int topY = ledges[i].Y + 1;
                    if (topY > eyeY + 0.3) continue;
                    if (!approachTopY.HasValue || topY < approachTopY.Value)
                        approachTopY = topY;
                }
                if (!approachTopY.HasValue) return;
                waitLedgeTopY = approachTopY.Value;
                if (eyeY >= waitLedgeTopY) {
                    // Occupied hands keep the wait running, and the error repeats on each tick
                    // that qualifies.
                    if (!HandsFree(player)) {
                        capi.TriggerIngameError(player, "hands-occupied", "free both hands to grab");
                        return;
                    }
                    // CancelWait runs first because it also resets the animation state and stops
                    // the hold monitor; in hold mode the monitor is then restarted for the hang.
                    CancelWait();
                    HangingState.Start(capi, player);
                    if (CatchingLedgeConfig.HoldToCatch) StartHoldMonitor();
                }
            });
        }

        /// <summary>
        /// With no wait active, only the hold monitor is stopped. Otherwise all seven ledge codes
        /// are stopped locally and sent as stopped, then the tracked animation state is reset and
        /// the listener removed.
        /// </summary>
        private void CancelWait() {
            if (!waitActive) { StopHoldMonitor(); return; }
            var mgr = waitPlayer?.Entity?.AnimManager;
            if (mgr != null) {
                mgr.StopAnimation("climbing");
                mgr.StopAnimation("grabbing");
                mgr.StopAnimation("hanging");
                mgr.StopAnimation("hangingleft");
                mgr.StopAnimation("hangingright");
                mgr.StopAnimation("hangingbackleft");
                mgr.StopAnimation("hangingbackright");
            }
            CatchingLedgeModSystem.SendAnimStop("climbing");
            CatchingLedgeModSystem.SendAnimStop("grabbing");
            CatchingLedgeModSystem.SendAnimStop("hanging");
            CatchingLedgeModSystem.SendAnimStop("hangingleft");
            CatchingLedgeModSystem.SendAnimStop("hangingright");
            CatchingLedgeModSystem.SendAnimStop("hangingbackleft");
            CatchingLedgeModSystem.SendAnimStop("hangingbackright");
            AnimationHelper.ResetState();
            waitActive = false;
            waitPlayer = null;
            capi.Event.UnregisterGameTickListener(waitListenerId);
            StopHoldMonitor();
        }

        /// <summary>
        /// True only if the catchledge hotkey exists, has a key mapping and is pressed right now.
        /// </summary>
        private bool IsCatchHeld() {
            return capi.Input.HotKeys.TryGetValue("catchledge", out var hk)
                && hk != null && hk.CurrentMapping != null
                && capi.Input.IsHotKeyPressed(hk);
        }

        /// <summary>
        /// Guarded so that one monitor listener runs at most. On the first tick the key is up, it
        /// stops any hang, then cancels the wait, which stops the monitor too, or stops the monitor
        /// directly.
        /// </summary>
        private void StartHoldMonitor() {
            if (holdMonitorActive) return;
            holdMonitorActive = true;
            holdMonitorId = capi.Event.RegisterGameTickListener(dt => {
                if (!IsCatchHeld()) {
                    if (HangingState.IsActive) {
                        HangingState.Stop(capi);
                        AnimationHelper.ResetState();
                    }
                    if (waitActive) CancelWait();
                    else StopHoldMonitor();
                }
            });
        }

        private void StopHoldMonitor() {
            if (!holdMonitorActive) return;
            capi.Event.UnregisterGameTickListener(holdMonitorId);
            holdMonitorActive = false;
        }

        /// <summary>
        /// Cancels any wait and drops the instance, so a later Init builds a new one.
        /// </summary>
        public static void Shutdown() {
            if (instance == null) return;
            instance.CancelWait();
            instance = null;
        }
    }
}
