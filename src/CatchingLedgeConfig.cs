/*
 * Loads the client settings from CatchingLedgeClient.json in the ModConfig data folder, writes a
 * file of defaults first if none exists, and exposes the values as static properties.
 */
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;

namespace CatchingLedge
{
    internal static class CatchingLedgeConfig
    {
        private sealed class Data
        {
            public string CommentHoldToCatch { get; set; } =
                "If true you need to hold the Catch Ledge key.";
            public bool HoldToCatch { get; set; } = false;

            public string CommentCameraShake { get; set; } =
                "Camera shake intensity when latching onto a ledge.";
            public double CameraShake { get; set; } = 0.2;
        }

        public static bool HoldToCatch { get; private set; }

        /// <summary>
        /// The Comment properties are written as text hints beside each value. Negative camera
        /// shake is clamped to 0, and a JSON null document falls back to a fresh Data. Any read or
        /// parse error is logged and restores the defaults.
        /// </summary>
        public static void LoadOrCreate(ICoreAPI api)
        {
            var dir = api.GetOrCreateDataPath("ModConfig");
            var path = Path.Combine(dir, "CatchingLedgeClient.json");

            if (!File.Exists(path))
                File.WriteAllText(path, JsonSerializer.Serialize(new Data(), new JsonSerializerOptions { WriteIndented = true }));

            try
            {
                var json = File.ReadAllText(path);
                var data = JsonSerializer.Deserialize<Data>(json) ?? new Data();
                HoldToCatch = data.HoldToCatch;
                CameraShake = (float)Math.Max(0, data.CameraShake);
            }
            catch (Exception e)
            {
                api.Logger.Error($"[CatchingLedgeConfig] Failed to load config: {e}");
                HoldToCatch = false;
                CameraShake = 0.2f;
            }
        }

        public static float CameraShake { get; private set; } = 0.2f;
    }
}
