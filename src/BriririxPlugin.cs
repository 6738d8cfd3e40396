/*
 * Loads the plugin's audio from the assets folder beside the plugin DLL, then builds one template
 * per catalog entry by cloning a native trophy valuable, replacing its visuals and colliders with
 * a loaded model and copying presets from a second native valuable. Start must decode a non-empty
 * MP3 before RegisterValuables runs. All prefabs are built first; the radio networked event and
 * Harmony patches come next, and only then are prefabs handed to REPOLib, so a throw during
 * building registers nothing. CoopFactory.Register runs last under the same hidden parent.
 */
namespace CalsaRia;

using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Networking;

[BepInPlugin(Id, "CalsaRia", "0.2.20")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class BriririxPlugin : BaseUnityPlugin
{
    public const string Id = "branemex.calsaria";
    /// <summary>
    /// Set in RegisterValuables and read by other classes; stays null if loading stops before that
    /// point.
    /// </summary>
    internal static AudioClip RadioTrack { get; private set; }
    internal static AudioClip BeeTrack { get; private set; }
    /// <summary>
    /// Created only after every prefab is built and bound to RadioCue.Receive; null when
    /// registration stops earlier.
    /// </summary>
    internal static NetworkedEvent RadioEvent { get; private set; }
    /// <summary>
    /// Native valuable cloned as the base object of every prefab.
    /// </summary>
    private const string Trophy = "valuables/03 medium/valuable manor trophy";

    /// <summary>
    /// Asset is both the model folder under assets and the key that MakePrefab and PropColliders
    /// branch on, so it must match those string comparisons exactly; Presets names the native
    /// valuable whose physics, durability and audio presets are copied.
    /// </summary>
    private readonly struct Prop(string asset, string name, string presets,
        ValuableVolume.Type type, float minimum, float maximum)
    {
        internal readonly string Asset = asset;
        internal readonly string Name = name;
        internal readonly string Presets = presets;
        internal readonly ValuableVolume.Type Type = type;
        internal readonly float MinValue = minimum;
        internal readonly float MaxValue = maximum;
    }

    /// <summary>
    /// Entry order sets build, registration and log order.
    /// </summary>
    private static readonly Prop[] Catalog =
    [
        new("01-honey-tin", "Briririx Honey Tin",
            "valuables/03 medium/valuable manor kettle", ValuableVolume.Type.Small, 1500, 2500),
        new("03-hive-radio", "Briririx Hive Radio",
            "valuables/02 small/valuable arctic camera", ValuableVolume.Type.Small, 2500, 4500),
        new("04-honeycomb-lantern", "Briririx Honeycomb Lantern",
            "valuables/03 medium/valuable manor trophy", ValuableVolume.Type.Small, 1800, 3000),
        new("05-boo-globe", "Briririx Snow Globe",
            "valuables/01 tiny/valuable desert snow globe", ValuableVolume.Type.Small, 2000, 3500),
        new("06-cast-iron-boobee", "Briririx Cast Iron Boo-Bee",
            "valuables/05 wide/valuable wizard griffin statue", ValuableVolume.Type.Wide, 8000, 14000),
    ];

    private HarmonyLib.Harmony patches;
    /// <summary>
    /// Hidden parent of all templates, shared with CoopFactory.
    /// </summary>
    private GameObject prefabs;

    private IEnumerator Start()
    {
        // Info.Location is the plugin DLL path, so assets sits next to it.
        string assets = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
        string trackPath = Path.Combine(assets, "lisa_ara_ara_normalized_lGdXcjK.mp3");
        using UnityWebRequest audio = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(trackPath), AudioType.MPEG);
        // Yields until the local file request finishes, so the clip is used only after decoding.
        yield return audio.SendWebRequest();
        if (audio.result != UnityWebRequest.Result.Success)
        {
            this.Logger.LogError("Could not load the local Boo-Bee MP3: " + audio.error);
            yield break;
        }
        BeeTrack = DownloadHandlerAudioClip.GetContent(audio);
        // A request can succeed yet decode nothing, so zero samples is treated as a failure too.
        if (BeeTrack == null || BeeTrack.samples == 0)
        {
            this.Logger.LogError("Boo-Bee MP3 decoded to an empty clip.");
            yield break;
        }
        this.RegisterValuables(assets);
    }

    private void RegisterValuables(string assets)
    {
        try
        {
            // Read inside the try, so a missing or bad WAV is logged rather than escaping the
            // coroutine.
            RadioTrack = WaveAsset.LoadMonoPcm(Path.Combine(assets, "miel-pops-old-radio-full.wav"), 1f);
            GameObject trophy = FindTemplate(Trophy);
            // Holds each built prefab with its model size, hitbox count and preset mass until all
            // are built and can be logged.
            var items = new System.Collections.Generic.List<(Prop, GameObject, Vector3, int, float)>();
            this.prefabs = new GameObject("Briririx valuable prefab templates");
            // Deactivated before any clone is parented to it, so templates stay inactive in the
            // hierarchy and their components do not start in the scene.
            this.prefabs.SetActive(false);
            Object.DontDestroyOnLoad(this.prefabs);
            foreach (Prop prop in Catalog)
            {
                PropModel model = PropModel.Load(Path.Combine(assets, prop.Asset), prop.Asset == "04-honeycomb-lantern", null);
                ValuableObject exemplar = FindTemplate(prop.Presets).GetComponent<ValuableObject>();
                GameObject prefab = this.MakePrefab(prop, model, trophy, exemplar, out int parts);
                // The mass logged later comes from the exemplar preset, the same value MakePrefab
                // writes to the rigidbody.
                items.Add((prop, prefab, model.Size, parts, exemplar.physAttributePreset.mass));
            }

            RadioEvent = new NetworkedEvent("branemex.calsaria.RadioState", RadioCue.Receive);
            patches = new HarmonyLib.Harmony(Id);
            patches.PatchAll(typeof(DamageCuePatch));
            patches.PatchAll(typeof(CoopDamagePatch));
            foreach ((Prop prop, GameObject prefab, Vector3 size, int parts, float mass) in items)
            {
                // A null result counts as failure; the throw ends the loop, so entries already
                // registered stay registered.
                if (REPOLib.Modules.Valuables.RegisterValuable(prefab,
                    new System.Collections.Generic.List<string> { "Valuables - Generic" }) == null)
                    throw new System.InvalidOperationException("REPOLib did not register " + prop.Name);
                this.Logger.LogInfo($"Registered {prop.Name}: {size.x:F3} x {size.y:F3} x {size.z:F3} m, {parts} hitboxes, mass {mass:F2}, value {prop.MinValue:F0}-{prop.MaxValue:F0}");
            }
            this.Logger.LogInfo($"Five valuables ready. Radio {RadioTrack.length:F3}s, Boo-Bee {BeeTrack.length:F3}s.");
            // The count is logged only when positive.
            int coop = CoopFactory.Register(assets, this.prefabs.transform);
            if (coop > 0)
                this.Logger.LogInfo($"Registered {coop} additional coop valuables and a networked photo.");
        }
        catch (System.Exception ex)
        {
            this.Logger.LogError("Briririx registration failed: " + ex);
        }
    }

    private static GameObject FindTemplate(string path)
    {
        // Resources.Load returns null for a missing path; both that and an object lacking
        // ValuableObject fail fast.
        GameObject template = Resources.Load<GameObject>(path);
        if (template == null || template.GetComponent<ValuableObject>() == null)
            throw new System.InvalidOperationException("The game is missing a native valuable template at " + path);
        return template;
    }

    private GameObject MakePrefab(Prop prop, PropModel model, GameObject trophy,
        ValuableObject exemplar, out int parts)
    {
        // Parented without keeping world position, then local transform reset so every template
        // starts at its parent's origin.
        GameObject root = Object.Instantiate(trophy, this.prefabs.transform, false);
        root.name = prop.Name;
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        var valuable = root.GetComponent<ValuableObject>();
        var physical = root.GetComponent<PhysGrabObject>();
        var volume = root.GetComponent<RoomVolumeCheck>();
        var body = root.GetComponent<Rigidbody>();
        CoopValue.SetRange(valuable, prop.MinValue, prop.MaxValue);
        valuable.physAttributePreset = exemplar.physAttributePreset;
        valuable.durabilityPreset = exemplar.durabilityPreset;
        valuable.audioPreset = exemplar.audioPreset;
        valuable.audioPresetPitch = exemplar.audioPresetPitch;
        valuable.particleColors = exemplar.particleColors;
        valuable.volumeType = prop.Type;
        // Rigidbody mass is matched to the copied preset so both agree.
        body.mass = exemplar.physAttributePreset.mass;

        // Only tagged grab colliders are replaced; the first one's layer is kept for the new
        // colliders.
        Collider[] existing = root.GetComponentsInChildren<Collider>(true)
            .Where(c => c.CompareTag("Phys Grab Object")).ToArray();
        if (existing.Length == 0) throw new System.InvalidOperationException("Native trophy has no Phys Grab Object colliders.");
        int layer = existing[0].gameObject.layer;
        // DestroyImmediate removes them at once, before the replacements are attached and bounds
        // are measured.
        foreach (Collider collider in existing)
            Object.DestroyImmediate(collider);
        foreach (PhysGrabObjectCollider marker in root.GetComponentsInChildren<PhysGrabObjectCollider>(true))
            Object.DestroyImmediate(marker);
        // Only mesh and skinned mesh renderers are hidden, and before the new model is added, so
        // its own renderers stay visible.
        foreach (Renderer source in root.GetComponentsInChildren<Renderer>(true))
            if (source is MeshRenderer || source is SkinnedMeshRenderer) source.enabled = false;
        model.AddTo(root.transform, root.layer);
        parts = PropColliders.Attach(prop.Asset, root.transform, layer);

        // Returns a local offset used below for force and mass points, plus bounds used for the
        // room volume check.
        Vector3 local = PropPlacement.Align(root.transform, model.Size, prop.Type,
            out Bounds native);
        physical.colliders.Clear();
        volume.CheckPosition = native.center;
        // Pads the measured size; for a native size of 0.5 x 0.4 x 0.3 the check uses 0.511 x
        // 0.411 x 0.316.
        volume.currentSize = native.size + new Vector3(0.011f, 0.011f, 0.016f);
        var obstacle = root.GetComponent<UnityEngine.AI.NavMeshObstacle>();
        if (obstacle != null) Object.DestroyImmediate(obstacle);

        // An existing child is reused, otherwise one is created at the root.
        Transform force = root.transform.Find("ForceCenterPoint");
        if (force == null)
        {
            force = new GameObject("ForceCenterPoint").transform;
            force.SetParent(root.transform, false);
        }
        bool iron = prop.Asset == "06-cast-iron-boobee";
        // The cast-iron statue has its force point 0.35 below the aligned offset; all others use
        // the offset as is.
        Vector3 forceOffset = iron ? new Vector3(0, -0.35f, 0f) : Vector3.zero;
        force.localPosition = local + forceOffset;
        body.centerOfMass = local
            + PropColliders.LocalMassCenter(prop.Asset);
        // The marker child mirrors the rigidbody centre of mass computed just above.
        Transform masses = root.transform.Find("Center of Mass");
        if (masses == null)
        {
            masses = new GameObject("Center of Mass").transform;
            masses.SetParent(root.transform, false);
        }
        masses.localPosition = body.centerOfMass;

        if (iron)
        {
            // Checked after padding, so a native width of 1.49 becomes 1.501 and still throws.
            if (model.Size.x > 1.5f || volume.currentSize.x > 1.5f)
                throw new System.IO.InvalidDataException("The cast-iron statue exceeds its 1.50 m width limit.");
            if (exemplar.physAttributePreset.mass < 3f)
                throw new System.IO.InvalidDataException("The native heavy preset is too light for Briririx.");
            root.AddComponent<DamageCue>();
            root.AddComponent<BriririxSway>();
        }
        else if (prop.Asset == "03-hive-radio")
        {
            // Only the radio gets this component, which ties it to RadioEvent and RadioTrack.
            root.AddComponent<RadioCue>();
        }
        else if (prop.Asset == "04-honeycomb-lantern")
        {
            AddLanternGlow(root.transform.Find("Briririx Visuals"));
        }
        // The root is active but its hidden parent is not, so the template stays dormant.
        root.SetActive(true);
        return root;
    }

    private static void AddLanternGlow(Transform lantern)
    {
        // A warm point light 2 cm above the lantern on the same layer, per-pixel and without
        // shadows, reaching 1.7 m.
        var glow = new GameObject("Briririx Lantern Glow") { layer = lantern.gameObject.layer };
        glow.transform.SetParent(lantern, false);
        glow.transform.localPosition = new Vector3(0f, 0.02f, 0f);
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.68f, 0.36f);
        light.intensity = 3f;
        light.range = 1.7f;
        light.renderMode = LightRenderMode.ForcePixel;
        light.shadows = LightShadows.None;
    }
}
