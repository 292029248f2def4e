using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace CatchingLedge
{
    /// <summary>
    /// The local player hanging from a ledge: held still against the wall, and each tick the
    /// controls slide along the ledge, climb onto it or leap off, while turning away looks back.
    /// </summary>
    internal static class HangingState
    {
        /// <summary>
        /// Gap kept between the player's centre and the wall, about half the player's width.
        /// </summary>
        private const double WallGap = 0.3;
        private const double ClimbSpeed = 0.1;

        private static IPlayer hangPlayer;
        private static long listenerId;
        private static int ledgeTopY, faceX, faceZ;
        private static double holdY, wallYaw;

        public static bool IsActive { get; private set; }
        public static bool IsClimbInput { get; private set; }
        public static bool IsLookingLeft { get; private set; }
        public static bool IsLookingRight { get; private set; }
        public static bool IsHangLeftInput { get; private set; }
        public static bool IsHangRightInput { get; private set; }

        /// <summary>
        /// Latches onto the lowest ledge in front; does nothing while hanging or with no ledge.
        /// </summary>
        public static void Start(ICoreClientAPI capi, IPlayer player)
        {
            var ledges = LedgeDetector.Detect(capi, player);
            if (IsActive || ledges.Count == 0) return;
            var ledge = ledges[0];
            var pos = player.Entity.Pos;
            faceX = ledge.X - (int)Math.Floor(pos.X);
            faceZ = ledge.Z - (int)Math.Floor(pos.Z);
            wallYaw = Math.Atan2(faceX, faceZ);
            ledgeTopY = ledge.Y + 1;
            // Hanging with the eyes at the ledge top.
            holdY = ledgeTopY - CatchingLedgeClient.HeadLevel;
            if (faceX != 0) pos.X = ledge.X + 0.5 - faceX * (0.5 + WallGap);
            if (faceZ != 0) pos.Z = ledge.Z + 0.5 - faceZ * (0.5 + WallGap);
            Hold(pos);
            hangPlayer = player;
            IsActive = true;
            capi.World.AddCameraShake(CatchingLedgeConfig.CameraShake);
            listenerId = capi.Event.RegisterGameTickListener(dt => OnTick(capi));
            AnimationHelper.UpdateFromStates(player.Entity);
        }

        private static void OnTick(ICoreClientAPI capi)
        {
            var entity = hangPlayer.Entity;
            var pos = entity.Pos;
            var controls = entity.Controls;
            // Turned from the wall by more than a quarter turn; a positive turn is to the left.
            double turn = Math.IEEERemainder(pos.Yaw - wallYaw, 2 * Math.PI);
            IsLookingLeft = turn > Math.PI / 2;
            IsLookingRight = turn < -Math.PI / 2;
            IsHangLeftInput = controls.Left && !controls.Right;
            IsHangRightInput = controls.Right && !controls.Left;
            IsClimbInput = controls.Forward;
            // Along the wall, the player's left is (faceZ, -faceX).
            int side = IsHangLeftInput ? 1 : IsHangRightInput ? -1 : 0;

            if (controls.Jump) {
                double along = side * CatchingLedgeServerConfig.LeapSideSpeed;
                double away = IsLookingLeft || IsLookingRight ? CatchingLedgeServerConfig.LeapSideSpeed : 0;
                pos.Motion.X = along * faceZ - away * faceX;
                pos.Motion.Z = -along * faceX - away * faceZ;
                pos.Motion.Y = CatchingLedgeServerConfig.LeapUpSpeed;
                Stop(capi);
                return;
            }
            if (IsClimbInput) {
                holdY += ClimbSpeed;
                if (holdY >= ledgeTopY) {
                    // Steps onto the ledge block and stands there.
                    pos.X += faceX * (0.5 + WallGap);
                    pos.Z += faceZ * (0.5 + WallGap);
                    holdY = ledgeTopY;
                    Hold(pos);
                    Stop(capi);
                    return;
                }
            } else if (side != 0) {
                double x = pos.X + side * faceZ * CatchingLedgeServerConfig.LateralSpeed;
                double z = pos.Z - side * faceX * CatchingLedgeServerConfig.LateralSpeed;
                if (LedgeDetector.IsLedge(capi, (int)Math.Floor(x) + faceX, ledgeTopY - 1, (int)Math.Floor(z) + faceZ)) {
                    pos.X = x;
                    pos.Z = z;
                }
            }
            Hold(pos);
            AnimationHelper.UpdateFromStates(entity);
        }

        private static void Hold(EntityPos pos)
        {
            pos.Y = holdY;
            pos.Motion.X = pos.Motion.Y = pos.Motion.Z = 0;
        }

        /// <summary>
        /// Lets go: with every flag clear, UpdateFromStates stops the ledge animation on both
        /// sides; the player keeps any motion given and falls.
        /// </summary>
        public static void Stop(ICoreClientAPI capi)
        {
            if (!IsActive) return;
            IsActive = IsClimbInput = IsLookingLeft = IsLookingRight = IsHangLeftInput = IsHangRightInput = false;
            capi.Event.UnregisterGameTickListener(listenerId);
            AnimationHelper.UpdateFromStates(hangPlayer.Entity);
            AnimationHelper.ResetState();
            hangPlayer = null;
        }
    }
}
