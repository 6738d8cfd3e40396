/*
 * Builds the coop valuables at load time and spawns camera photos during play. Register reads the
 * coop catalog and clones a native trophy prefab for each entry. It strips the clone's grab
 * colliders and visible meshes, then attaches the catalog model, fitted hitboxes, bounds, mass,
 * value and kind-specific parts before adding CoopValuable and CoopFeedback. Next it builds and
 * network-registers the photo prefab, and only then registers the valuables, throwing on any
 * missing template, bad entry or failed registration. Register fills the static bee model and
 * photo fields that ConfigureSpecial and TryPrint read, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace CalsaRia;

internal static class CoopFactory
{
  /// <summary>
  /// Networked photo prefab set by Register; while it is null TryPrint returns false.
  /// </summary>
  private static PrefabRef? photoPrefab;
  /// <summary>
  /// Photo bounds grown by 0.02 in size; TryPrint uses them both as the free-space test box and to
  /// push the spawn spot away from the print socket.
  /// </summary>
  private static Bounds photoClearance;
  /// <summary>
  /// Loaded in Register before the catalog loop because every Box entry attaches this model.
  /// </summary>
  private static PropModel? popBeeModel;
  internal static AudioClip? PillowTrack { get; private set; }
  /// <summary>
  /// Returns how many catalog items were registered, or 0 without loading anything when the catalog
  /// file does not exist; any other failure throws rather than skipping the item.
  /// </summary>
  internal static int Register(string assets, Transform staging)
  {
    var coopFolder = Path.Combine(assets, "coop");
    var catalogPath = Path.Combine(coopFolder, "catalog.json");
    if (!File.Exists(catalogPath))
      return 0;

    var catalog = CoopCatalog.Parse(File.ReadAllText(catalogPath));
    PillowTrack = WaveAsset.LoadMonoPcm(Path.Combine(coopFolder, "yamete-kudasai.wav"));
    CoopAudio.Load(coopFolder);
    popBeeModel = PropModel.Load(Path.Combine(coopFolder, "pop-bee"));
    // Every coop prefab and the photo are clones of this trophy and inherit its ValuableObject,
    // PhysGrabObject, RoomVolumeCheck and Rigidbody, which later steps fetch with GetComponent
    // without a null check.
    var native = Resources.Load<GameObject>("valuables/03 medium/valuable manor trophy");
    if (!native)
      throw new InvalidDataException("Native trophy template is missing.");

    var registered = new List<GameObject>();
    foreach (var asset in catalog.items)
    {
      // Kind and volume strings must name members of CoopKind and ValuableVolume.Type; matching is
      // case-sensitive because no ignoreCase flag is passed.
      if (!Enum.TryParse<CoopKind>(asset.kind, out var kind) ||
          !Enum.TryParse<ValuableVolume.Type>(asset.volume, out var volume))
        throw new InvalidDataException($"Invalid coop item type: {asset.id}");

      var model = PropModel.Load(Path.Combine(coopFolder, asset.id));
      // BasePrefab reports the layer of the template's grab colliders; the fitted hitboxes go on
      // that layer, while the model uses the prefab's own layer.
      var prefab = BasePrefab(native, staging, asset.name, volume, out var layer);
      model.AddTo(prefab.transform, prefab.layer);
      var hitboxRoot = new GameObject("Briririx Hitboxes") { layer = layer };
      hitboxRoot.transform.SetParent(prefab.transform, false);
      foreach (var shape in asset.colliders)
        AttachShape(hitboxRoot.transform, shape, layer);
      // An entry needs at least two fitted shapes, otherwise loading stops with an error.
      if (asset.colliders.Length < 2)
        throw new InvalidDataException($"Missing fitted compound hitboxes for {asset.id}");
      // Align places the model for its volume type, returning the impact center and the fitted
      // bounds; both the catalog mass center and the one from LocalMassCenter are offset from that
      // impact center.
      var impactCenter = PropPlacement.Align(prefab.transform, model.Size, volume,
        out var bounds);
      var massCenter = PropColliders.LocalMassCenter(asset.id, asset.massCenter);
      ConfigureBounds(prefab, bounds, impactCenter + asset.massCenter,
        impactCenter + massCenter);
      var value = prefab.GetComponent<ValuableObject>();
      CoopValue.SetRange(value, asset.minValue, asset.maxValue);
      // The preset is copied before its mass changes, so the shared preset that the native trophy
      // still uses keeps its own mass.
      var attributes = UnityEngine.Object.Instantiate(value.physAttributePreset);
      attributes.mass = asset.mass;
      value.physAttributePreset = attributes;
      prefab.GetComponent<Rigidbody>().mass = asset.mass;
      var behavior = prefab.AddComponent<CoopValuable>();
      behavior.Kind = kind;
      // Without a measured camera front, the socket sits on the model's front face, low on its
      // height: a size of (0.3, 0.2, 0.25) gives (0, 0.025 - 0.084, -0.125) = (0, -0.059, -0.125).
      behavior.PrintSocket = asset.cameraFront?.printSocket ??
                            new Vector3(0,
                              0.025f - model.Size.y * 0.42f,
                              -model.Size.z * 0.5f);
      // ConfigureSpecial runs before CoopFeedback is added, so the lid, bee, spring, cups and
      // impact parts already exist when feedback is attached.
      ConfigureSpecial(prefab, behavior, asset, layer);
      var feedback = prefab.AddComponent<CoopFeedback>();
      feedback.ModelSize = model.Size;
      feedback.CameraFront = asset.cameraFront;
      registered.Add(prefab);
    }

    // The photo is registered before any valuable; a null result aborts loading.
    var photo = MakePhoto(native, staging);
    photoPrefab = NetworkPrefabs.RegisterNetworkPrefab(photo.name, photo);
    if (photoPrefab is null)
      throw new InvalidOperationException("Could not register networked photo.");

    foreach (var prefab in registered)
    {
      // Each valuable joins only the generic valuables list; a null result throws and stops the
      // remaining registrations.
      if (Valuables.RegisterValuable(prefab,
            new List<string> { "Valuables - Generic" }) is null)
        throw new InvalidOperationException($"Could not register {prefab.name}");
    }
    return registered.Count;
  }

  /// <summary>
  /// Clones the trophy under the staging transform with an identity local pose. It then removes
  /// what would clash with the fitted model: grab colliders, their PhysGrabObjectCollider markers
  /// and the nav mesh obstacle. Visible meshes are disabled rather than removed. The out layer
  /// comes from the first tagged collider found, inactive ones included.
  /// </summary>
  private static GameObject BasePrefab(GameObject native, Transform staging, string name,
      ValuableVolume.Type volume, out int layer)
  {
    var prefab = UnityEngine.Object.Instantiate(native, staging);
    prefab.name = name;
    prefab.transform.localPosition = Vector3.zero;
    prefab.transform.localRotation = Quaternion.identity;
    prefab.transform.localScale = Vector3.one;
    var grab = prefab.GetComponentsInChildren<Collider>(true)
      .Where(c => c.CompareTag("Phys Grab Object")).ToArray();
    if (grab.Length == 0)
      throw new InvalidDataException("Native template has no grab colliders.");
    layer = grab[0].gameObject.layer;
    // DestroyImmediate removes the parts at once, whereas Destroy would leave them in place until
    // the end of the frame while the new hitboxes are attached.
    foreach (var collider in grab) UnityEngine.Object.DestroyImmediate(collider);
    foreach (var reference in prefab.GetComponentsInChildren<PhysGrabObjectCollider>(true))
      UnityEngine.Object.DestroyImmediate(reference);
    foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
    {
      if (renderer is MeshRenderer or SkinnedMeshRenderer) renderer.enabled = false;
    }
    var obstacle = prefab.GetComponent<UnityEngine.AI.NavMeshObstacle>();
    if (obstacle) UnityEngine.Object.DestroyImmediate(obstacle);
    // The grab object's collider list is emptied so it keeps no entries for the destroyed
    // colliders.
    prefab.GetComponent<PhysGrabObject>().colliders.Clear();
    prefab.GetComponent<ValuableObject>().volumeType = volume;
    return prefab;
  }

  /// <summary>
  /// Sizes the room check from the fitted bounds plus a small padding and sets the rigidbody's
  /// center of mass. It places the force-center and center-of-mass markers, reusing children with
  /// those names when the template already has them.
  /// </summary>
  private static void ConfigureBounds(GameObject prefab, Bounds bounds,
      Vector3 impactCenter, Vector3 massCenter)
  {
    var room = prefab.GetComponent<RoomVolumeCheck>();
    room.CheckPosition = bounds.center;
    room.currentSize = bounds.size + new Vector3(0.011f, 0.011f, 0.016f);
    prefab.GetComponent<Rigidbody>().centerOfMass = massCenter;
    foreach (var (name, position) in new[]
    {
      ("ForceCenterPoint", impactCenter), ("Center of Mass", massCenter)
    })
    {
      var point = prefab.transform.Find(name);
      if (!point)
      {
        point = new GameObject(name).transform;
        point.SetParent(prefab.transform, false);
      }
      point.localPosition = position;
    }
    // Activation comes last, after bounds, mass center and markers are set.
    prefab.SetActive(true);
  }

  /// <summary>
  /// Adds kind-specific parts found under the visuals child; a kind with no branch here, such as
  /// Camera, gets nothing extra.
  /// </summary>
  private static void ConfigureSpecial(GameObject prefab, CoopValuable coop,
      CoopAsset asset, int layer)
  {
    var visuals = prefab.transform.Find("Briririx Visuals");
    if (coop.Kind == CoopKind.Box)
    {
      // The lid mesh moves under a pivot at the catalog hinge, so turning the pivot swings the lid
      // about the hinge.
      coop.Lid = PivotPart(visuals, "Lid", "Lid Pivot", asset.lidHinge);
      var bee = new GameObject("Pop Bee");
      bee.transform.SetParent(visuals, false);
      bee.transform.localPosition = asset.beeOrigin;
      popBeeModel!.AddTo(bee.transform, prefab.layer);
      // Shifting the bee's own visuals by minus its socket puts that socket point on the bee
      // origin.
      bee.transform.Find("Briririx Visuals").localPosition = -asset.beeSocket;
      coop.PopBee = bee.transform;
      coop.PopTravel = asset.popTravel;
      coop.SpringClosedScale = asset.springClosedScale;
      coop.Spring = PivotPart(visuals, "Spring Mesh", "Spring", asset.springOrigin);
      coop.Spring.localScale = new Vector3(asset.springRadialScale, 1,
        asset.springRadialScale);
      // Hitboxes marked as lid parts move under the lid pivot while keeping their world pose, so
      // they follow the lid when it turns.
      foreach (var shape in asset.colliders.Where(s => s.part == "Lid"))
        prefab.transform.Find("Briririx Hitboxes/" + shape.name).SetParent(coop.Lid, true);
    }

    if (coop.Kind == CoopKind.Bidons)
    {
      if (asset.cups.Length != 2)
        throw new InvalidDataException("Two measured open cup interiors are required.");
      // Each cup gets a liquid pool at its bottom with its own material, stretched along x by the
      // cup's xScale; its radius and height drive the BooLiquidVolume. The array keeps catalog
      // order.
      coop.Cups = asset.cups.Select((cup, i) =>
      {
        var pool = new GameObject($"Briririx honey {i}") { layer = prefab.layer };
        pool.transform.SetParent(visuals, false);
        pool.transform.localPosition = cup.bottom;
        pool.transform.localScale = new Vector3(cup.xScale, 1, 1);
        pool.AddComponent<MeshFilter>();
        var renderer = pool.AddComponent<MeshRenderer>();
        var material = new Material(Shader.Find("Standard"))
        { name = "Briririx honey", color = new Color(0.50f, 0.20f, 0.015f) };
        material.SetFloat("_Glossiness", 0.92f);
        material.SetFloat("_Metallic", 0.02f);
        renderer.sharedMaterial = material;
        var liquid = pool.AddComponent<BooLiquidVolume>();
        liquid.Radius = cup.radius;
        liquid.Height = cup.height;
        return liquid;
      }).ToArray();
    }

    if (coop.Kind == CoopKind.Throne)
    {
      // The bounce sound is taken from the museum cube ball, which must load with its
      // ValuableCubeBall.
      var native = Resources.Load<GameObject>("valuables/02 small/valuable museum cube ball");
      if (!native || !native.GetComponent<ValuableCubeBall>())
        throw new InvalidDataException("Native Cube Ball template is missing.");
      var impact = prefab.AddComponent<ValuableCubeBall>();
      impact.bounceSound = native.GetComponent<ValuableCubeBall>().bounceSound;
      // With Maximum combine, the higher bounciness of the two touching materials applies, so the
      // throne keeps its bounce against less elastic surfaces.
      var material = new PhysicsMaterial("Briririx elastic vinyl")
      {
        bounciness = 0.68f,
        dynamicFriction = 0.55f,
        staticFriction = 0.65f,
        bounceCombine = PhysicsMaterialCombine.Maximum
      };
      // The material goes on every fitted hitbox, inactive ones included.
      foreach (var collider in prefab.transform.Find("Briririx Hitboxes")
          .GetComponentsInChildren<Collider>(true))
        collider.sharedMaterial = material;
    }

    if (coop.Kind == CoopKind.Pillow)
    {
      prefab.AddComponent<PillowFlex>();
      prefab.AddComponent<BriririxSway>().UsePillowProfile();
    }
  }

  /// <summary>
  /// Searches the whole subtree, inactive parts included, and returns the first transform with
  /// exactly this name; a missing part throws.
  /// </summary>
  private static Transform RequirePart(Transform parent, string name)
  {
    var found = parent.GetComponentsInChildren<Transform>(true)
      .FirstOrDefault(t => t.name == name);
    if (!found)
      throw new InvalidDataException($"Missing animated part: {name}");
    return found;
  }

  /// <summary>
  /// Creates an empty pivot at the given local position under visuals and reparents the named mesh
  /// into it, keeping the mesh's world pose, so rotating or scaling the pivot acts about that
  /// point.
  /// </summary>
  private static Transform PivotPart(Transform visuals, string meshName,
      string pivotName, Vector3 position)
  {
    var mesh = RequirePart(visuals, meshName);
    var pivot = new GameObject(pivotName).transform;
    pivot.SetParent(visuals, false);
    pivot.localPosition = position;
    mesh.SetParent(pivot, true);
    return pivot;
  }

  /// <summary>
  /// Each shape becomes its own child with the same tag the removed grab colliders had and the
  /// given layer; rotation is read as Euler angles in degrees.
  /// </summary>
  private static void AttachShape(Transform parent, CoopShape shape, int layer)
  {
    var child = new GameObject(shape.name)
    { layer = layer, tag = "Phys Grab Object" };
    child.transform.SetParent(parent, false);
    child.transform.localPosition = shape.position;
    child.transform.localRotation = Quaternion.Euler(shape.rotation);
    switch (shape.type)
    {
      case "box":
        child.AddComponent<BoxCollider>().size = shape.size;
        break;
      case "sphere":
        child.AddComponent<SphereCollider>().radius = shape.radius;
        break;
      case "capsule":
        var capsule = child.AddComponent<CapsuleCollider>();
        capsule.radius = shape.radius; capsule.height = shape.height;
        capsule.direction = shape.direction;
        break;
      case "hull":
        // A hull needs at least 4 vertices and 12 triangle indices, the four faces of the smallest
        // closed solid.
        if (shape.vertices.Length < 4 || shape.triangles.Length < 12)
          throw new InvalidDataException($"Invalid convex hitbox {shape.name}");
        var mesh = new Mesh
        { name = shape.name, vertices = shape.vertices, triangles = shape.triangles };
        mesh.RecalculateBounds();
        var collider = child.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        // Convex is required for a mesh collider on a non-kinematic rigidbody.
        collider.convex = true;
        break;
      default:
        throw new InvalidDataException($"Invalid fitted hitbox shape: {shape.type}");
    }
    // Every shape ends with a small contact offset and a PhysGrabObjectCollider marker.
    child.GetComponent<Collider>().contactOffset = 0.001f;
    child.AddComponent<PhysGrabObjectCollider>();
  }

  /// <summary>
  /// Builds the photo prefab from the same trophy template: a card mesh with a white print
  /// material, one 0.200 x 0.240 x 0.006 box hitbox, a fixed price from PhotoBudget and a mass of
  /// 0.15. Its aligned bounds, grown by 0.02, become the clearance box that TryPrint tests.
  /// </summary>
  private static GameObject MakePhoto(GameObject native, Transform staging)
  {
    var prefab = BasePrefab(native, staging, "Briririx Instant Photo",
      ValuableVolume.Type.Small, out var layer);
    var visuals = new GameObject("Briririx Visuals");
    visuals.transform.SetParent(prefab.transform, false);
    var paper = new GameObject("Photo card") { layer = prefab.layer };
    paper.transform.SetParent(visuals.transform, false);
    paper.AddComponent<MeshFilter>().sharedMesh = PhotoPaperMesh.Create();
    var renderer = paper.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = new Material(Shader.Find("Standard"))
    { name = "Briririx photo print", color = Color.white };
    renderer.sharedMaterial.SetFloat("_Glossiness", 0.2f);
    var colliders = new GameObject("Briririx Hitboxes");
    colliders.transform.SetParent(prefab.transform, false);
    AttachShape(colliders.transform, new CoopShape
    {
      name = "Photo paper", type = "box",
      size = new Vector3(0.200f, 0.240f, 0.006f)
    }, layer);
    // Align receives the same card size as the hitbox, and the same point serves as both impact
    // and mass center.
    var impactCenter = PropPlacement.Align(prefab.transform,
      new Vector3(0.200f, 0.240f, 0.006f), ValuableVolume.Type.Small, out var bounds);
    photoClearance = bounds;
    photoClearance.Expand(0.02f);
    ConfigureBounds(prefab, bounds, impactCenter, impactCenter);
    CoopValue.SetInitialOverride(prefab.GetComponent<ValuableObject>(), PhotoBudget.Price);
    var attributes = UnityEngine.Object.Instantiate(
      prefab.GetComponent<ValuableObject>().physAttributePreset);
    attributes.mass = 0.15f;
    prefab.GetComponent<ValuableObject>().physAttributePreset = attributes;
    prefab.GetComponent<Rigidbody>().mass = 0.15f;
    // Continuous dynamic detection is used because the card is only 0.006 thick and leaves the
    // camera with a velocity.
    prefab.GetComponent<Rigidbody>().collisionDetectionMode =
      CollisionDetectionMode.ContinuousDynamic;
    // The card keeps the print renderer; TryPrint later hands the captured picture to Initialize.
    prefab.AddComponent<BooPhotoCard>().Picture = renderer;
    return prefab;
  }

  /// <summary>
  /// Only the host or a single player prints, and only after Register has set the photo prefab. Six
  /// spots near the print socket are tried in order, and the photo goes to the first spot whose
  /// clearance box touches no non-trigger collider on any layer. Returns false when every spot is
  /// blocked or the spawn fails, and true once the card is ejected.
  /// </summary>
  internal static bool TryPrint(CoopValuable camera, PlayerAvatar carrier)
  {
    if (photoPrefab is null || !SemiFunc.IsMasterClientOrSingleplayer())
      return false;
    var visuals = camera.transform.Find("Briririx Visuals");
    foreach (var offset in new[]
    {
      Vector3.zero, Vector3.back * 0.06f, Vector3.back * 0.15f,
      Vector3.up * 0.10f, Vector3.right * 0.12f, Vector3.left * 0.12f
    })
    {
      // The card is turned 90 degrees about the camera's x axis. The spot is pushed back from the
      // socket by half the clearance height plus 0.03 so the card starts clear of the camera body.
      var rotation = camera.transform.rotation * Quaternion.Euler(90, 0, 0);
      var desired = visuals.TransformPoint(
        camera.PrintSocket + Vector3.back * (photoClearance.extents.y + 0.03f) + offset);
      if (Physics.OverlapBox(desired, photoClearance.extents, rotation,
            ~0, QueryTriggerInteraction.Ignore).Length != 0)
        continue;
      // The clearance box may be off the prefab's origin, so its rotated center is subtracted to
      // put the box itself on the tested spot.
      var position = desired - rotation * photoClearance.center;

      GameObject? spawned = null;
      try
      {
        var picture = AvatarPhoto.Capture(carrier);
        spawned = Valuables.SpawnValuable(photoPrefab, position, rotation);
        if (!spawned) return false;
        spawned.GetComponent<BooPhotoCard>().Initialize(picture);
        // Eject velocity is the camera's own velocity at the spot, plus 0.75 against its forward
        // and 0.12 along its up.
        spawned.GetComponent<BooPhotoCard>().Eject(
          camera.GetComponent<Rigidbody>().GetPointVelocity(desired) -
          camera.transform.forward * 0.75f + camera.transform.up * 0.12f);
        return true;
      }
      catch
      {
        // A half-made photo is removed, through Photon in multiplayer so all clients drop it, and
        // the error is rethrown.
        if (spawned)
        {
          if (SemiFunc.IsMultiplayer())
            Photon.Pun.PhotonNetwork.Destroy(spawned);
          else
            UnityEngine.Object.Destroy(spawned);
        }
        throw;
      }
    }
    // Every spot overlapped something.
    return false;
  }
}
