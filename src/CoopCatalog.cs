/*
 * Defines the JSON layout of a catalog of valuables and checks it on load. Parse deserializes with
 * Newtonsoft.Json and throws InvalidDataException unless there are exactly five non-null entries
 * with non-empty, distinct kinds and finite values where 0 < minValue < maxValue. The remaining
 * classes are plain field holders whose initializers supply defaults for keys missing from the
 * JSON.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace CalsaRia;

// Newtonsoft.Json populates these public fields directly.
#pragma warning disable CS0649
[Serializable]
internal sealed class CoopCatalog
{
    public CoopAsset[] items = Array.Empty<CoopAsset>();

    internal static CoopCatalog Parse(string json)
    {
        var catalog = JsonConvert.DeserializeObject<CoopCatalog>(json);
        // Short-circuiting means the distinct-kind count runs only after every entry has passed
        // the null and kind checks. For example, minValue 5000 with maxValue 5000 is rejected.
        if (catalog == null || catalog.items == null || catalog.items.Length != 5 ||
            catalog.items.Any(i => i == null || string.IsNullOrEmpty(i.kind) ||
                float.IsNaN(i.minValue) || float.IsInfinity(i.minValue) ||
                float.IsNaN(i.maxValue) || float.IsInfinity(i.maxValue) ||
                i.minValue <= 0f || i.maxValue <= i.minValue) ||
            catalog.items.Select(i => i.kind).Distinct().Count() != 5)
            throw new InvalidDataException("The coop catalog must contain all five distinct valuables.");
        return catalog;
    }
}

[Serializable]
internal sealed class CoopAsset
{
    public string id = "", name = "", kind = "", volume = "";
    /// <summary>
    /// Defaults used when the JSON leaves these keys out; they already satisfy the value range that
    /// Parse checks.
    /// </summary>
    public float minValue = 5000f, maxValue = 7000f, mass = 3f;
    public CoopCameraFront cameraFront;
    public Vector3 massCenter = Vector3.zero;
    public Vector3 lidHinge = Vector3.zero;
    public Vector3 springOrigin = Vector3.zero;
    public Vector3 beeOrigin = Vector3.zero;
    public Vector3 beeSocket = Vector3.zero;
    public float popTravel = 0.48f;
    public float springClosedScale = 0.08f;
    public float springRadialScale = 1f;
    /// <summary>
    /// Empty arrays are the default when the key is absent.
    /// </summary>
    public CoopShape[] colliders = Array.Empty<CoopShape>();
    public CoopCup[] cups = Array.Empty<CoopCup>();
}

[Serializable]
internal sealed class CoopCameraFront
{
    public Vector3 printSocket = Vector3.zero;
    public Vector3 flashCenter = Vector3.zero;
    public Vector3 flashNormal = Vector3.back;
    public Vector2 flashHalfSize = Vector2.zero;
}

[Serializable]
internal sealed class CoopShape
{
    public string name = "", type = "", part = "";
    public Vector3 position = Vector3.zero;
    public Vector3 rotation = Vector3.zero;
    public Vector3 size = Vector3.one;
    public float radius = .1f;
    public float height = .2f;
    public int direction = 1;
    public Vector3[] vertices = Array.Empty<Vector3>();
    public int[] triangles = Array.Empty<int>();
}

[Serializable]
internal sealed class CoopCup
{
    public Vector3 bottom = Vector3.zero;
    public float radius = .1f;
    public float height = .3f;
    public float xScale = 1f;
}
#pragma warning restore CS0649
