/*
 * Tests drive the mod through Rig, which writes any given config JSON into a fresh folder before
 * loading the mod on server and client. Assertions read the static config and hanging state
 * directly, so each rig is disposed before the next one starts.
 */
using System.IO;
using Vintagestory.API.Common;
using Xunit;

namespace CatchingLedge.Tests
{
    public class ModSystemTests
    {
        [Fact]
        public void ClientConfigWritesDefaultsClampsShakeAndFallsBackOnABrokenFile()
        {
            using (var rig = new Rig()) {
                var json = File.ReadAllText(Path.Combine(rig.Folder, "ModConfig", "CatchingLedgeClient.json"));
                Assert.Contains("\"CameraShake\": 0.2", json);
                Assert.Equal((false, 0.2f), (CatchingLedgeConfig.HoldToCatch, CatchingLedgeConfig.CameraShake));
            }
            // A negative CameraShake is clamped up to 0, while HoldToCatch is taken as given.
            using (new Rig("{\"HoldToCatch\": true, \"CameraShake\": -1}"))
                Assert.Equal((true, 0f), (CatchingLedgeConfig.HoldToCatch, CatchingLedgeConfig.CameraShake));
            // Malformed JSON leaves the defaults in place and logs an error tagged with the config
            // class name.
            using (var rig = new Rig("{ broken")) {
                Assert.Equal((false, 0.2f), (CatchingLedgeConfig.HoldToCatch, CatchingLedgeConfig.CameraShake));
                Assert.Contains(rig.Game.Client.Logger.Errors, e => e.StartsWith("[CatchingLedgeConfig]"));
            }
        }

        [Fact]
        public void ServerConfigReadsValuesAndFallsBackToAllFourDefaultsOnABrokenFile()
        {
            static object Values() => (CatchingLedgeServerConfig.RequireEmptyHands, CatchingLedgeServerConfig.LeapSideSpeed,
                CatchingLedgeServerConfig.LeapUpSpeed, CatchingLedgeServerConfig.LateralSpeed);
            using (new Rig(serverConfig: "{\"RequireEmptyHands\": false, \"LeapSideSpeed\": 1, \"LeapUpSpeed\": 2, \"LateralSpeed\": 3}"))
                Assert.Equal((false, 1.0, 2.0, 3.0), Values());
            // "[]" is valid JSON but not an object, so all four server values keep their defaults.
            using (var rig = new Rig(serverConfig: "[]")) {
                Assert.Equal((true, 0.13, 0.18, 0.03), Values());
                Assert.Contains(rig.Game.Server.Logger.Errors, e => e.StartsWith("[CatchingLedgeServerConfig]"));
            }
        }

        [Fact]
        public void NothingCatchesBeforeTheServerRulesArriveAndTheyMayAllowItemsInHand()
        {
            // Without joining, the client never receives the server rules, so R neither starts a
            // hang nor leaves a pending catch.
            using (var rig = new Rig(join: false)) {
                rig.PressR();
                rig.Tick();
                Assert.False(HangingState.IsActive || CatchingLedgeClient.IsWaiting);
            }
            using (var rig = new Rig(serverConfig: "{\"RequireEmptyHands\": false}")) {
                // With RequireEmptyHands off, a held stack does not stop R from catching at once
                // at the rig's starting height.
                rig.Me.RightHandItemSlot.Itemstack = new ItemStack();
                rig.PressR();
                Assert.True(HangingState.IsActive);
            }
        }

        [Fact]
        public void CameraStuckReadsFalseWhileTheClientSideRuns()
        {
            // No using block, so the render can still be read after Dispose to see the stored
            // value return.
            var rig = new Rig();
            var render = rig.Game.Client.Render;
            render.CameraStuck = true;
            Assert.False(render.CameraStuck);
            rig.Dispose();
            Assert.True(render.CameraStuck);
        }
    }
}
