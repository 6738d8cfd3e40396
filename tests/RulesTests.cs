/*
 * Exercises the plug-in's pure rules directly, without spawning anything. They cover catalog
 * validation, cup spill maths, the photo budget, the box and damage-voice gates, and the strict
 * WAV and model file loaders. Small builders write valid inputs, and single fields are changed to
 * show what each loader rejects with InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

/// <summary>The rules in the plug-in's own pure parts that the jobs rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// Builds a catalog JSON whose items array holds the given raw item strings, so a literal null
    /// entry can be injected.
    /// </summary>
    private static string Catalog(params string[] items) => "{\"items\":[" + string.Join(",", items) + "]}";
    /// <summary>
    /// The id repeats the kind. The optional range is appended raw, as extra JSON properties.
    /// </summary>
    private static string Item(string kind, string range = "") => $"{{\"id\":\"{kind}\",\"kind\":\"{kind}\"{range}}}";
    private static readonly string[] Five = ["Box", "Camera", "Throne", "Bidons", "Pillow"];

    [Fact]
    public void CatalogNeedsFiveDistinctKindsWithValidRanges()
    {
        CoopCatalog catalog = CoopCatalog.Parse(Catalog(Five.Select(k => Item(k)).ToArray()));
        // An item without a range gets a minimum value of 5000.
        Assert.Equal(5000f, catalog.items[0].minValue);
        Assert.Throws<InvalidDataException>(() => CoopCatalog.Parse(Catalog(Five.Take(4).Select(k => Item(k)).ToArray())));
        Assert.Throws<InvalidDataException>(() => CoopCatalog.Parse(Catalog(Five.Take(4).Append("Box").Select(k => Item(k)).ToArray())));
        Assert.Throws<InvalidDataException>(() => CoopCatalog.Parse(Catalog(Five.Take(4).Select(k => Item(k)).Append("null").ToArray())));
        Assert.Throws<InvalidDataException>(() => CoopCatalog.Parse("{\"items\":null}"));
        // Each range is put on the Box entry only: a zero minimum, an 8000 minimum and a NaN
        // maximum must all be refused.
        foreach (string range in new[] { ",\"minValue\":0", ",\"minValue\":8000", ",\"maxValue\":NaN" })
            Assert.Throws<InvalidDataException>(() => CoopCatalog.Parse(Catalog(Five.Skip(1).Select(k => Item(k)).Prepend(Item("Box", range)).ToArray())));
    }

    [Fact]
    public void CupsKeepTheirHoneyUprightAndSpillWhenTilted()
    {
        // Upright, with a zero x and z tilt, the cup keeps all its honey, so a full cup spills
        // nothing.
        Assert.Equal(1f, CupMath.MaximumRetained(0, 1, 0, .08f, .3f));
        float full = 1;
        Assert.Equal(0f, CupMath.Spill(ref full, CupMath.MaximumRetained(0, 1, 0, .08f, .3f), .02f));
        // Tilted 1.2 radians from upright, the cup can hold at most 0.9 of its fill.
        float tilted = CupMath.MaximumRetained(Mathf.Sin(1.2f), Mathf.Cos(1.2f), 0, .08f, .3f);
        Assert.InRange(tilted, 0f, .9f);
        float remaining = 1;
        float lost = CupMath.Spill(ref remaining, tilted, .1f);
        // The loss over a 0.1 step is the step times a base rate of 0.12, plus 1.8 times the
        // fraction above what the tilt can hold.
        Assert.Equal(.1f * (.12f + (1 - tilted) * 1.8f), lost, 4);
        Assert.Equal(1 - lost, remaining, 5);
        // The surface plane holds the remaining fraction of the initial fill.
        float plane = CupMath.SurfacePlane(0, 1, 0, .08f, .3f, .5f);
        Assert.Equal(.5f * CupMath.InitialFill, CupMath.VolumeBelow(0, 1, 0, plane, .08f, .3f), 2);
    }

    [Fact]
    public void PhotosCostTheirPriceAndWaitBetweenPrints()
    {
        var budget = new PhotoBudget();
        // A budget of 599 is short of the 600 price, and a print callback that returns false also
        // fails; in both cases the budget is left as it was.
        Assert.False(budget.TryPrint(599, 0, () => true, out float left));
        Assert.Equal(599, left);
        Assert.False(budget.TryPrint(1000, 0, () => false, out left));
        Assert.Equal(1000, left);
        Assert.False(budget.TryPrint(float.NaN, 0, () => true, out _));
        Assert.True(budget.TryPrint(1000, 0, () => true, out left));
        // A successful print deducts 600, leaving 400 of 1000.
        Assert.Equal(400, left);
        // At 2.4 the next print is still inside the wait; at 2.5 it is allowed.
        Assert.False(budget.TryPrint(1000, 2.4, () => true, out _));
        bool inner = true;
        // A print attempted from inside the print callback must fail, so one print cannot start
        // another.
        Assert.True(budget.TryPrint(1000, 2.5, () => { inner = budget.TryPrint(1000, 2.5, () => true, out _); return true; }, out _));
        Assert.False(inner);
    }

    [Fact]
    public void BoxOpensOnceBelowSixtyPercent()
    {
        var gate = new BooBoxGate();
        // 600 of 1000 is exactly sixty percent and does not open; NaN and a zero maximum never
        // open; 599 opens, and after that the gate stays shut.
        Assert.False(gate.TryOpen(600, 1000));
        Assert.False(gate.TryOpen(float.NaN, 1000));
        Assert.False(gate.TryOpen(0, 0));
        Assert.True(gate.TryOpen(599, 1000));
        Assert.False(gate.TryOpen(100, 1000));
    }

    [Fact]
    public void DamageVoicePlaysOnALossAfterItsCooldown()
    {
        var gate = new DamageVoiceGate();
        // Arguments: value before, value after, current time and the wait. No loss does not play;
        // a play at time 1.4 is inside the 1.5 wait, and one at 1.5 is not.
        Assert.False(gate.TryPlay(100, 100, 0, 1.5));
        Assert.True(gate.TryPlay(100, 90, 0, 1.5));
        Assert.False(gate.TryPlay(90, 80, 1.4, 1.5));
        Assert.True(gate.TryPlay(80, 70, 1.5, 1.5));
    }

    /// <summary>
    /// Writes a minimal RIFF WAVE with one fmt chunk and one data chunk. The RIFF size, byte rate
    /// and block align are fixed, so only the tested fields vary. The declared data size can be
    /// made to disagree with the actual bytes.
    /// </summary>
    private static byte[] Wave(short channels = 1, int rate = 48000, short bits = 16, byte[] data = null, int? dataSize = null)
    {
        // Two little-endian 16-bit samples, 16384 and -16384, which are half of full scale each
        // way.
        data ??= new byte[] { 0, 64, 0, 192 };
        using var stream = new MemoryStream();
        using var file = new BinaryWriter(stream);
        file.Write(Encoding.ASCII.GetBytes("RIFF"));
        file.Write(0);
        file.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        file.Write(16);
        file.Write((short)1);
        file.Write(channels);
        file.Write(rate);
        file.Write(rate * 2);
        file.Write((short)2);
        file.Write(bits);
        file.Write(Encoding.ASCII.GetBytes("data"));
        file.Write(dataSize ?? data.Length);
        file.Write(data);
        return stream.ToArray();
    }

    private static string Temp(byte[] content)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void WavesMustBeMono48kPcm16()
    {
        // The 2f factor takes the half-scale samples to exactly 1 and -1.
        AudioClip clip = WaveAsset.LoadMonoPcm(Temp(Wave()), 2f);
        Assert.Equal((2, 48000), (clip.samples, clip.frequency));
        var samples = new float[2];
        clip.GetData(samples, 0);
        Assert.Equal([1f, -1f], samples);
        // Stereo, 44.1 kHz, 8-bit, a data size claiming more bytes than exist, and empty data must
        // each be refused.
        foreach (byte[] bad in new[] { Wave(channels: 2), Wave(rate: 44100), Wave(bits: 8), Wave(dataSize: 400), Wave(data: Array.Empty<byte>()) })
            Assert.Throws<InvalidDataException>(() => WaveAsset.LoadMonoPcm(Temp(bad)));
    }

    /// <summary>
    /// Writes a one-part model file into a new temporary folder: header, three size floats, part
    /// name, six material floats, three vertices of eight floats each, and three indices. The last
    /// index and any trailing bytes can be changed to make the file invalid.
    /// </summary>
    private static string Model(Action<BinaryWriter> change = null, int index = 2, string header = "BVB1")
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        using var file = new BinaryWriter(File.Create(Path.Combine(folder, "model.bvb")));
        file.Write(Encoding.ASCII.GetBytes(header));
        foreach (float f in new[] { .1f, .2f, .3f }) file.Write(f);
        file.Write((ushort)1);
        file.Write((ushort)4);
        file.Write(Encoding.UTF8.GetBytes("Body"));
        file.Write((ushort)1);
        file.Write((byte)0);
        foreach (float f in new[] { 1f, 1f, 1f, 1f, .3f, 0f }) file.Write(f);
        file.Write(3);
        foreach (var p in new[] { (0f, 0f, 0f), (1f, 0f, 0f), (0f, 1f, 0f) })
            foreach (float f in new[] { p.Item1, p.Item2, p.Item3, 0, 0, -1, p.Item1, p.Item2 }) file.Write(f);
        file.Write(3);
        foreach (int i in new[] { 0, 1, index }) file.Write(i);
        change?.Invoke(file);
        return folder;
    }

    [Fact]
    public void ModelsLoadOnlyInTheirLayout()
    {
        PropModel model = PropModel.Load(Model());
        Assert.Equal(new Vector3(.1f, .2f, .3f), model.Size);
        var root = new GameObject("root");
        // The part ends up under the visuals child, named as in the file.
        model.AddTo(root.transform, 3);
        MeshFilter part = root.transform.Find("Briririx Visuals/Body").GetComponent<MeshFilter>();
        Assert.Equal(new Vector3(1, 1, 0), part.sharedMesh.bounds.size);
        Assert.Equal(3, part.sharedMesh.tangents.Length);
        Assert.Equal(.7f, part.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_Glossiness"), 5);
        // A different header, an index equal to the vertex count, or one extra byte after the
        // indices must all be refused.
        Assert.Throws<InvalidDataException>(() => PropModel.Load(Model(header: "BVB2")));
        Assert.Throws<InvalidDataException>(() => PropModel.Load(Model(index: 3)));
        Assert.Throws<InvalidDataException>(() => PropModel.Load(Model(f => f.Write((byte)0))));
    }
}
