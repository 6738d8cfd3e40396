/*
 * Starts the plug-in through Host and checks its log and the REPOLib registries. The checks cover
 * the five base valuables and the five co-op valuables with their networked photo. A broken asset
 * must stop everything, while a bad catalog stops only the co-op set. Each test calls Host.Start,
 * and Host.CopyAssets supplies a changed copy of the asset folder for the failure cases.
 */
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

public class StartTests
{
    private static string[] Registered() => Valuables.RegisteredValuables.Select(v => v.Prefab.Prefab.name).ToArray();

    [Fact]
    public void FiveValuablesAreBuiltAndRegistered()
    {
        string log = Host.Start();
        foreach (string name in new[] { "Honey Tin", "Hive Radio", "Honeycomb Lantern", "Snow Globe", "Cast Iron Boo-Bee" })
            Assert.Contains($"[Info: CalsaRia] Registered Briririx {name}: ", log);
        // The Boo-Bee line checks its reported size, hitbox count, mass and value range all at
        // once.
        Assert.Contains("Registered Briririx Cast Iron Boo-Bee: 1.300 x 1.700 x 0.860 m, 14 hitboxes, mass 4.00, value 8000-14000", log);
        Assert.Contains("Five valuables ready. Radio 2.000s, Boo-Bee 1.008s.", log);
        Assert.All(Valuables.RegisteredValuables, v => Assert.Equal(["Valuables - Generic"], v.Presets));
        GameObject Prefab(string name) => Valuables.RegisteredValuables.Single(v => v.Prefab.Prefab.name == name).Prefab.Prefab;
        Assert.NotNull(Prefab("Briririx Honeycomb Lantern").transform.Find("Briririx Visuals/Briririx Lantern Glow").GetComponent<Light>());
        Assert.NotNull(Prefab("Briririx Hive Radio").GetComponent<RadioCue>());
        GameObject statue = Prefab("Briririx Cast Iron Boo-Bee");
        Assert.NotNull(statue.GetComponent<DamageCue>());
        Assert.NotNull(statue.GetComponent<BriririxSway>());
    }

    [Fact]
    public void CoopValuablesAndThePhotoAreRegistered()
    {
        string log = Host.Start();
        Assert.Contains("Registered 5 additional coop valuables and a networked photo.", log);
        Assert.Equal(10, Registered().Length);
        // The registered co-op kinds, sorted by their CoopKind enum value, must be exactly these
        // five in this order.
        Assert.Equal(["Box", "Camera", "Throne", "Bidons", "Pillow"],
            Valuables.RegisteredValuables.Select(v => v.Prefab.Prefab.GetComponent<CoopValuable>()).Where(c => c)
                .Select(c => c.Kind.ToString()).OrderBy(k => (int)System.Enum.Parse<CoopKind>(k)));
        Assert.True(NetworkPrefabs.Registered.ContainsKey("Briririx Instant Photo"));
    }

    [Fact]
    public void AMissingOrUndecodableMp3RegistersNothing()
    {
        // Without this audio file, or with one that cannot be decoded, nothing at all is
        // registered, not even the five base valuables.
        string log = Host.Start(Host.CopyAssets(a => File.Delete(Path.Combine(a, "lisa_ara_ara_normalized_lGdXcjK.mp3"))));
        Assert.Contains("[Error: CalsaRia] Could not load the local Boo-Bee MP3", log);
        Assert.Empty(Registered());

        log = Host.Start(Host.CopyAssets(a => File.WriteAllText(Path.Combine(a, "lisa_ara_ara_normalized_lGdXcjK.mp3"), "not an mp3")));
        Assert.Contains("[Error: CalsaRia] ", log);
        Assert.DoesNotContain("Registered", log);
        Assert.Empty(Registered());
    }

    [Fact]
    public void ABadCatalogKeepsTheFiveAndRegistersNoCoopValuable()
    {
        string log = Host.Start(Host.CopyAssets(a =>
        {
            string catalog = Path.Combine(a, "coop", "catalog.json");
            // Renaming Throne to Camera makes a duplicate kind, which the catalog rejects.
            File.WriteAllText(catalog, File.ReadAllText(catalog).Replace("\"Throne\"", "\"Camera\""));
        }));
        Assert.Contains("Five valuables ready.", log);
        Assert.Contains("[Error: CalsaRia] Briririx registration failed: System.IO.InvalidDataException: The coop catalog must contain all five distinct valuables.", log);
        Assert.Equal(5, Registered().Length);
        // Only the base valuables' own network prefabs remain, so the photo is not registered
        // either.
        Assert.DoesNotContain(NetworkPrefabs.Registered.Keys, k => !k.StartsWith("Valuables/"));
    }
}
