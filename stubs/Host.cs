// Stand-in for the game host, which no registry serves: a server and a client in one process, each
// with its own world and the joined player's entity, an in-process network between them, placed
// blocks, hotkeys, controls and a tick with gravity. Just enough for the mod's code to run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client;

namespace GameStandIn
{
    public class Game
    {
        public readonly BlockAccessor Blocks = new();
        public readonly ServerSide Server;
        public readonly ClientSide Client;

        public Game(string dataFolder)
        {
            Server = new ServerSide(dataFolder, Blocks);
            Client = new ClientSide(dataFolder, Blocks);
            Server.Network.Peer = Client.Network;
            Client.Network.Peer = Server.Network;
        }

        /// <summary>The client joins: the server's player-join event fires for its player.</summary>
        public void Join() => Server.Event.OnPlayerJoin(Server.World.Player);

        public void Tick(float dt = 1 / 60f)
        {
            Server.Tick(dt);
            Client.Tick(dt);
        }
    }

    public abstract class Side : ICoreAPI
    {
        private readonly string dataFolder;
        public Logger Logger { get; } = new();
        public Network Network { get; }
        public Events Event { get; } = new();
        public GameWorld World { get; }

        protected Side(string dataFolder, BlockAccessor blocks)
        {
            this.dataFolder = dataFolder;
            World = new GameWorld(blocks);
            Network = new Network(this);
        }

        public string GetOrCreateDataPath(string foldername) =>
            Directory.CreateDirectory(Path.Combine(dataFolder, foldername)).FullName;

        /// <summary>Starts a mod on this side, as the game loads each ModSystem.</summary>
        public abstract void Load(ModSystem mod);

        /// <summary>One game tick: the player's entity moves, then the tick listeners run.</summary>
        public void Tick(float dt)
        {
            World.Move();
            Event.Tick(dt);
        }
    }

    public class ServerSide : Side, ICoreServerAPI
    {
        public ServerSide(string dataFolder, BlockAccessor blocks) : base(dataFolder, blocks) { }
        public override void Load(ModSystem mod) { mod.Start(this); mod.StartServerSide(this); }
    }

    public class ClientSide : Side, ICoreClientAPI
    {
        public ClientSide(string dataFolder, BlockAccessor blocks) : base(dataFolder, blocks) { }
        public Input Input { get; } = new();
        public RenderAPIBase Render { get; } = new();
        public List<string> IngameErrors { get; } = new();
        public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(text);
        public override void Load(ModSystem mod) { mod.Start(this); mod.StartClientSide(this); }
    }

    public class Logger
    {
        public List<string> Errors { get; } = new();

        public void Error(string message)
        {
            Errors.Add(message);
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>Every position is air (id 0) but those the host fills.</summary>
    public class BlockAccessor
    {
        private readonly Dictionary<(int, int, int), int> ids = new();

        public Block GetBlock(BlockPos pos) => new() { Id = ids.GetValueOrDefault((pos.X, pos.Y, pos.Z)) };

        public void Fill(int x0, int y0, int z0, int x1, int y1, int z1)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        ids[(x, y, z)] = 1;
        }
    }

    public class GameWorld
    {
        /// <summary>Blocks a tick; the fall speed is capped as air drag would.</summary>
        private const double Gravity = 0.01, MaxFallSpeed = 0.4;

        public GameWorld(BlockAccessor blocks) => BlockAccessor = blocks;
        public BlockAccessor BlockAccessor { get; }
        public Player Player { get; } = new();
        public float CameraShake { get; private set; }

        public void AddCameraShake(float strength) => CameraShake += strength;

        /// <summary>Moves the player by its motion under gravity; a solid block stops it on its top.</summary>
        internal void Move()
        {
            var e = Player.Entity;
            var pos = e.Pos;
            var m = pos.Motion;
            m.Y = Math.Max(m.Y - Gravity, -MaxFallSpeed);
            pos.X += m.X;
            pos.Y += m.Y;
            pos.Z += m.Z;
            var below = new BlockPos((int)Math.Floor(pos.X), (int)Math.Floor(pos.Y), (int)Math.Floor(pos.Z));
            e.OnGround = m.Y <= 0 && BlockAccessor.GetBlock(below).Id != 0;
            if (!e.OnGround) return;
            pos.Y = below.Y + 1;
            m.X = m.Y = m.Z = 0;
        }
    }

    public class Player : IServerPlayer
    {
        public EntityPlayer Entity { get; } = new();
        public PlayerInventoryManager InventoryManager { get; } = new();
    }

    public class AnimationManager : IAnimationManager
    {
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new();
        public bool IsAnimationActive(string anim) => ActiveAnimationsByAnimCode.ContainsKey(anim);
        public bool StartAnimation(string configCode) =>
            ActiveAnimationsByAnimCode.TryAdd(configCode, new AnimationMetaData { Code = configCode });
        public void StopAnimation(string code) => ActiveAnimationsByAnimCode.Remove(code);
    }

    public class Events
    {
        private readonly SortedDictionary<long, Action<float>> listeners = new();
        private long lastId;

        public event Action<IServerPlayer> PlayerJoin;

        public long RegisterGameTickListener(Action<float> onGameTick)
        {
            listeners[++lastId] = onGameTick;
            return lastId;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

        internal void OnPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);

        /// <summary>A listener removed by an earlier one in the same tick does not run.</summary>
        internal void Tick(float dt)
        {
            foreach (var id in listeners.Keys.ToList())
                if (listeners.TryGetValue(id, out var listener)) listener(dt);
        }
    }

    public class Input
    {
        private readonly Dictionary<string, Func<KeyCombination, bool>> handlers = new();
        private readonly HashSet<int> held = new();
        public Dictionary<string, HotKey> HotKeys { get; } = new();

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type,
            bool altPressed, bool ctrlPressed, bool shiftPressed) =>
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, CurrentMapping = new KeyCombination { KeyCode = (int)key } };

        public void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler) => handlers[hotkeyCode] = handler;

        public bool IsHotKeyPressed(HotKey hotKey) => held.Contains(hotKey.CurrentMapping.KeyCode);

        /// <summary>The key goes down: the handler of each hotkey mapped to it runs.</summary>
        public void Press(GlKeys key)
        {
            held.Add((int)key);
            foreach (var hotKey in HotKeys.Values.Where(h => h.CurrentMapping.KeyCode == (int)key).ToList())
                if (handlers.TryGetValue(hotKey.Code, out var handler)) handler(hotKey.CurrentMapping);
        }

        public void Release(GlKeys key) => held.Remove((int)key);
    }

    public class Network
    {
        private readonly Dictionary<string, Channel> channels = new();
        internal readonly Side Side;
        internal Network Peer;

        public Network(Side side) => Side = side;
        public Channel RegisterChannel(string channelName) => channels[channelName] = new Channel(this, channelName);
        public Channel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);
    }

    /// <summary>
    /// One side's end of a channel. A packet of a registered type is round-tripped through
    /// protobuf-net, as on the game's wire, and handed to the handler on the other side's end.
    /// </summary>
    public class Channel : IClientNetworkChannel, IServerNetworkChannel
    {
        private readonly Network network;
        private readonly string name;
        private readonly HashSet<Type> types = new();
        private readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();

        public Channel(Network network, string name)
        {
            this.network = network;
            this.name = name;
        }

        public Channel RegisterMessageType<T>()
        {
            types.Add(typeof(T));
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
        {
            handlers[typeof(T)] = (_, message) => handler((T)message);
            return this;
        }

        public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler)
        {
            handlers[typeof(T)] = (player, message) => handler(player, (T)message);
            return this;
        }

        public void SendPacket<T>(T message) => Deliver(message);

        public void SendPacket<T>(T message, params IServerPlayer[] players) => Deliver(message);

        private void Deliver<T>(T message)
        {
            if (!types.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {name}");
            var peer = network.Peer;
            peer.GetChannel(name).handlers[typeof(T)](peer.Side.World.Player, Serializer.DeepClone(message));
        }
    }
}
