using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalsaRia.Tests;

/// <summary>Starts the plug-in as the game's loader does, spawns what it registered the way the
/// game spawns valuables, and runs engine frames.</summary>
internal static class Host
{
    internal const float Frame = 1f / 60;

    /// <summary>A fresh game: the scene, the network and the patches of an earlier start are
    /// gone. Returns the plug-in's log.</summary>
    internal static string Start(string location = null)
    {
        EngineLoop.Reset();
        new Harmony(BriririxPlugin.Id).UnpatchAll(BriririxPlugin.Id);
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            var plugin = new GameObject("BepInEx_Manager").AddComponent<BriririxPlugin>();
            if (location != null) plugin.Info.Location = location;
            for (int frame = 0; frame < 600 && (frame == 0 || EngineLoop.RunningCoroutines > 0); frame++)
                EngineLoop.Step(Frame);
        }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>A copy of the assets beside a plug-in location of its own, changed by the caller.</summary>
    internal static string CopyAssets(Action<string> change)
    {
        string folder = Path.Combine(Path.GetTempPath(), "calsaria-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(AppContext.BaseDirectory, "assets");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(folder, "assets", Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        change(Path.Combine(folder, "assets"));
        return Path.Combine(folder, "CalsaRia.dll");
    }

    internal static GameObject Spawn(string name, Vector3 position = default)
    {
        PrefabRef prefab = Valuables.RegisteredValuables.Select(v => v.Prefab).Single(p => p.Prefab.name == name);
        GameObject item = Valuables.SpawnValuable(prefab, position, Quaternion.identity);
        Frames(1);
        return item;
    }

    internal static void Frames(int count, float seconds = Frame)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(seconds);
    }

    internal static EnemyDirector Director() => new GameObject("Enemy Director").AddComponent<EnemyDirector>();

    /// <summary>A player's grabber holding the item at a grab point.</summary>
    internal static PhysGrabber Grab(GameObject item, Vector3 point)
    {
        var grabber = new GameObject("Player grabber").AddComponent<PhysGrabber>();
        grabber.physGrabPoint = new GameObject("Grab point").transform;
        grabber.physGrabPoint.position = point;
        grabber.physGrabPointPullerPosition = point;
        item.GetComponent<PhysGrabObject>().playerGrabbing.Add(grabber);
        return grabber;
    }

    /// <summary>A player as the game builds one: an avatar whose visuals hold a head and a mesh.</summary>
    internal static PlayerAvatar Player()
    {
        var avatar = new GameObject("Player").AddComponent<PlayerAvatar>();
        avatar.transform.position = new Vector3(10, 0, 10);
        var visuals = new GameObject("Player Visuals").AddComponent<PlayerAvatarVisuals>();
        visuals.transform.SetParent(avatar.transform, false);
        avatar.playerAvatarVisuals = visuals;
        visuals.headLookAtTransform = new GameObject("Head").transform;
        visuals.headLookAtTransform.SetParent(visuals.transform, false);
        visuals.headLookAtTransform.localPosition = Vector3.up * 1.5f;
        var body = new GameObject("Body");
        body.transform.SetParent(visuals.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
        body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return avatar;
    }

    internal static float Value(GameObject item) => CoopValue.Current(item.GetComponent<ValuableObject>());

    internal static void Break(GameObject item, float valueLost, bool loseValue = true) =>
        item.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(valueLost, item.transform.position, 1, loseValue);
}
