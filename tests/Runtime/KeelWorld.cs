using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using CrucibleHost = ZalraRia.Cyribex.Crucible.CrucibleHost;
using ZalraRia.Keel.Config;
using ZalraRia.Keel.Runtime;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Keel.Tests.Runtime;

/// <summary>
/// The stand-in host as the loader and the game join Keel: Crucible starts, the chainloader loads the
/// plug-in (Awake), a frame runs Start, the vanilla prefabs become available and the world starts.
/// The log (the console) is captured; Dispose tears everything down.
/// </summary>
public sealed class KeelWorld : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = System.Console.Out;

    public KeelWorld(Action<string> beforeLoad = null, bool crucible = true)
    {
        ConfigDir = Path.Combine(Path.GetTempPath(), "keel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        System.Console.SetOut(log);
        EngineHost.Reset();
        GameHost.LoadPrefabs();
        if (crucible) CrucibleHost.Start();
        beforeLoad?.Invoke(ConfigDir);
        Plugin = (ZalraRia.Keel.Runtime.Plugin)Chainloader.Load(typeof(ZalraRia.Keel.Runtime.Plugin));
        EngineHost.Frame();
        Jotunn.JotunnHost.VanillaPrefabsAvailable();
        GameHost.StartWorld();
        Frames(2);
    }

    public string ConfigDir { get; }
    public ZalraRia.Keel.Runtime.Plugin Plugin { get; }
    public string Log => log.ToString();
    public static KeelConfig Settings => ZalraRia.Keel.Runtime.Plugin.Settings;
    public string ConfigPath => Path.Combine(ConfigDir, ZalraRia.Keel.Runtime.Plugin.Guid + ".cfg");

    public void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) EngineHost.Frame();
    }

    /// <summary>Sets a Keel setting through its config entry, as a player editing it would.</summary>
    public static void Set<T>(KeelSetting<T> setting, T value) => ((ConfigEntry<T>)Settings.Entry(setting)).Value = value;

    /// <summary>Places a ship as the local player builds it, boards it and optionally takes its helm.</summary>
    public Ship Sail(string prefab, bool helm = true)
    {
        var ship = GameHost.Place(prefab, Vector3.zero).GetComponent<Ship>();
        Frames();
        GameHost.Board(ship);
        if (helm) GameHost.TakeHelm(ship);
        Frames();
        return ship;
    }

    public void Dispose()
    {
        Chainloader.Unload();
        CrucibleHost.Stop();
        EngineHost.Reset();
        System.Console.SetOut(console);
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }
}
