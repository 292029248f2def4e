using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CatchingLedge
{
    /// <summary>
    /// The mod's start, one instance a side: the server sends its rules to each joining player and
    /// mirrors the client's ledge animations on that player's server-side entity.
    /// </summary>
    public class CatchingLedgeModSystem : ModSystem
    {
        private const string ChannelName = "catchingledge";
        private static IClientNetworkChannel clientChannel;
        private ICoreClientAPI capi;
        private Harmony harmony;

        /// <summary>
        /// True once the server's rules have arrived; the hotkey does nothing before then.
        /// </summary>
        public static bool ConfigReady { get; private set; }
        public static bool RequireEmptyHandsAuth { get; private set; } = true;

        public override void Start(ICoreAPI api)
        {
            api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<LedgeRulesMessage>()
                .RegisterMessageType<LedgeAnimMessage>();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            CatchingLedgeServerConfig.LoadOrCreate(api);
            var channel = api.Network.GetChannel(ChannelName)
                .SetMessageHandler<LedgeAnimMessage>(OnAnimMessage);
            api.Event.PlayerJoin += player => channel.SendPacket(
                new LedgeRulesMessage { RequireEmptyHands = CatchingLedgeServerConfig.RequireEmptyHands }, player);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            CatchingLedgeConfig.LoadOrCreate(api);
            CatchingLedgeClient.Init(api);
            clientChannel = api.Network.GetChannel(ChannelName)
                .SetMessageHandler<LedgeRulesMessage>(rules => {
                    RequireEmptyHandsAuth = rules.RequireEmptyHands;
                    ConfigReady = true;
                });
            harmony = new Harmony(ChannelName);
            harmony.PatchAll(typeof(CatchingLedgeModSystem).Assembly);
        }

        public static void SendAnimStart(string code) =>
            clientChannel?.SendPacket(new LedgeAnimMessage { Code = code, Start = true });

        public static void SendAnimStop(string code) =>
            clientChannel?.SendPacket(new LedgeAnimMessage { Code = code });

        public static void SendPurgeLocomotion() =>
            clientChannel?.SendPacket(new LedgeAnimMessage { Purge = true });

        /// <summary>
        /// The game shows a server-side entity's animations to every other client.
        /// </summary>
        private static void OnAnimMessage(IServerPlayer fromPlayer, LedgeAnimMessage message)
        {
            var entity = fromPlayer.Entity;
            if (message.Purge) AnimationHelper.SuppressLocomotion(entity);
            else if (message.Start) entity.AnimManager.StartAnimation(message.Code);
            else entity.AnimManager.StopAnimation(message.Code);
        }

        public override void Dispose()
        {
            if (capi != null) HangingState.Stop(capi);
            CatchingLedgeClient.Shutdown();
            harmony?.UnpatchAll(harmony.Id);
            ConfigReady = false;
        }
    }

    [ProtoContract]
    public class LedgeRulesMessage
    {
        [ProtoMember(1)] public bool RequireEmptyHands;
    }

    /// <summary>
    /// Starts or stops Code on the sender's server-side entity, or with Purge stops its locomotion.
    /// </summary>
    [ProtoContract]
    public class LedgeAnimMessage
    {
        [ProtoMember(1)] public string Code;
        [ProtoMember(2)] public bool Start;
        [ProtoMember(3)] public bool Purge;
    }
}
