/*
 * Checks what the hang does tick by tick once a press of R has latched on: the player held still
 * at the wall, sliding along the ledge, the back-looking animation, climbing onto the ledge and
 * the three kinds of leap. Speeds come from the server config JSON given to Rig and camera shake
 * from the client config, so each expected number follows from those values and the wall faced
 * along +X.
 */
using System;
using Xunit;

namespace CatchingLedge.Tests
{
    public class HangingTests
    {
        [Fact]
        public void HangingHoldsThePlayerStillAndShakesTheCamera()
        {
            using var rig = new Rig("{\"CameraShake\": 0.5}");
            rig.PressR();
            rig.Tick(10);
            // X is the ledge block's centre, 10.5, less 0.5 + WallGap 0.3, which gives 9.7.
            Assert.Equal(9.7, rig.Me.Pos.X, 6);
            Assert.Equal(66 - 1.62, rig.Me.Pos.Y, 6);
            Assert.Equal(0, rig.Me.Pos.Motion.Y);
            // The shake is added once, on the catch, and not on each tick.
            Assert.Equal(0.5f, rig.Game.Client.World.CameraShake);
        }

        [Fact]
        public void SlidingLeftMovesAlongTheWallUntilTheLedgeEnds()
        {
            using var rig = new Rig(serverConfig: "{\"LateralSpeed\": 0.25}");
            rig.PressR();
            // Facing +X, the player's left is -Z, so one tick at 0.25 moves Z from 2.5 to 2.25.
            rig.Me.Controls.Left = true;
            rig.Tick();
            Assert.Equal(2.25, rig.Me.Pos.Z);
            Assert.Equal(new[] { "hangingleft" }, rig.ClientAnims);
            Assert.Equal(new[] { "hangingleft" }, rig.ServerAnims);
            // Nine more ticks reach Z 0; the next step, to -0.25, lies over column -1, where the
            // wall ends, so Z stays at 0 and the hang goes on.
            rig.Tick(20);
            Assert.Equal(0, rig.Me.Pos.Z);
            Assert.True(HangingState.IsActive);
        }

        [Fact]
        public void LookingBackShowsTheBackVariantAlone()
        {
            using var rig = new Rig();
            rig.PressR();
            // A turn of 0.75π from the wall is past a quarter turn to the left, so IsLookingLeft
            // is set and only the back variant plays.
            rig.Me.Pos.Yaw += (float)(0.75 * Math.PI);
            rig.Tick();
            Assert.Equal(new[] { "hangingbackleft" }, rig.ClientAnims);
            Assert.Equal(new[] { "hangingbackleft" }, rig.ServerAnims);
        }

        [Fact]
        public void ClimbingEndsStandingOnTheLedge()
        {
            using var rig = new Rig();
            rig.PressR();
            // At ClimbSpeed 0.1 the hold height rises from 64.38 past 66 on the 17th tick; the
            // player then steps 0.8 onto the ledge, to X 10.5, and lets go, and the next move
            // lands it at Y 66.
            rig.Me.Controls.Forward = true;
            rig.Tick();
            Assert.Equal(new[] { "climbing" }, rig.ServerAnims);
            rig.Tick(30);
            Assert.False(HangingState.IsActive);
            Assert.True(rig.Me.OnGround);
            Assert.Equal(10.5, rig.Me.Pos.X, 6);
            Assert.Equal(66, rig.Me.Pos.Y);
            Assert.Empty(rig.ClientAnims);
            Assert.Empty(rig.ServerAnims);
        }

        [Fact]
        public void LeapsGiveTheServerConfigImpulseUpAlongTheWallOrAwayFromIt()
        {
            // Each round catches afresh at 64.5, where block 65 is in reach, and Jump is cleared
            // afterwards. With faceX 1 and faceZ 0, a plain leap gives only LeapUpSpeed 0.5, Left
            // makes along 0.25 and so Z -0.25, and a 0.75π turn makes away 0.25 and so X -0.25.
            using var rig = new Rig(serverConfig: "{\"LeapSideSpeed\": 0.25, \"LeapUpSpeed\": 0.5}");
            foreach (var (left, turn, expected) in new[] {
                (false, 0.0, (0.0, 0.5, 0.0)), (true, 0.0, (0.0, 0.5, -0.25)), (false, 0.75 * Math.PI, (-0.25, 0.5, 0.0)) }) {
                rig.AtTheWall(64.5);
                rig.PressR();
                rig.Me.Pos.Yaw += (float)turn;
                rig.Me.Controls.Left = left;
                rig.Me.Controls.Jump = true;
                // The client world moves before its tick listeners run, so the motion OnTick sets
                // is read here before gravity changes it.
                rig.Tick();
                var m = rig.Me.Pos.Motion;
                Assert.Equal(expected, (m.X, m.Y, m.Z));
                Assert.False(HangingState.IsActive);
                rig.Me.Controls.Jump = false;
            }
        }
    }
}
