// Stand-in for the game's API, which no registry serves: the types and members that the mod
// calls, and no more. The host behind them is in Host.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameStandIn;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface ICoreAPI
    {
        Logger Logger { get; }
        Network Network { get; }
        Events Event { get; }
        GameWorld World { get; }
        string GetOrCreateDataPath(string foldername);
    }

    public interface IPlayer
    {
        EntityPlayer Entity { get; }
        PlayerInventoryManager InventoryManager { get; }
    }

    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        bool IsAnimationActive(string anim);
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
    }

    public class AnimationMetaData { public string Code; }
    public class ItemStack { }
    public class ItemSlot
    {
        public ItemStack Itemstack;
        public bool Empty => Itemstack == null;
    }
    public class ItemSlotSkill : ItemSlot { }
    public class PlayerInventoryManager { public ItemSlot ActiveHotbarSlot = new(); }
    public class Block { public int Id; }
    public class EntityControls { public bool Left, Right, Forward, Jump; }

    public class EntityPlayer : Entities.Entity
    {
        public ItemSlot RightHandItemSlot = new(), LeftHandItemSlot = new();
        public EntityControls Controls = new();
    }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public Vec3d Motion = new();
    }

    public class Entity
    {
        public IAnimationManager AnimManager = new AnimationManager();
        public bool OnGround;
        public EntityPos Pos = new();
        public SyncedTreeAttribute WatchedAttributes = new();
    }
}

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec3d { public double X, Y, Z; }
}

namespace Vintagestory.API.Datastructures
{
    public class SyncedTreeAttribute
    {
        private readonly Dictionary<string, bool> bools = new();
        public bool GetBool(string key, bool defaultValue = false) => bools.GetValueOrDefault(key, defaultValue);
        public void SetBool(string key, bool value) => bools[key] = value;
    }
}

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        Input Input { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }

    public interface IClientNetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    /// <summary>
    /// Only R is declared here, so its value is 0 and a hotkey mapped to it gets KeyCode 0, unlike
    /// the game's GlKeys, which lists every key and gives R another value.
    /// </summary>
    public enum GlKeys { R }
    public enum HotkeyType { CharacterControls }
    public class KeyCombination { public int KeyCode; }
    public class HotKey { public string Code; public KeyCombination CurrentMapping; }
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI { }
    public interface IServerPlayer : IPlayer { }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }
}

namespace Vintagestory.Client
{
    public class RenderAPIBase
    {
        /// <summary>What the host set; the getter is not inlined, so that a Harmony patch takes effect.</summary>
        public bool CameraStuck { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
    }
}
