/*
 * Loads the server rules for empty hands and hanging movement speeds from CatchingLedgeServer.json
 * in the ModConfig folder, creating the file with defaults when it is missing.
 */
using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CatchingLedge
{
    internal static class CatchingLedgeServerConfig
    {
        /// <summary>
        /// The starting values match the Data defaults, so the properties hold usable values before
        /// LoadOrCreate runs.
        /// </summary>
        public static bool RequireEmptyHands { get; private set; } = true;
        public static double LeapSideSpeed { get; private set; } = 0.13;
        public static double LeapUpSpeed { get; private set; } = 0.18;
        public static double LateralSpeed { get; private set; } = 0.03;

        private sealed class Data {
            public string CommentRequireEmptyHands { get; set; } =
                "If true main and offhand must be empty to use grab/hang.";
            public bool RequireEmptyHands { get; set; } = true;
            public string CommentLeapSideSpeed { get; set; } =
                "Impulse for side and backwards leaps while hanging.";
            public double LeapSideSpeed { get; set; } = 0.13;
            public string CommentLeapUpSpeed { get; set; } =
                "Impulse for upward leaps while hanging.";
            public double LeapUpSpeed { get; set; } = 0.18;
            public string CommentLateralSpeed { get; set; } =
                "Lateral slide speed along the ledge while hanging.";
            public double LateralSpeed { get; set; } = 0.03;
        }

        /// <summary>
        /// Keys missing from the file keep their Data defaults, because deserialization sets only
        /// the properties it finds, and default System.Text.Json options match names
        /// case-sensitively. Unlike the client camera shake, the speeds are used as read, with no
        /// clamping. On any read or parse failure the error is logged and all four values go back
        /// to their defaults.
        /// </summary>
        public static void LoadOrCreate(ICoreServerAPI sapi) {
            var dir = sapi.GetOrCreateDataPath("ModConfig");
            var path = Path.Combine(dir, "CatchingLedgeServer.json");
            if (!File.Exists(path))
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
                    new Data(), new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            try {
                var json = File.ReadAllText(path);
                var d = System.Text.Json.JsonSerializer.Deserialize<Data>(json) ?? new Data();
                RequireEmptyHands = d.RequireEmptyHands;
                LeapSideSpeed = d.LeapSideSpeed;
                LeapUpSpeed = d.LeapUpSpeed;
                LateralSpeed = d.LateralSpeed;
            } catch (Exception e) {
                sapi.Logger.Error($"[CatchingLedgeServerConfig] Failed to load: {e}");
                RequireEmptyHands = true;
                LeapSideSpeed = 0.13;
                LeapUpSpeed = 0.18;
                LateralSpeed = 0.03;
            }
        }
    }
}
