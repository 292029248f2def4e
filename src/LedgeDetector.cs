using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace CatchingLedge
{
    /// <summary>
    /// Finds the ledges within the player's reach: solid blocks with air above them, in the block
    /// column the player faces, whose top lies between a little below the eyes and a block above.
    /// </summary>
    internal static class LedgeDetector
    {
        /// <summary>
        /// More than a falling player drops in one tick, so a top is never skipped past.
        /// </summary>
        private const double ReachBelowEyes = 0.5;
        private const double ReachAboveEyes = 1.0;

        /// <summary>
        /// Lowest first; empty where there is no ledge.
        /// </summary>
        public static List<BlockPos> Detect(ICoreClientAPI capi, IPlayer player)
        {
            var ledges = new List<BlockPos>();
            var pos = player.Entity.Pos;
            // Yaw 0 faces +Z and a quarter turn +X; the nearer axis gives the column faced.
            double sin = Math.Sin(pos.Yaw), cos = Math.Cos(pos.Yaw);
            int dx = Math.Abs(sin) > Math.Abs(cos) ? Math.Sign(sin) : 0;
            int dz = dx == 0 ? Math.Sign(cos) : 0;
            int x = (int)Math.Floor(pos.X) + dx, z = (int)Math.Floor(pos.Z) + dz;
            double eyeY = pos.Y + CatchingLedgeClient.HeadLevel;
            for (int y = (int)Math.Ceiling(eyeY - ReachBelowEyes) - 1; y + 1 <= eyeY + ReachAboveEyes; y++)
                if (IsLedge(capi, x, y, z)) ledges.Add(new BlockPos(x, y, z));
            return ledges;
        }

        public static bool IsLedge(ICoreClientAPI capi, int x, int y, int z)
        {
            var blocks = capi.World.BlockAccessor;
            return blocks.GetBlock(new BlockPos(x, y, z)).Id != 0
                && blocks.GetBlock(new BlockPos(x, y + 1, z)).Id == 0;
        }
    }
}
