using System;
using System.IO;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Xunit;

// The mod keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatchingLedge.Tests
{
    /// <summary>
    /// The stand-in game with the mod on both sides in a new data folder, a wall at x 10 whose top
    /// is at 66 from z 0 to 4 on ground at 61, and the player airborne at it, facing it.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly Game Game;
        private readonly CatchingLedgeModSystem serverMod = new(), clientMod = new();

        public Rig(string clientConfig = null, string serverConfig = null, bool join = true)
        {
            var configs = Directory.CreateDirectory(Path.Combine(Folder, "ModConfig")).FullName;
            if (clientConfig != null) File.WriteAllText(Path.Combine(configs, "CatchingLedgeClient.json"), clientConfig);
            if (serverConfig != null) File.WriteAllText(Path.Combine(configs, "CatchingLedgeServer.json"), serverConfig);
            Game = new Game(Folder);
            Game.Blocks.Fill(0, 60, -2, 10, 60, 6);
            Game.Blocks.Fill(10, 61, 0, 10, 65, 4);
            Game.Server.Load(serverMod);
            Game.Client.Load(clientMod);
            if (join) Game.Join();
            AtTheWall(64.5);
        }

        public EntityPlayer Me => Game.Client.World.Player.Entity;
        public string[] ClientAnims => Me.AnimManager.ActiveAnimationsByAnimCode.Keys.ToArray();
        public string[] ServerAnims => Game.Server.World.Player.Entity.AnimManager.ActiveAnimationsByAnimCode.Keys.ToArray();

        /// <summary>At rest in front of the middle of the wall, facing it; at 64.5 the eyes are at 66.12.</summary>
        public void AtTheWall(double y)
        {
            Me.Pos.X = 9.5;
            Me.Pos.Y = y;
            Me.Pos.Z = 2.5;
            Me.Pos.Yaw = (float)(Math.PI / 2);
            Me.Pos.Motion = new();
        }

        public void PressR() => Game.Client.Input.Press(GlKeys.R);

        public void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++) Game.Tick();
        }

        public void Dispose()
        {
            clientMod.Dispose();
            serverMod.Dispose();
        }
    }
}
