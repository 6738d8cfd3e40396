/*
 * Drives each coop item's local look and sound from the state CoopValuable syncs, without sending
 * anything over the network. Awake reads the item kind and builds what that kind needs: a cue
 * sound for Box and Camera, a looping pour sound for Bidons, and a flash light with an emissive
 * face for Camera. Update turns synced timestamps into the cue, the fading flash, a short wobble,
 * throne and pillow squash, and the pour loop. Needs a CoopValuable and a Briririx Visuals child
 * on the same object.
 */
using System;
using UnityEngine;

namespace CalsaRia;

/// <summary>Local, non-networked feedback driven by synced CoopValuable state.</summary>
public sealed class CoopFeedback : MonoBehaviour
{
  /// <summary>
  /// Model size and measured camera front set by CoopFactory; without a front, flash placement
  /// falls back to fractions of ModelSize.
  /// </summary>
  public Vector3 ModelSize;
  [SerializeReference] internal CoopCameraFront? CameraFront;
  private CoopValuable owner = null!;
  private Transform visuals = null!;
  private Rigidbody? pillowBody;
  private AudioSource? cue;
  private AudioSource? pour;
  private Light? flash;
  private MeshRenderer? flashFace;
  private Material? flashMaterial;
  private Mesh? flashMesh;
  /// <summary>
  /// These start at -1000, so no event counts as seen and no flash or reaction plays until a real
  /// time arrives.
  /// </summary>
  private double eventSeen = -1000, displayAt = -1000;
  private float reactionAt = -1000;
  private Vector3 restPosition, restScale;
  /// <summary>
  /// Summed cup contents from the last Update; each frame measures the drop from this value.
  /// </summary>
  private float liquidTotal = 2f;
  private const float FlashDuration = 0.200f;
  private const float FlashIntensity = 12f;
  private const float FlashRange = 3.2f;
  private double nextPourNoiseAt;
  private const float MaxPourVolume = 0.4f;
  private float reactionStrength, spillEnergy;
  /// <summary>
  /// Photon network time in multiplayer, so synced timestamps are compared against one shared
  /// clock; local time otherwise.
  /// </summary>
  private static double Now => SemiFunc.IsMultiplayer() ?
    Photon.Pun.PhotonNetwork.Time : Time.timeAsDouble;

  private void Awake()
  {
    owner = GetComponent<CoopValuable>();
    visuals = transform.Find("Briririx Visuals");
    restPosition = visuals.localPosition;
    restScale = visuals.localScale;
    if (owner.Kind == CoopKind.Pillow)
      pillowBody = GetComponent<Rigidbody>();
    // Box and Camera share one cue source with the matching clip; the Bidons pour source starts
    // silent and loops, and Update sets its volume.
    if (owner.Kind == CoopKind.Box || owner.Kind == CoopKind.Camera)
      cue = SpatialAudio.Add(visuals.gameObject,
        owner.Kind == CoopKind.Box ? CoopAudio.Box! : CoopAudio.Camera!, 0.55f, 14);
    if (owner.Kind == CoopKind.Bidons)
    {
      pour = SpatialAudio.Add(visuals.gameObject, CoopAudio.Pour!, 0f, 10);
      pour.loop = true;
    }
    if (owner.Kind == CoopKind.Camera)
    {
      var flashObject = new GameObject("Briririx camera flash")
      { layer = gameObject.layer };
      flashObject.transform.SetParent(visuals, false);
      // Without a measured front, the flash sits on the front face toward one side and below
      // center; the light sits 0.025 out along the face normal, the emissive quad only 0.0015 out.
      var flashNormal = (CameraFront?.flashNormal ??
        new Vector3(-0.0148f, 0.2338f, -1f)).normalized;
      var flashCenter = CameraFront?.flashCenter ??
        new Vector3(ModelSize.x * 0.250f, -ModelSize.y * 0.200f,
          -ModelSize.z * 0.353f);
      flashObject.transform.localPosition = flashCenter + flashNormal * 0.025f;
      flash = flashObject.AddComponent<Light>();
      flash.type = LightType.Point;
      flash.color = new Color(1f, 0.97f, 0.92f);
      flash.range = FlashRange;
      flash.intensity = 0f;
      flash.shadows = LightShadows.None;
      flash.renderMode = LightRenderMode.ForcePixel;
      flash.enabled = false;

      var lamp = new GameObject("Briririx flash panel pulse")
      { layer = gameObject.layer };
      lamp.transform.SetParent(visuals, false);
      lamp.transform.localPosition = flashCenter + flashNormal * 0.0015f;
      lamp.transform.localRotation = Quaternion.LookRotation(
        flashNormal, Vector3.up);
      // The quad spans twice the half size on each axis around the lamp, facing along the normal.
      var flashHalfSize = CameraFront?.flashHalfSize ?? new Vector2(
        ModelSize.x * 0.075f * 0.5f,
        ModelSize.y * 0.040f * 0.5f);
      var flashWidth = flashHalfSize.x;
      var flashHeight = flashHalfSize.y;
      flashMesh = new Mesh
      {
        name = "Briririx camera flash face",
        vertices = new[]
        {
          new Vector3(-flashWidth, -flashHeight, 0),
          new Vector3(flashWidth, -flashHeight, 0),
          new Vector3(flashWidth, flashHeight, 0),
          new Vector3(-flashWidth, flashHeight, 0)
        },
        normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward,
          Vector3.forward },
        triangles = new[] { 0, 1, 2, 0, 2, 3 }
      };
      flashMesh.RecalculateBounds();
      lamp.AddComponent<MeshFilter>().sharedMesh = flashMesh;
      // Material and mesh are created per instance and freed in OnDestroy.
      flashMaterial = new Material(Shader.Find("Standard"))
      { name = "Briririx camera flash pulse", color = Color.white };
      flashMaterial.EnableKeyword("_EMISSION");
      flashMaterial.SetColor("_EmissionColor",
        Color.white * 16f);
      flashMaterial.globalIlluminationFlags =
        MaterialGlobalIlluminationFlags.None;
      flashFace = lamp.AddComponent<MeshRenderer>();
      flashFace.sharedMaterial = flashMaterial;
      flashFace.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      flashFace.receiveShadows = false;
      flashFace.enabled = false;
    }
  }

  /// <summary>
  /// Strengths 0.35, 0.65 and 1 feed both the squash and a noise report at the throne bounce
  /// radius.
  /// </summary>
  internal void ImpactLight() => ThroneImpact(0.35f);
  internal void ImpactMedium() => ThroneImpact(0.65f);
  internal void ImpactHeavy() => ThroneImpact(1f);
  private void ThroneImpact(float strength)
  { React(strength); ValuableNoise.Report(transform.position, ValuableNoise.ThroneBounceRadius); }
  /// <summary>
  /// Only the latest reaction counts; strength is clamped to 0..1.
  /// </summary>
  internal void React(float strength)
  { reactionAt = Time.time; reactionStrength = Mathf.Clamp01(strength); }

  /// <summary>
  /// Only pillows have pillowBody, so other kinds ignore collisions. Speed is the smaller of
  /// relative velocity and impulse over mass; above 0.40 it reacts with (speed - 0.40) x 0.45, so
  /// 2.0 gives 0.72, and about 2.62 or more gives 1.
  /// </summary>
  private void OnCollisionEnter(Collision collision)
  {
    if (!pillowBody || collision.contactCount == 0) return;
    var speed = Mathf.Min(collision.relativeVelocity.magnitude,
      collision.impulse.magnitude / pillowBody.mass);
    if (speed > 0.40f) React(Mathf.Clamp01((speed - 0.40f) * 0.45f));
  }

  private void Update()
  {
    var now = Now;
    if (owner.Kind == CoopKind.Box)
      Event(owner.BoxOpened ? owner.BoxOpenedAt : -1000, now);
    if (owner.Kind == CoopKind.Camera)
    {
      Event(owner.PrintedAt, now);
      // The flash fades linearly over 0.2 s from display time: 0.05 s in, phase is 0.75, light
      // intensity 9 and emission 12.
      var elapsed = (float)(now - displayAt);
      var phase = elapsed >= 0 && elapsed < FlashDuration ?
        1f - elapsed / FlashDuration : 0f;
      var intensity = FlashIntensity * phase;
      if (flash)
      {
        flash.intensity = intensity;
        flash.enabled = intensity > 0;
      }
      if (flashFace)
      {
        flashFace.enabled = phase > 0;
        flashMaterial!.SetColor("_EmissionColor",
          Color.white * (16f * phase));
      }
      // The visuals shake along forward at 110 rad/s inside a sine envelope that is zero at 0 and
      // at 0.95 s, with a peak of 1.5 mm.
      var photoOffset = elapsed >= 0 && elapsed < 0.95f ?
        Mathf.Sin(elapsed * 110f) * 0.0015f *
        Mathf.Sin(elapsed * Mathf.PI / 0.95f) : 0f;
      visuals.localPosition = restPosition + Vector3.forward * photoOffset;
    }
    if (owner.Kind == CoopKind.Throne || owner.Kind == CoopKind.Pillow)
    {
      // A reaction is a damped sine lasting 0.6 s; squash lowers height, widens x and z by half as
      // much and shifts the visuals down by half the model height times squash. A full throne hit
      // at 0.056 s gives shock about 0.64, squash 0.029, height scale 0.971 and width scale 1.014.
      var elapsedReaction = Time.time - reactionAt;
      var shock = elapsedReaction >= 0 && elapsedReaction < 0.600f ?
        Mathf.Sin(elapsedReaction * 28f) *
        Mathf.Exp(-elapsedReaction * 8f) * reactionStrength : 0f;
      var squash = (owner.Kind == CoopKind.Throne ? 0.045f : 0.030f) * shock;
      visuals.localScale = Vector3.Scale(restScale,
        new Vector3(1 + squash * 0.5f, 1 - squash, 1 + squash * 0.5f));
      visuals.localPosition = restPosition +
        Vector3.up * (-ModelSize.y * 0.5f * squash);
    }
    if (pour)
    {
      // The drop in the summed cups since the last frame counts as spill only within 0.35 s of the
      // last synced spill. Energy decays with a 0.22 s time constant and maps to volume up to 0.4,
      // reaching full volume at energy 0.15. A 0.02 drop adds 0.07, giving a volume of about 0.19.
      var total = 0f;
      foreach (var cup in owner.Cups) total += cup.Remaining;
      var spill = Mathf.Max(0, liquidTotal - total); liquidTotal = total;
      var leaking = now - owner.LastSpillAt < 0.35;
      if (leaking) spillEnergy += spill * 3.5f;
      spillEnergy *= Mathf.Exp(-Time.deltaTime / 0.22f);
      pour.volume = MaxPourVolume * Mathf.Clamp01(spillEnergy / 0.15f);
      if (pour.volume > 0.003f)
      {
        if (!pour.isPlaying) pour.Play();
        if (leaking) ValuableNoise.ReportPeriodically(pour.transform.position,
          ValuableNoise.PourRadius(pour.volume / MaxPourVolume),
          ref nextPourNoiseAt);
      }
      else if (pour.isPlaying) pour.Stop();
    }
  }

  /// <summary>
  /// Handles each new timestamp once. An event under 0.35 s old shows the flash and plays the cue
  /// from its start now. An older event keeps its real time, so the flash is already over and the
  /// cue starts that far in: 1 s old at 44100 Hz seeks to sample 44100. Events older than the clip
  /// play no sound.
  /// </summary>
  private void Event(double epoch, double now)
  {
    if (epoch <= eventSeen) return;
    eventSeen = epoch;
    var age = Math.Max(0, now - epoch);
    displayAt = age < 0.35 ? now : epoch;
    if (!cue || age >= cue.clip.length) return;
    cue.Stop();
    cue.timeSamples = age < 0.35 ? 0 : Mathf.Clamp(
      (int)(age * cue.clip.frequency), 0, cue.clip.samples - 1);
    cue.Play();
  }

  /// <summary>
  /// Silences sound and light and restores the visuals' rest pose, so a disabled item is not left
  /// mid-effect.
  /// </summary>
  private void OnDisable()
  {
    if (cue) cue.Stop();
    if (pour) pour.Stop();
    if (flash) { flash.enabled = false; flash.intensity = 0; }
    if (flashFace) flashFace.enabled = false;
    spillEnergy = 0;
    if (visuals) { visuals.localScale = restScale;
      visuals.localPosition = restPosition; }
  }

  /// <summary>
  /// Only the runtime material and mesh are destroyed; they belong to this instance alone.
  /// </summary>
  private void OnDestroy()
  {
    if (flashMaterial) Destroy(flashMaterial);
    if (flashMesh) Destroy(flashMesh);
  }
}
