// Plays the game's part on the stand-in host: a player falls beside a wall, presses the Catch Ledge
// key and hangs from the ledge. Usage: dotnet run --project example -- [data folder]
using System;
using System.IO;
using CatchingLedge;
using GameStandIn;
using Vintagestory.API.Client;

var dataFolder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("catchingledge").FullName;
var game = new Game(dataFolder);
var serverMod = new CatchingLedgeModSystem();
var clientMod = new CatchingLedgeModSystem();
game.Server.Load(serverMod);
game.Client.Load(clientMod);
game.Join();
Console.WriteLine($"client config: {Path.Combine(dataFolder, "ModConfig", "CatchingLedgeClient.json")}");
Console.WriteLine($"server config: {Path.Combine(dataFolder, "ModConfig", "CatchingLedgeServer.json")}");

// Ground at y 60 and a wall at x 10 whose top, the ledge, is at 66.
game.Blocks.Fill(0, 60, -2, 10, 60, 6);
game.Blocks.Fill(10, 61, 0, 10, 65, 4);
var player = game.Client.World.Player.Entity;
player.Pos.X = 9.5;
player.Pos.Y = 70;
player.Pos.Z = 2.5;
player.Pos.Yaw = (float)(Math.PI / 2);

Console.WriteLine("falling from y 70 facing the wall; R pressed");
game.Client.Input.Press(GlKeys.R);
for (int tick = 0; tick < 60; tick++) game.Tick();

Console.WriteLine($"y {player.Pos.Y:0.00}, on ground: {player.OnGround}, hanging: {HangingState.IsActive}");
Console.WriteLine($"camera shake: {game.Client.World.CameraShake}");
Console.WriteLine($"client animations: {string.Join(", ", player.AnimManager.ActiveAnimationsByAnimCode.Keys)}");
Console.WriteLine($"server animations: {string.Join(", ", game.Server.World.Player.Entity.AnimManager.ActiveAnimationsByAnimCode.Keys)}");

clientMod.Dispose();
serverMod.Dispose();
