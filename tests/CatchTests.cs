/*
 * Drives the catch through the host: a press of R either latches at once onto a ledge in reach or
 * starts a wait that catches later, and the tests check the refusals, letting go, hold-to-catch
 * and the detector's empty cases. Each test builds a Rig, with client config JSON first and server
 * config second, and reads the animations on both the client and the server, so the server's
 * mirror is checked along with the client.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

namespace CatchingLedge.Tests
{
    public class CatchTests
    {
        [Fact]
        public void CatchesAtOnceWithTheEyesAtTheTopAndTheServerMirrorsIt()
        {
            using var rig = new Rig();
            // Starting walk on the server's entity first means the single hanging left there shows
            // that the catch also purges locomotion on the server.
            rig.Game.Server.World.Player.Entity.AnimManager.StartAnimation("walk");
            rig.PressR();
            Assert.True(HangingState.IsActive);
            Assert.Equal(new[] { "hanging" }, rig.ClientAnims);
            Assert.Equal(new[] { "hanging" }, rig.ServerAnims);
        }

        [Fact]
        public void TheWaitCatchesRisingOrFallingAndLandingEndsIt()
        {
            using (var rig = new Rig()) {
                // Rising at 0.2 a tick, the press starts a wait, shown as grabbing on the server,
                // which becomes a hang within five more ticks.
                rig.AtTheWall(63.9);
                rig.Me.Pos.Motion.Y = 0.2;
                rig.PressR();
                rig.Tick();
                Assert.True(CatchingLedgeClient.IsWaiting);
                Assert.Equal(new[] { "grabbing" }, rig.ServerAnims);
                rig.Tick(5);
                Assert.True(HangingState.IsActive);
                Assert.Equal(new[] { "hanging" }, rig.ServerAnims);
            }
            using (var rig = new Rig()) {
                // The fall from 70 catches within 60 ticks and leaves the eyes, 1.62 above Pos.Y,
                // level with the ledge top at 66, so Y is 64.38.
                rig.AtTheWall(70);
                rig.PressR();
                rig.Tick();
                Assert.True(CatchingLedgeClient.IsWaiting);
                rig.Tick(60);
                Assert.True(HangingState.IsActive);
                Assert.Equal(66 - 1.62, rig.Me.Pos.Y, 6);
            }
            using (var rig = new Rig()) {
                // Negating the yaw turns the player away from the wall, so the wait finds no
                // ledge; landing ends it and clears grabbing on both sides.
                rig.Me.Pos.Yaw = -rig.Me.Pos.Yaw;
                rig.PressR();
                rig.Tick();
                Assert.Equal(new[] { "grabbing" }, rig.ClientAnims);
                rig.Tick(60);
                Assert.True(rig.Me.OnGround);
                Assert.False(CatchingLedgeClient.IsWaiting);
                Assert.Empty(rig.ClientAnims);
                Assert.Empty(rig.ServerAnims);
            }
        }

        [Fact]
        public void RefusesOnTheGroundWhileCrawlingAndWithAnItemInHand()
        {
            using var rig = new Rig();
            // There are three refusals: on the ground, which adds no in-game error, while the
            // crawl attribute is set, and with an item in the right hand, so only two messages
            // appear.
            rig.Me.OnGround = true;
            rig.PressR();
            rig.Me.OnGround = false;
            rig.Me.WatchedAttributes.SetBool("crawlanddive:crawling", true);
            rig.PressR();
            rig.Me.WatchedAttributes.SetBool("crawlanddive:crawling", false);
            rig.Me.RightHandItemSlot.Itemstack = new ItemStack();
            rig.PressR();
            Assert.Equal(new[] { "can't catch while crawling", "free both hands to grab" }, rig.Game.Client.IngameErrors);
            Assert.False(HangingState.IsActive || CatchingLedgeClient.IsWaiting);
            // A skill slot holding a stack does not count as an item in hand, so this press
            // catches.
            rig.Me.RightHandItemSlot = new ItemSlotSkill { Itemstack = new ItemStack() };
            rig.PressR();
            Assert.True(HangingState.IsActive);
        }

        [Fact]
        public void ASecondPressLetsGoAndThePlayerFallsOrItCancelsTheWait()
        {
            using var rig = new Rig();
            // A second press one tick after the catch lets go; three ticks of gravity leave the
            // player falling below the hold height of 64.38, with no animations left.
            rig.PressR();
            rig.Tick();
            rig.PressR();
            rig.Tick(3);
            Assert.False(HangingState.IsActive);
            Assert.True(rig.Me.Pos.Motion.Y < 0 && rig.Me.Pos.Y < 66 - 1.62);
            Assert.Empty(rig.ClientAnims);
            Assert.Empty(rig.ServerAnims);
            // Pressing again during a wait cancels it, and nothing stays on the server.
            rig.AtTheWall(70);
            rig.PressR();
            rig.Tick();
            rig.PressR();
            Assert.False(CatchingLedgeClient.IsWaiting);
            Assert.Empty(rig.ServerAnims);
        }

        [Fact]
        public void HoldToCatchCancelsTheWaitOrLetsGoOnRelease()
        {
            // With HoldToCatch set, releasing R during the wait cancels it, and releasing while
            // hanging lets go; Press keeps R held until Release.
            using var rig = new Rig("{\"HoldToCatch\": true}");
            rig.AtTheWall(70);
            rig.PressR();
            rig.Tick();
            rig.Game.Client.Input.Release(GlKeys.R);
            rig.Tick();
            Assert.False(CatchingLedgeClient.IsWaiting);
            rig.AtTheWall(70);
            rig.PressR();
            rig.Tick(60);
            Assert.True(HangingState.IsActive);
            rig.Game.Client.Input.Release(GlKeys.R);
            rig.Tick();
            Assert.False(HangingState.IsActive);
            Assert.Empty(rig.ServerAnims);
        }

        [Fact]
        public void DetectorFindsNothingWithNoBlockOutOfReachOrCovered()
        {
            using var rig = new Rig();
            var player = rig.Game.Client.World.Player;
            // Yaw 0 faces +Z, along the wall rather than at it, so the column faced holds no
            // block.
            rig.Me.Pos.Yaw = 0;
            Assert.Empty(LedgeDetector.Detect(rig.Game.Client, player));
            // Placed at 66, the eyes are at 67.62, so Detect scans from ceil(67.12) - 1 = 67 while
            // y + 1 <= 68.62, which is block 67 alone, above the ledge block 65.
            rig.AtTheWall(66);
            Assert.Empty(LedgeDetector.Detect(rig.Game.Client, player));
            // At 64.5 the eyes are at 66.12 and blocks 65 and 66 are scanned; filling 66 and 67
            // leaves neither with air above it.
            rig.AtTheWall(64.5);
            rig.Game.Blocks.Fill(10, 66, 0, 10, 67, 4);
            Assert.Empty(LedgeDetector.Detect(rig.Game.Client, player));
        }
    }
}
