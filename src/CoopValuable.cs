/*
 * Handles cooperative valuables whose worth changes in play: a box that pops open, paired cups
 * that spill, a camera that prints photo cards, and a pillow that reacts to damage. A Harmony
 * patch on the impact detector's break RPC snapshots the dollar value before the call and passes
 * any loss to CoopValuable, which plays effects and marks its state dirty. On the master client or
 * in singleplayer, CoopValuable changes the value through CoopValue's private-field accessors and
 * publishes one buffered RPC carrying value, box, cup and timing state. Other clients apply that
 * RPC only when its serial is newer. PillowBendShape, PillowBreastMotion and PhotoPaperMesh are
 * math and mesh helpers with no component state.
 */
using System;
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace CalsaRia;

/// <summary>
/// Bends a mesh along a curved centerline. A point's y picks its place on the line; the horizontal
/// part of the bend sets how far the line sways and the y part stretches it. Displacement is
/// weighted by Support, which is zero at each support height, so the mesh stays pinned there.
/// </summary>
internal readonly struct PillowBendShape {
	internal const float MaximumBend = .4f;
	/// <summary>
	/// Sets how quickly the weight rises away from a support; it is 0.75 squared.
	/// </summary>
	private const float RadiusSquared = .5625f;
	private readonly Vector3 direction;
	private readonly Vector3 side;
	private readonly float amplitude;
	private readonly float horizontalAmplitude;
	private readonly float verticalBend;
	private readonly float firstSupport;
	private readonly float secondSupport;
	private readonly bool twoSupports;
	/// <summary>
	/// Below this amplitude, each mapping method returns its input, identity or 1 without calling
	/// Frame.
	/// </summary>
	internal bool Flat => amplitude < .00001f;
	internal PillowBendShape(Vector2 bend, float first, float second, bool two)
		: this(new Vector3(bend.x, 0, bend.y), first, second, two)
	{}
	internal PillowBendShape(Vector3 bend, float first, float second, bool two) {
		amplitude = bend.magnitude;
		horizontalAmplitude = Mathf.Sqrt(bend.x * bend.x + bend.z * bend.z);
		verticalBend = bend.y;
		// With no horizontal bend, direction falls back to +X so that side is still a unit vector.
		direction = horizontalAmplitude > .00001f ? new Vector3(bend.x / horizontalAmplitude, 0, bend.z / horizontalAmplitude) : Vector3.right;
		// Side is direction turned 90 degrees about Y; point components along it pass through
		// unchanged.
		side = new Vector3(direction.z, 0, -direction.x);
		firstSupport = first;
		secondSupport = second;
		twoSupports = two;
	}
	/// <summary>
	/// Computes the weight s(d) = d²/(d²+R²) with its first and second derivatives. It is 0 at the
	/// support and tends to 1 far away. For d = 0.75, the denominator is 1.125, the value 0.5, the
	/// first derivative about 0.667 and the second about -0.889.
	/// </summary>
	private static void Support(float d, out float value, out float first, out float second) {
		float denominator = d * d + RadiusSquared;
		float inverse = 1 / denominator;
		value = d * d * inverse;
		first = 2 * d * RadiusSquared * inverse * inverse;
		// 1.125 is 2·RadiusSquared, which comes from differentiating the first derivative.
		second = 1.125f * (RadiusSquared - 3 * d * d) * inverse * inverse * inverse;
	}
	/// <summary>
	/// Evaluates the bent centerline at height y. Center is the curve point, tangent is its unit
	/// direction, and across is the unit normal in the up–direction plane. Length is |dc/dy|, and
	/// curvature is the horizontal amplitude times s'' over length cubed.
	/// </summary>
	private void Frame(float y, out Vector3 center, out Vector3 across, out Vector3 tangent, out float curvature, out float length) {
		Support(y - firstSupport, out float support, out float supportFirst, out float supportSecond);
		float offset, offsetFirst;
		// With two supports the weight is the product of both, so it is zero at either height; the
		// derivatives follow the product rule.
		if (twoSupports) {
			Support(y - secondSupport, out float seam, out float seamFirst, out float seamSecond);
			// The second derivative is formed before the first derivative and the value are
			// overwritten, because it needs their single-support versions.
			supportSecond = supportSecond * seam + 2 * supportFirst * seamFirst + support * seamSecond;
			supportFirst = supportFirst * seam + support * seamFirst;
			support *= seam;
		}
		offset = horizontalAmplitude * supportFirst;
		offsetFirst = 1 + verticalBend * supportFirst;
		length = Mathf.Sqrt(offsetFirst * offsetFirst + offset * offset);
		float inverseLength = 1 / length;
		// The curve is c(y) = (y + verticalBend·s)·up + horizontalAmplitude·s·direction;
		// offsetFirst and offset are its up and direction derivatives.
		center = Vector3.up * (y + verticalBend * support) + direction * (horizontalAmplitude * support);
		across = (direction * offsetFirst - Vector3.up * offset) * inverseLength;
		tangent = (Vector3.up * offsetFirst + direction * offset) * inverseLength;
		curvature = horizontalAmplitude * supportSecond * inverseLength * inverseLength * inverseLength;
	}
	/// <summary>
	/// Lays the point's direction component along across, starting from the curve point at its
	/// height, and keeps its side component.
	/// </summary>
	internal Vector3 MapPoint(Vector3 point) {
		if (Flat)
		return point;
		Frame(point.y, out var center, out var across, out _, out _, out _);
		return center + across * Vector3.Dot(point, direction) + side * Vector3.Dot(point, side);
	}
	/// <summary>
	/// Returns the rotation that turns local up onto the curve tangent at height y.
	/// </summary>
	internal Quaternion RotationAt(float y) {
		if (Flat)
		return Quaternion.identity;
		Frame(y, out _, out _, out var tangent, out _, out _);
		return Quaternion.FromToRotation(Vector3.up, tangent);
	}
	/// <summary>
	/// Gives the local volume scale of MapPoint: the stretch along the curve times (1 -
	/// w·curvature), which reaches zero when w·curvature is 1.
	/// </summary>
	internal float Jacobian(Vector3 point) {
		if (Flat)
		return 1;
		Frame(point.y, out _, out _, out _, out var curvature, out var length);
		return length * (1 - Vector3.Dot(point, direction) * curvature);
	}
	/// <summary>
	/// Applies the MapPoint mapping and also moves normal and tangent. Normals divide their axial
	/// part by the axial stretch, while tangents multiply it, so moved normals stay perpendicular
	/// to moved tangents. Tangent.w is copied.
	/// </summary>
	internal void Deform(Vector3 point, Vector3 normal, Vector4 tangent,
		out Vector3 moved, out Vector3 movedNormal, out Vector4 movedTangent) {
		if (Flat) {
			moved = point;
			movedNormal = normal;
			movedTangent = tangent;
			return;
		}
		Frame(point.y, out var center, out var across, out var axial,
			out var curvature, out var length);
		float w = Vector3.Dot(point, direction);
		float normalSpan = length * (1 - w * curvature);
		moved = center + across * w + side * Vector3.Dot(point, side);
		movedNormal = (across * Vector3.Dot(normal, direction)
			+ side * Vector3.Dot(normal, side)
			+ axial * (normal.y / normalSpan)).normalized;
		Vector3 tangentDirection = new Vector3(tangent.x, tangent.y, tangent.z);
		Vector3 movedDirection = (across * Vector3.Dot(tangentDirection, direction)
			+ side * Vector3.Dot(tangentDirection, side)
			+ axial * (tangentDirection.y * normalSpan)).normalized;
		movedTangent = new Vector4(movedDirection.x, movedDirection.y, movedDirection.z, tangent.w);
	}
	/// <summary>
	/// Moves bend toward target as a damped spring with stiffness 80 and damping 12, using
	/// semi-implicit Euler: velocity updates first and the new velocity moves bend. Target and
	/// result are clamped to MaximumBend.
	/// </summary>
	internal static void Advance(ref Vector2 bend, ref Vector2 velocity, Vector2 target, float dt) {
		target = Vector2.ClampMagnitude(target, MaximumBend);
		velocity += (80 * (target - bend) - 12 * velocity) * dt;
		bend = Vector2.ClampMagnitude(bend + velocity * dt, MaximumBend);
		// Once at rest with no target (bend below 1e-4, speed below 1e-3), snaps both to exact
		// zero so Flat becomes true.
		if (target == Vector2.zero && bend.sqrMagnitude < .00000001f && velocity.sqrMagnitude < .000001f)
		bend = velocity = Vector2.zero;
	}
	/// <summary>
	/// Same spring in three dimensions; the y part becomes verticalBend.
	/// </summary>
	internal static void Advance(ref Vector3 bend, ref Vector3 velocity, Vector3 target, float dt) {
		target = Vector3.ClampMagnitude(target, MaximumBend);
		velocity += (80 * (target - bend) - 12 * velocity) * dt;
		bend = Vector3.ClampMagnitude(bend + velocity * dt, MaximumBend);
		if (target.sqrMagnitude == 0 && bend.sqrMagnitude < .00000001f
			&& velocity.sqrMagnitude < .000001f)
			bend = velocity = Vector3.zero;
	}
}

/// <summary>
/// Jiggle for two mirrored lobes. Each lobe has a spring-driven displacement, and Deform blends
/// both displacements into vertices by per-vertex weights.
/// </summary>
internal static class PillowBreastMotion {
	internal const float MaxOffset = .08f, VisualMultiplier = 1.25f;
	/// <summary>
	/// Applies the limits that Advance enforces: length up to MaxOffset, the right lobe's x never
	/// below -0.025 and the left lobe's never above 0.025.
	/// </summary>
	internal static Vector3 Limit(Vector3 value, bool right) {
		value = Vector3.ClampMagnitude(value, MaxOffset);
		value.x = right ? Mathf.Max(-.025f,value.x) : Mathf.Min(.025f,value.x);
		return value;
	}
	internal static void Advance(ref Vector3 displacement, ref Vector3 velocity,
		Vector3 velocityChange, Vector3 localGravity, bool held, bool right, float dt) {
		// Subtracting the velocity change makes the lobe lag behind sudden moves; the kick is
		// capped at 2.5 and scaled by 0.65, and speed is capped at 1.5.
		velocity -= Vector3.ClampMagnitude(velocityChange, 2.5f) * .65f;
		velocity = Vector3.ClampMagnitude(velocity, 1.5f);
		// While held, the rest point sags 0.012 along local gravity; otherwise it is the origin.
		Vector3 target = held ? localGravity.normalized * .012f : Vector3.zero;
		// Spring stiffness is 110 and damping 8, with the velocity-first integration also used in
		// PillowBendShape.Advance.
		velocity += ((target-displacement)*110-velocity*8)*dt;
		displacement = Vector3.ClampMagnitude(displacement+velocity*dt, MaxOffset);
		// At the centre wall, only velocity pointing into the wall is removed, so the lobe can
		// still move back.
		if (right && displacement.x < -.025f) {
			displacement.x = -.025f;
			if (velocity.x<0)
				velocity.x = 0;
		} else if (!right && displacement.x > .025f) {
			displacement.x = .025f;
			if (velocity.x>0)
				velocity.x = 0;
		}
		// When not held and nearly still (offset below 1e-4, speed below 2e-3), settles to exact
		// zero.
		if (!held && displacement.sqrMagnitude < 1e-8f && velocity.sqrMagnitude < 4e-6f)
			displacement = velocity = Vector3.zero;
	}
	/// <summary>
	/// Returns the determinant of the matrix whose columns are each axis plus both offsets scaled
	/// by a.x–z and b.x–z, the same terms Deform uses as derivatives of the a.w and b.w weights; a
	/// negative result means the mapping folds over.
	/// </summary>
	internal static float Jacobian(Vector3 left, Vector3 right, Vector4 a, Vector4 b) {
		Vector3 x = Vector3.right + left * a.x + right * b.x;
		Vector3 y = Vector3.up + left * a.y + right * b.y;
		Vector3 z = Vector3.forward + left * a.z + right * b.z;
		return Vector3.Dot(x, Vector3.Cross(y, z));
	}
	/// <summary>
	/// Moves a vertex by each offset times its weight, a.w or b.w. Normals go through the cofactor
	/// matrix (cross products of the columns), which equals the inverse-transpose scaled by the
	/// determinant and is then normalized. Tangents go through the matrix itself and keep
	/// restTangent.w.
	/// </summary>
	internal static void Deform(Vector3 restPoint, Vector3 restNormal, Vector4 restTangent,
		Vector3 left, Vector3 right, Vector4 a, Vector4 b,
		out Vector3 point, out Vector3 normal, out Vector4 tangent) {
		// For an unweighted vertex, or when both lobes are at rest, returns the rest data without
		// normalizing it.
		if (a.w == 0 && b.w == 0 || left==Vector3.zero && right==Vector3.zero) {
			point = restPoint;
			normal = restNormal;
			tangent = restTangent;
			return;
		}
		point = restPoint + left * a.w + right * b.w;
		Vector3 dx = Vector3.right + left * a.x + right * b.x;
		Vector3 dy = Vector3.up + left * a.y + right * b.y;
		Vector3 dz = Vector3.forward + left * a.z + right * b.z;
		normal = (Vector3.Cross(dy, dz) * restNormal.x + Vector3.Cross(dz, dx) * restNormal.y
			+ Vector3.Cross(dx, dy) * restNormal.z).normalized;
		Vector3 direction = (dx * restTangent.x + dy * restTangent.y + dz * restTangent.z).normalized;
		tangent = new Vector4(direction.x, direction.y, direction.z, restTangent.w);
	}
}

/// <summary>
/// Builds a 0.2 by 0.24 card in the XY plane from two separate four-vertex faces, so that front and
/// back can carry opposite normals.
/// </summary>
internal static class PhotoPaperMesh {
	internal static Mesh Create() {
		var result = new Mesh { name = "Briririx photo card" };
		result.vertices = new[] {
			new Vector3(-.10f,-.12f,0), new Vector3(.10f,-.12f,0), new Vector3(.10f,.12f,0), new Vector3(-.10f,.12f,0),
			new Vector3(-.10f,-.12f,0), new Vector3(.10f,-.12f,0), new Vector3(.10f,.12f,0), new Vector3(-.10f,.12f,0),
		};
		// The back face mirrors u so the image does not appear reversed when seen from +Z.
		result.uv = new[] {
			new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1),
			new Vector2(1,0), new Vector2(0,0), new Vector2(0,1), new Vector2(1,1),
		};
		result.normals = new[] {
			new Vector3(0,0,-1), new Vector3(0,0,-1), new Vector3(0,0,-1), new Vector3(0,0,-1),
			new Vector3(0,0,1), new Vector3(0,0,1), new Vector3(0,0,1), new Vector3(0,0,1),
		};
		// The two faces use opposite winding, so each is front-facing on its own side.
		result.triangles = new[] { 0,2,1, 0,3,2, 4,5,6, 4,6,7 };
		result.RecalculateBounds();
		return result;
	}
}

/// <summary>
/// Reads and writes ValuableObject's private dollar fields through Harmony field references built
/// once for the class.
/// </summary>
internal static class CoopValue
{
	private static readonly AccessTools.FieldRef<ValuableObject, float> CurrentField =
		AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
	private static readonly AccessTools.FieldRef<ValuableObject, float> OriginalField =
		AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
	private static readonly AccessTools.FieldRef<ValuableObject, bool> ReadyField =
		AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
	private static readonly AccessTools.FieldRef<ValuableObject, int> OverrideField =
		AccessTools.FieldRefAccess<ValuableObject, int>("dollarValueOverride");

	internal static bool Ready(ValuableObject value) {
		return ReadyField(value);
	}
	internal static float Current(ValuableObject value) {
		return CurrentField(value);
	}
	internal static float Original(ValuableObject value) {
		return OriginalField(value);
	}
	internal static void SetCurrent(ValuableObject value, float amount) {
		// Never stores a negative value; spill and photo charges may ask for one.
		CurrentField(value) = Mathf.Max(0f, amount);
	}
	internal static void SetInitialOverride(ValuableObject value, int amount) {
		OverrideField(value) = amount;
	}
	/// <summary>
	/// Gives the valuable its own range, then clears the override, set flag, current and original
	/// value so the value counts as not set.
	/// </summary>
	internal static void SetRange(ValuableObject value, float minimum, float maximum) {
		// Rejects a NaN or infinite bound, a minimum of zero or below, and a maximum that is not
		// above the minimum, including equal bounds.
		if (float.IsNaN(minimum) || float.IsInfinity(minimum) ||
			float.IsNaN(maximum) || float.IsInfinity(maximum) ||
			minimum <= 0 || maximum <= minimum)
			throw new ArgumentOutOfRangeException(nameof(maximum),
				"A valuable needs a positive, non-fixed value range.");
		Value range = ScriptableObject.CreateInstance<Value>();
		range.name = "Briririx " + value.name + " value range";
		range.valueMin = minimum;
		range.valueMax = maximum;
		value.valuePreset = range;
		OverrideField(value) = 0;
		ReadyField(value) = false;
		CurrentField(value) = 0;
		OriginalField(value) = 0;
	}
	internal static void InitializePhoto(ValuableObject value) {
		// Sets the override so that DollarValueSetLogic receives PhotoBudget.Price.
		OverrideField(value) = PhotoBudget.Price;
		value.DollarValueSetLogic();
	}
}

/// <summary>
/// Wraps the impact detector's break RPC to report how much value the call removed from a
/// CoopValuable.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.BreakRPC))]
internal static class CoopDamagePatch {
	private static void Prefix(PhysGrabObjectImpactDetector __instance, float __0, Vector3 __1,
		bool __3, out DamageState __state) {
		// The default state has null references, so Postfix returns at once.
		__state = default;
		// Snapshots only when the fourth argument is true, the first is positive, both components
		// exist and the value is set. The second argument is kept as the contact point.
		if (!__3 || __0 <= 0 || !__instance.TryGetComponent(out CoopValuable item)
		|| !__instance.TryGetComponent(out ValuableObject value) || !CoopValue.Ready(value))
			return;
		__state = new DamageState(item, value, CoopValue.Current(value), __1);
	}
	/// <summary>
	/// Harmony hands Prefix's state to Postfix. Only a drop below the snapshot is reported; an
	/// equal or higher value is ignored.
	/// </summary>
	private static void Postfix(DamageState __state) {
		if (!__state.Item || !__state.Value)
			return;
		float after = CoopValue.Current(__state.Value);
		if (after < __state.Before)
			__state.Item.OnDurabilityLost(__state.Before, after, __state.Contact);
	}

	private readonly struct DamageState {
		internal readonly CoopValuable Item;
		internal readonly ValuableObject Value;
		internal readonly float Before;
		internal readonly Vector3 Contact;
		internal DamageState(CoopValuable item, ValuableObject value, float before, Vector3 contact) {
			Item = item;
			Value = value;
			Before = before;
			Contact = contact;
		}
	}
}

/// <summary>
/// Per-object controller chosen by Kind. The master or singleplayer owns value changes and the box,
/// cup, print and spill state; every client animates the box from the shared timestamps.
/// </summary>
public sealed class CoopValuable : MonoBehaviourPun {
	public CoopKind Kind;
	public Transform Lid, PopBee, Spring;
	public float PopTravel = .48f, SpringClosedScale = .08f;
	public BooLiquidVolume[] Cups = Array.Empty<BooLiquidVolume>();
	public Vector3 PrintSocket;
	private ValuableObject value;
	private PhysGrabObject grab;
	private CoopFeedback feedback;
	private BriririxSway sheetSway;
	private PlayerAvatar lastCarrier;
	private readonly BooBoxGate box=new();
	private readonly PhotoBudget photos=new();
	private readonly DamageVoiceGate voice=new();
	private Quaternion lidClosed;
	private Vector3 beeClosed, springClosed, springScale;
	/// <summary>
	/// Cup fill fractions from 0 to 1, starting at 1.
	/// </summary>
	private float left=1, right=1;
	private bool opened;
	internal bool BoxOpened=>opened;
	internal double PrintedAt { get; private set; } = -1000;
	internal double LastSpillAt { get; private set; } = -1000;
	internal double BoxOpenedAt => openedAt;
	private double openedAt;
	/// <summary>
	/// Revision counts published states; appliedRevision is the newest serial accepted, so stale or
	/// repeated RPCs are dropped.
	/// </summary>
	private int revision, appliedRevision;
	private float nextSync;
	/// <summary>
	/// Holds a value received before the valuable's value was set; Update applies it once Ready is
	/// true.
	/// </summary>
	private float? pendingValue;
	private bool dirty;
	private bool printPending;
	/// <summary>
	/// Uses Photon's shared clock in multiplayer, so timestamps sent in the RPC mean the same on
	/// every client.
	/// </summary>
	private static double Now => SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.timeAsDouble;

	/// <summary>
	/// Caches components and the closed poses that AnimateBox offsets from, and hides the bee and
	/// spring until the box opens.
	/// </summary>
	private void Awake() {
		value = GetComponent<ValuableObject>();
		grab = GetComponent<PhysGrabObject>();
		feedback = GetComponent<CoopFeedback>();
		if (Kind == CoopKind.Pillow)
			sheetSway = GetComponent<BriririxSway>();
		if (Lid)
			lidClosed = Lid.localRotation;
		if (PopBee) {
			beeClosed = PopBee.localPosition;
			PopBee.gameObject.SetActive(false);
		}
		if (Spring) {
			springClosed = Spring.localPosition;
			springScale = Spring.localScale;
			Spring.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// A Throne forwards impact events to the bounce methods and to feedback; without the bouncer
	/// or the detector, nothing is wired.
	/// </summary>
	private void Start() {
		if (Kind != CoopKind.Throne)
			return;
		ValuableCubeBall bouncer = GetComponent<ValuableCubeBall>();
		PhysGrabObjectImpactDetector impacts = GetComponent<PhysGrabObjectImpactDetector>();
		if (!bouncer || !impacts)
			return;
		impacts.onImpactLight.AddListener(bouncer.SmallBounce);
		impacts.onImpactMedium.AddListener(bouncer.MediumBounce);
		impacts.onImpactHeavy.AddListener(bouncer.BigBounce);
		impacts.onImpactLight.AddListener(feedback.ImpactLight);
		impacts.onImpactMedium.AddListener(feedback.ImpactMedium);
		impacts.onImpactHeavy.AddListener(feedback.ImpactHeavy);
	}

	private void Update() {
		if (pendingValue.HasValue && CoopValue.Ready(value)) {
			CoopValue.SetCurrent(value, pendingValue.Value);
			pendingValue = null;
		}
		// Runs on every client, before the master-only part.
		AnimateBox();
		if (!SemiFunc.IsMasterClientOrSingleplayer())
			return;
		if (Kind == CoopKind.Camera) {
			// Keeps the first valid grabber; lastCarrier is not cleared on release, so a later hit
			// still prints for that player.
			foreach (PhysGrabber grabber in grab.playerGrabbing)
				if (grabber && grabber.playerAvatar) {
					lastCarrier = grabber.playerAvatar;
					break;
				}
		}
		// No path here closes the box; only CoopStateRPC overwrites opened.
		if (Kind == CoopKind.Box && !opened && CoopValue.Ready(value)
			&& box.TryOpen(CoopValue.Current(value), CoopValue.Original(value))) {
			opened = true;
			openedAt = Now;
			dirty = true;
			// Publishes immediately rather than waiting for the throttle, so clients start the
			// animation from the same openedAt.
			Publish();
			ValuableNoise.Report(transform.position, ValuableNoise.BoxRadius);
		}
		if (Kind == CoopKind.Bidons && Cups.Length == 2 && CoopValue.Ready(value)) {
			// Each spilled fraction costs 35% of the original value; with an original of 1000 and
			// a spill of 0.1, the value drops by 35.
			float spilled = CupMath.Spill(ref left, Cups[0].Capacity(), Time.deltaTime)
				+ CupMath.Spill(ref right, Cups[1].Capacity(), Time.deltaTime);
			if (spilled > 0) {
				CoopValue.SetCurrent(value, CoopValue.Current(value)
					- CoopValue.Original(value) * .35f * spilled);
				Cups[0].Remaining = left;
				Cups[1].Remaining = right;
				dirty = true;
				LastSpillAt = Now;
			}
		}
		// Other changes are batched into at most one publish every 0.2 seconds.
		if (dirty && Time.time >= nextSync)
			Publish();
	}

	/// <summary>
	/// Called by CoopDamagePatch after a value drop. The effects run wherever the patch fires; only
	/// the master goes on to start prints and mark state dirty.
	/// </summary>
	internal void OnDurabilityLost(float before, float after, Vector3 contact) {
		if (Kind == CoopKind.Pillow) {
			feedback.React(.65f);
			// Sway strength is the lost fraction, so a drop from 200 to 150 gives 0.25; the
			// divisor is at least 1.
			sheetSway?.OnDurabilityLost(contact, (before - after) / Mathf.Max(1f, before));
		}
		if (Kind == CoopKind.Pillow && voice.TryPlay(before, after, Now, 1.5)) {
			AudioClip voiceClip = CoopFactory.PillowTrack;
			if (voiceClip) {
				GameObject source = new("Briririx yamete kudasai") {
					transform = { position = contact }
				};
				// Creates a temporary object carrying a spatial source, destroyed 0.1 seconds
				// after the clip ends.
				AudioSource audio = SpatialAudio.Add(source, voiceClip, .6f, 15);
				audio.Play();
				Destroy(source, voiceClip.length + .1f);
				ValuableNoise.Report(contact, ValuableNoise.PillowRadius);
			}
		}
		if (!SemiFunc.IsMasterClientOrSingleplayer())
			return;
		// Allows one print coroutine at a time; hits while it waits are ignored.
		if (Kind == CoopKind.Camera && lastCarrier && !printPending) {
			printPending = true;
			StartCoroutine(PrintAfterPhysics(lastCarrier));
		}
		dirty = true;
	}

	private IEnumerator PrintAfterPhysics(PlayerAvatar carrier) {
		// Waits for the end of the frame, so the value read includes changes made later in this
		// frame.
		yield return new WaitForEndOfFrame();
		bool printed = false;
		try {
			// If the carrier is gone, authority is lost or the value is not set, stops here;
			// finally still clears printPending.
			if (!carrier || !SemiFunc.IsMasterClientOrSingleplayer() || !CoopValue.Ready(value))
				yield break;
			// Photos decides whether to print and what the new value is; the factory call that
			// spawns the card is handed in as a callback.
			if (photos.TryPrint(CoopValue.Current(value), Now,
				() => CoopFactory.TryPrint(this, carrier),
				out float charged)) {
				CoopValue.SetCurrent(value, charged);
				PrintedAt = Now;
				dirty = true;
				Publish();
				printed = true;
			}
		} catch (Exception exception) {
			Debug.LogWarning("Briririx photo was not charged: " + exception.Message);
		} finally {
			printPending = false;
		}
		// Noise is reported only after a successful charge.
		if (printed)
			ValuableNoise.Report(transform.position, ValuableNoise.CameraRadius);
	}

	private void OnDisable() {
		StopAllCoroutines();
		// Clears printPending so a print interrupted by disabling cannot block later prints.
		printPending = false;
	}

	private void Publish() {
		if (!CoopValue.Ready(value))
			return;
		// Sets the throttle even when sending fails below.
		nextSync = Time.time + .2f;
		// In multiplayer without a room or view id, dirty stays set so Update retries after 0.2
		// seconds.
		if (SemiFunc.IsMultiplayer() && (!PhotonNetwork.InRoom || photonView.ViewID == 0))
			return;
		// Singleplayer has nobody to inform, so the state counts as sent.
		dirty = false;
		if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || photonView.ViewID == 0)
			return;
		// Removes the earlier buffered state before buffering the new one, so players who join
		// later receive only the latest.
		PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, nameof(CoopStateRPC), null);
		photonView.RPC(nameof(CoopStateRPC), RpcTarget.AllBuffered, ++revision,
			CoopValue.Current(value), opened, openedAt, left, right, PrintedAt, LastSpillAt);
	}

	/// <summary>
	/// Accepts state only when SemiFunc.MasterOnlyRPC passes, the serial is newer than the last
	/// applied, the value and timestamps are finite and the cup fractions lie in 0 to 1; a rejected
	/// message changes nothing.
	/// </summary>
	[PunRPC]
	private void CoopStateRPC(int serial, float current, bool boxOpen, double epoch,
		float cupLeft, float cupRight, double printAt, double spillAt, PhotonMessageInfo info) {
		if (!SemiFunc.MasterOnlyRPC(info) || serial <= appliedRevision || float.IsNaN(current)
			|| float.IsInfinity(current) || !ValidFraction(cupLeft) || !ValidFraction(cupRight)
			|| double.IsNaN(printAt) || double.IsInfinity(printAt)
			|| double.IsNaN(spillAt) || double.IsInfinity(spillAt))
			return;
		appliedRevision = serial;
		// Raising revision keeps any later Publish from this client numbered above what others
		// have already applied.
		revision = Math.Max(revision, serial);
		opened = boxOpen;
		openedAt = epoch;
		left = cupLeft;
		right = cupRight;
		PrintedAt = printAt;
		LastSpillAt = spillAt;
		if (CoopValue.Ready(value))
			CoopValue.SetCurrent(value, current);
		else
			pendingValue = current;
		if (Cups.Length == 2) {
			Cups[0].Remaining = left;
			Cups[1].Remaining = right;
		}
	}

	private static bool ValidFraction(float f) {
		return !float.IsNaN(f) && f >= 0 && f <= 1;
	}

	/// <summary>
	/// The pose depends only on time since openedAt, so every client shows the same frame without
	/// per-frame sync.
	/// </summary>
	private void AnimateBox() {
		if (Kind != CoopKind.Box || !opened)
			return;
		float elapsed = (float)Math.Max(0, Now - openedAt);
		// Damped overshoot: open is 0 at the start, 1 at about 0.083 s, peaks near 1.22 at about
		// 0.165 s, then settles toward 1.
		float open = 1 - Mathf.Exp(-elapsed * 9) * Mathf.Cos(elapsed * 19);
		if (Lid)
			Lid.localRotation = lidClosed * Quaternion.Euler(Mathf.Clamp(open,0,1.15f)*105,0,0);
		if (PopBee) {
			PopBee.gameObject.SetActive(true);
			PopBee.localPosition = beeClosed + Vector3.up * (PopTravel * open);
			// The bee sways up to 14 degrees, fading by exp(-1.8·t).
			PopBee.localRotation = Quaternion.Euler(0,0,Mathf.Sin(elapsed*17)*Mathf.Exp(-elapsed*1.8f)*14);
		}
		if (Spring) {
			Spring.gameObject.SetActive(true);
			Spring.localPosition = springClosed;
			// Spring height goes from SpringClosedScale to full and never below 0.08 of its
			// original scale.
			Spring.localScale = Vector3.Scale(springScale,
				new Vector3(1, Mathf.Max(.08f,Mathf.LerpUnclamped(SpringClosedScale,1,open)), 1));
		}
	}
}
