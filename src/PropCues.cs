/*
 * Supports a set of valuable props. PropPlacement shifts a prop's visuals and hitboxes so that its
 * colliders, padded by their contact offset, fit the spawn envelope for its volume type.
 * SheetSwayShape supplies a damped spring and an ellipsoid falloff used to bend cloth vertices.
 * RadioCue plays its clip while the object is grabbed; in multiplayer only the master client
 * decides this and sends a sequenced event carrying network time, so other clients start at the
 * matching sample. A Harmony patch on BreakRPC compares the valuable's value before and after a
 * break to trigger DamageCue, and sounds are reported to enemies through ValuableNoise, which acts
 * only on the master or in single player.
 */
using System;
using System.Collections;
using System.IO;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using REPOLib.Modules;

namespace CalsaRia;

internal static class PropPlacement
{
    /// <summary>
    /// Returns the full width, height and depth of each volume. Align treats x as centred on the
    /// origin, y as rising from the floor and z as running from 0 to the depth. Unlisted types
    /// throw rather than fall back to a size.
    /// </summary>
    internal static Vector3 EnvelopeSize(ValuableVolume.Type type)
    {
        switch (type)
        {
            case ValuableVolume.Type.Tiny: return new Vector3(.25f, .25f, .25f);
            case ValuableVolume.Type.Small: return new Vector3(.5f, .5f, .5f);
            case ValuableVolume.Type.Medium: return new Vector3(.825f, 1f, .825f);
            case ValuableVolume.Type.Big: return new Vector3(1.25f, 1.5f, 1.25f);
            case ValuableVolume.Type.Wide: return new Vector3(3f, 2.4f, 1.2f);
            case ValuableVolume.Type.Tall: return new Vector3(2.4f, 3f, 1.2f);
            default: throw new ArgumentOutOfRangeException(nameof(type), type, "Uncalibrated valuable volume.");
        }
    }

    /// <summary>
    /// Both boxes start as modelSize around the root origin and grow by every hitbox collider,
    /// converted to root space. The offset centres the padded physics box in x and z and lifts its
    /// bottom to 1 cm above the floor. It is written to both children, and contentBounds comes back
    /// shifted by it. A model too big for the envelope throws InvalidDataException here instead of
    /// spawning clipped.
    /// </summary>
    internal static Vector3 Align(Transform root, Vector3 modelSize, ValuableVolume.Type type, out Bounds contentBounds)
    {
        Transform visuals = root.Find("Briririx Visuals");
        Transform hitbox = root.Find("Briririx Hitboxes");
        contentBounds = new Bounds(Vector3.zero, modelSize);
        Bounds physicsBounds = contentBounds;
        foreach (Collider collider in hitbox.GetComponentsInChildren<Collider>(true))
        {
            Bounds cornerBounds = ShapeBounds(collider);
            // Seeded with the min corner; the loop adds the other seven, since a rotated box can
            // put its extremes at any corner.
            Bounds parentBounds = new(root.InverseTransformPoint(collider.transform.TransformPoint(cornerBounds.min)), Vector3.zero);
            // Bits 0, 1 and 2 of i choose max over min for x, y and z; i = 5 gives (max.x, min.y,
            // max.z).
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = cornerBounds.min;
                if ((i & 1) != 0) corner.x = cornerBounds.max.x;
                if ((i & 2) != 0) corner.y = cornerBounds.max.y;
                if ((i & 4) != 0) corner.z = cornerBounds.max.z;
                parentBounds.Encapsulate(root.InverseTransformPoint(collider.transform.TransformPoint(corner)));
            }
            contentBounds.Encapsulate(parentBounds);
            // Expand grows total size, so one contactOffset is added on each side, and only the
            // physics box gets this clearance.
            parentBounds.Expand(2 * collider.contactOffset);
            physicsBounds.Encapsulate(parentBounds);
        }
        Vector3 envelope = EnvelopeSize(type);
        // For Medium (.825, 1, .825), with physics centre (.1, .3, -.05) and min.y -.2, the offset
        // is (-.1, .21, .4625).
        Vector3 offset = new(-physicsBounds.center.x, .01f - physicsBounds.min.y, envelope.z * .5f - physicsBounds.center.z);
        Vector3 min = physicsBounds.min + offset, max = physicsBounds.max + offset;
        // The .00001 margins absorb float rounding; .00999 is the 1 cm floor lift less that
        // margin.
        if (min.x < -envelope.x * .5f - .00001f || max.x > envelope.x * .5f + .00001f || min.y < .00999f || max.y > envelope.y + .00001f || min.z < -.00001f || max.z > envelope.z + .00001f)
        {
            throw new InvalidDataException(root.name + " does not fit its " + type + " spawn volume, including contact clearance.");
        }
        visuals.localPosition = offset;
        hitbox.localPosition = offset;
        contentBounds.center += offset;
        return offset;
    }

    private static Bounds ShapeBounds(Collider collider)
    {
        switch (collider)
        {
            case MeshCollider mesh: return mesh.sharedMesh.bounds;
            case BoxCollider box: return new Bounds(box.center, box.size);
            case SphereCollider sphere: return new Bounds(sphere.center, Vector3.one * (2 * sphere.radius));
            case CapsuleCollider capsule:
                Vector3 size = 2 * capsule.radius * Vector3.one;
                // Length along the axis is the height, never less than the diameter; direction 0,
                // 1, 2 indexes x, y, z. Radius .2 with height .3 still spans .4.
                size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]);
                return new Bounds(capsule.center, size);
            default: throw new InvalidDataException("Unsupported Briririx collider: " + collider.GetType().Name);
        }
    }
}

/// <summary>
/// Two mirrored ellipsoid centres share one set of inverse squared radii.
/// </summary>
internal readonly struct SheetSwayShape
{
    internal const float MaxOffset = .06f, VisualMultiplier = 1.35f;
    internal readonly Vector3 LeftCenter, RightCenter;
    private readonly Vector3 inverseRadiiSquared;

    internal static readonly SheetSwayShape Statue = new(new(-.175f, .15f, -.43f), new(.175f, .15f, -.43f), new(16f, 10.4f, 18.9f));
    internal static readonly SheetSwayShape Pillow = new(new(-.145f, .355f, -.195f), new(.145f, .355f, -.195f), new(12.755102f, 11.111111f, 16f));

    private SheetSwayShape(Vector3 left, Vector3 right, Vector3 inverseRadiiSquared)
    {
        LeftCenter = left;
        RightCenter = right;
        this.inverseRadiiSquared = inverseRadiiSquared;
    }

    /// <summary>
    /// With v = 1 - Σ d²/R², w is v² and xyz is the gradient of v². Both are zero outside the
    /// ellipsoid. Statue at d = (.125, 0, 0): gradient x 2, v .75, w .5625, x derivative -6.
    /// </summary>
    internal Vector4 WeightAt(Vector3 distance)
    {
        Vector3 gradient = Vector3.Scale(distance, inverseRadiiSquared);
        float value = 1f - Vector3.Dot(distance, gradient);
        if (value <= 0f) return Vector4.zero;
        Vector3 derivative = -4f * value * gradient;
        return new(derivative.x, derivative.y, derivative.z, value * value);
    }

    /// <summary>
    /// A semi-implicit Euler step of a spring with stiffness 250 and damping 15. The new velocity
    /// moves the displacement, which is clamped to ±MaxOffset. Tiny residual motion snaps both
    /// values to exactly zero.
    /// </summary>
    internal static void Advance(ref float displacement, ref float velocity, float step)
    {
        velocity = Mathf.Clamp(velocity, -2f, 2f);
        velocity -= (250f * displacement + 15f * velocity) * step;
        displacement = Mathf.Clamp(displacement + velocity * step, -MaxOffset, MaxOffset);
        if (Mathf.Abs(displacement) < .00018f && Mathf.Abs(velocity) < .003f)
            displacement = velocity = 0;
    }

    /// <summary>
    /// field.w lifts the point straight up. field.xyz, the lift's gradient, tilts the normal and
    /// adds the tangent's directional derivative to its y. tangent.w handedness is kept, and a zero
    /// field returns the rest values.
    /// </summary>
    internal static void Deform(Vector3 restPoint, Vector3 restNormal, Vector4 restTangent, Vector4 field, out Vector3 point, out Vector3 normal, out Vector4 tangent)
    {
        point = restPoint + Vector3.up * field.w;
        normal = restNormal;
        tangent = restTangent;
        if (field.Equals(Vector4.zero)) return;
        float scale = normal.y / (1f + field.y);
        normal = new Vector3(normal.x - field.x * scale, scale, normal.z - field.z * scale).normalized;
        Vector3 deformedTangent = new Vector3(tangent.x, tangent.y + field.x * tangent.x + field.y * tangent.y + field.z * tangent.z, tangent.z).normalized;
        tangent = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, tangent.w);
    }
}

public sealed class RadioCue : MonoBehaviour
{
    private const float FadeTime = .15f;
    private const float Volume = .72f;
    private PhysGrabObject grab;
    private PhotonView view;
    private AudioSource source;
    private bool held;
    private int sequence;
    /// <summary>
    /// Together these drop duplicate or out-of-order events from the same sender; a new master
    /// restarts the comparison.
    /// </summary>
    private int lastSender = -1, lastSequence;
    private float fadeEnds;
    private double nextNoiseAt;

    private void Awake()
    {
        grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        source = SpatialAudio.Add(transform.Find("Briririx Visuals").gameObject, BriririxPlugin.RadioTrack, Volume, 12f);
    }

    private void Update()
    {
        // Volume falls linearly to zero over FadeTime, then playback stops.
        if (fadeEnds > 0f)
        {
            float remaining = fadeEnds - Time.unscaledTime;
            source.volume = Volume * Mathf.Clamp01(remaining / FadeTime);
            if (remaining <= 0f) { source.Stop(); fadeEnds = 0f; }
        }
        bool multiplayer = SemiFunc.IsMultiplayer();
        // Only a master client in a room with a valid view decides the grab state; the other
        // clients change only through Receive.
        if (multiplayer && (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || view.ViewID == 0))
            return;
        bool grabbed = false;
        foreach (PhysGrabber grabber in grab.playerGrabbing)
            if (grabber != null) { grabbed = true; break; }
        if (grabbed != held)
        {
            // The deciding client starts from the beginning, so elapsed is 0.
            Apply(grabbed, 0.0);
            if (multiplayer)
                BriririxPlugin.RadioEvent.RaiseEvent(new object[] { view.ViewID, ++sequence, grabbed, PhotonNetwork.Time },
                    NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }
        // While held and playing, enemies are alerted at most about once a second.
        if (grabbed && source.isPlaying)
            ValuableNoise.ReportPeriodically(source.transform.position, ValuableNoise.RadioRadius, ref nextNoiseAt);
    }

    private void Apply(bool grabbed, double elapsed)
    {
        held = grabbed;
        if (!grabbed)
        {
            if (source.isPlaying) fadeEnds = Time.unscaledTime + FadeTime;
            return;
        }
        fadeEnds = 0f;
        source.Stop();
        source.volume = Volume;
        // A start later than the clip's end stays silent. Elapsed .5 s at 44100 Hz begins at
        // sample 22050.
        if (elapsed >= source.clip.length) return;
        source.timeSamples = Mathf.Clamp((int)(elapsed * source.clip.frequency), 0, source.clip.samples - 1);
        source.Play();
    }

    internal static void Receive(EventData data)
    {
        // Accepts only events sent by the current master, with exactly four entries of the
        // expected types.
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null || data.Sender != PhotonNetwork.MasterClient.ActorNumber
            || data.CustomData is not object[] payload || payload.Length != 4 || payload[0] is not int id || payload[1] is not int voiceSequence
            || payload[2] is not bool grabbed || payload[3] is not double masterTime)
            return;
        PhotonView target = PhotonView.Find(id);
        if (target == null || !target.TryGetComponent(out RadioCue cue))
            return;
        if (cue.lastSender == data.Sender && voiceSequence <= cue.lastSequence)
            return;
        cue.lastSender = data.Sender;
        cue.lastSequence = voiceSequence;
        if (cue.held != grabbed)
            cue.Apply(grabbed, Math.Max(0.0, PhotonNetwork.Time - masterTime));
    }
}

public sealed class DamageCue : MonoBehaviour
{
    private AudioSource previous;
    /// <summary>
    /// Each call makes a new one-shot sound object. A sound still playing from the previous call
    /// gets a CueTail that fades it over 45 ms and removes it, so hits do not stack.
    /// </summary>
    internal void PlayAt(Vector3 position)
    {
        if (previous != null && previous.isPlaying)
        {
            CueTail tail = previous.gameObject.AddComponent<CueTail>();
            tail.StartCoroutine(tail.EndEarly(previous));
        }
        GameObject sound = new GameObject("Briririx ara ara");
        sound.transform.position = position;
        previous = SpatialAudio.Add(sound, BriririxPlugin.BeeTrack, .6f, 15f);
        previous.Play();
        // Removed .1 s after the clip's length in case nothing ends it early.
        Destroy(sound, BriririxPlugin.BeeTrack.length + .1f);
        ValuableNoise.Report(position, ValuableNoise.StatueRadius);
    }
}

internal sealed class CueTail : MonoBehaviour
{
    /// <summary>
    /// Ramps volume linearly to zero over 45 ms of unscaled time, then destroys the GameObject it
    /// sits on, which DamageCue makes the sound's own object.
    /// </summary>
    internal IEnumerator EndEarly(AudioSource source)
    {
        float start = Time.unscaledTime;
        float volume = source.volume;
        while (source != null && Time.unscaledTime < start + .045f)
        {
            source.volume = volume * (1f - (Time.unscaledTime - start) / .045f);
            yield return null;
        }
        Destroy(gameObject);
    }
}

internal static class SpatialAudio
{
    /// <summary>
    /// A fully 3D source with linear falloff from 1 to distance and no Doppler. It does not play by
    /// itself; the caller must start it.
    /// </summary>
    internal static AudioSource Add(GameObject root, AudioClip clip, float volume, float distance)
    {
        AudioSource source = root.AddComponent<AudioSource>();
        source.clip = clip;
        source.playOnAwake = false;
        source.loop = false;
        source.volume = volume;
        source.spatialBlend = 1;
        source.minDistance = 1;
        source.maxDistance = distance;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.dopplerLevel = 0;
        return source;
    }
}

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
internal static class DamageCuePatch
{
    /// <summary>
    /// Reads the private dollarValueCurrent field without reflection on every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<ValuableObject, float> CurrentValue = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private readonly struct DamageSnapshot
    {
        internal readonly DamageCue Cue;
        internal readonly ValuableObject Valuable;
        internal readonly float Before;
        internal readonly Vector3 Position, Contact;
        internal DamageSnapshot(DamageCue cue, ValuableObject valuable, float before, Vector3 position, Vector3 contact)
        {
            Cue = cue;
            Valuable = valuable;
            Before = before;
            Position = position;
            Contact = contact;
        }
    }
    /// <summary>
    /// Captures state only when the fourth argument is true, the first is positive and the object
    /// has both a DamageCue and a ValuableObject. Otherwise __state stays default and Postfix does
    /// nothing. The value and positions are taken before the original method runs.
    /// </summary>
    private static void Prefix(PhysGrabObjectImpactDetector __instance, float __0, Vector3 __1, bool __3, out DamageSnapshot __state)
    {
        __state = default;
        if (!__3 || __0 <= 0f || !__instance.TryGetComponent(out DamageCue cue) || !__instance.TryGetComponent(out ValuableObject valuable)) return;
        __state = new DamageSnapshot(cue, valuable, CurrentValue(valuable), __instance.transform.Find("Briririx Visuals").position, __1);
    }

    /// <summary>
    /// Only a real drop in value plays the cue. Sway receives the loss as a fraction of the prior
    /// value, with the divisor at least 1: before 200, after 150 gives .25.
    /// </summary>
    private static void Postfix(DamageSnapshot __state)
    {
        if (__state.Cue is null || __state.Valuable is null) return;
        float loss = __state.Before - CurrentValue(__state.Valuable);
        if (loss <= 0f) return;
        __state.Cue.PlayAt(__state.Position);
        // Unity's bool conversion here also rejects a destroyed component, which the is null test
        // above does not.
        if (__state.Cue && __state.Cue.TryGetComponent(out BriririxSway sway))
            sway.OnDurabilityLost(__state.Contact, loss / Mathf.Max(1f, __state.Before));
    }
}

internal static class ValuableNoise
{
    internal const float CameraRadius = 6f, ThroneBounceRadius = 5f;
    internal const float RadioRadius = 8f, BoxRadius = 9f, PillowRadius = 10f, StatueRadius = 12f;
    /// <summary>
    /// A volume fraction of .5 gives a radius of 3.
    /// </summary>
    internal static float PourRadius(float volumeFraction) => Mathf.Lerp(2f, 4f, volumeFraction);
    internal static bool Report(Vector3 position, float radius)
    {
        // Returns false when the caller is not the master or there is no enemy director, so
        // ReportPeriodically keeps retrying instead of waiting a second.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !EnemyDirector.instance) return false;
        SemiFunc.EnemyInvestigate(position, radius, false);
        return true;
    }
    internal static void ReportPeriodically(Vector3 position, float radius, ref double nextReportAt)
    {
        double now = Time.timeAsDouble;
        if (now >= nextReportAt && Report(position, radius)) nextReportAt = now + 1;
    }
}

public enum CoopKind
{
    Box,
    Camera,
    Throne,
    Bidons,
    Pillow,
}
