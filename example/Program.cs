// The host example: plays the loader's and the game's part with the stand-ins in stubs/, loads Keel
// through the chainloader, makes the vanilla prefabs available, starts the world and sails a Knarr.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;

var config = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "keel-example");
Directory.CreateDirectory(config);
Paths.ConfigPath = config;

EngineHost.Reset();
GameHost.LoadPrefabs();
CrucibleHost.Start();
Chainloader.Load(typeof(ZalraRia.Keel.Runtime.Plugin));
EngineHost.Frame();
JotunnHost.VanillaPrefabsAvailable();
GameHost.StartWorld();

foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
{
    var patches = HarmonyLib.Harmony.GetPatchInfo(method);
    System.Console.WriteLine("Patched " + method.DeclaringType.Name + "." + method.Name + " by " + string.Join(", ",
        patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Finalizers).Select(p => p.PatchMethod.DeclaringType.FullName.Replace("ZalraRia.Keel.Runtime.", ""))));
}

var knarr = GameHost.Place("Keel_Knarr", new Vector3(0f, 0f, 0f)).GetComponent<Ship>();
GameHost.Board(knarr);
GameHost.TakeHelm(knarr);
for (var press = 0; press < 3; press++) // the helmsman raises the sail to full
{
    GameHost.HoldButton("Forward", true);
    EngineHost.Frame();
    GameHost.HoldButton("Forward", false);
    EngineHost.Frame();
}
for (var frame = 0; frame < 500; frame++) EngineHost.Frame();

System.Console.WriteLine($"Knarr at {knarr.transform.position}, {knarr.m_body.linearVelocity.magnitude:0.0} m/s, hold {knarr.GetComponentInChildren<Container>().m_width}x{knarr.GetComponentInChildren<Container>().m_height}, "
    + $"rudder: {knarr.m_shipControlls.GetHoverText()}");
System.Console.WriteLine("Settings written to " + Path.Combine(config, ZalraRia.Keel.Runtime.Plugin.Guid + ".cfg"));
Chainloader.Unload();
