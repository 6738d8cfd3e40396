// Stand-in for the host game's own classes that the plug-in uses (global namespace): valuables,
// grabbing, impacts, the enemy director and the native valuable templates that Resources.Load
// serves. Each holds the state the plug-in reads and does the plain part of what the game does.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class Value : ScriptableObject { public float valueMin, valueMax; }
public class PhysAttribute : ScriptableObject { public float mass; }
public class Durability : ScriptableObject { }
public class PhysAudio : ScriptableObject { }

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;
    public int dollarValueOverride;
    public Value valuePreset;
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1;
    public Color particleColors;
    public ValuableVolume.Type volumeType;

    private void Start() => DollarValueSetLogic();

    /// <summary>The override when it is set, else a random value in the preset's range.</summary>
    public void DollarValueSetLogic()
    {
        dollarValueOriginal = dollarValueOverride != 0 ? dollarValueOverride : Random.Range(valuePreset.valueMin, valuePreset.valueMax);
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour { public Transform headLookAtTransform; }
public class PlayerAvatar : MonoBehaviour { public PlayerAvatarVisuals playerAvatarVisuals; }

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform physGrabPoint, physGrabPointPuller, grabbedObjectTransform;
    public Vector3 physGrabPointPullerPosition, localGrabPosition;
}

public class PhysGrabObjectCollider : MonoBehaviour { public int colliderID; }

public class PhysGrabObject : MonoBehaviour
{
    public List<Collider> colliders = new();
    public List<PhysGrabber> playerGrabbing = new();

    private void Start()
    {
        colliders.Clear();
        foreach (PhysGrabObjectCollider marker in GetComponentsInChildren<PhysGrabObjectCollider>(true))
            if (marker.TryGetComponent(out Collider collider)) colliders.Add(collider);
    }

    /// <summary>Puts the material on every grab collider; the duration is not kept here.</summary>
    public void OverrideMaterial(PhysicsMaterial material, float duration)
    {
        foreach (Collider collider in colliders)
            if (collider) collider.sharedMaterial = material;
    }
}

public class RoomVolumeCheck : MonoBehaviour
{
    public Vector3 CheckPosition, currentSize;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public UnityEvent onImpactLight = new(), onImpactMedium = new(), onImpactHeavy = new();

    /// <summary>Takes valueLost off the current value, never below zero, when loseValue is true.</summary>
    public void BreakRPC(float valueLost, Vector3 contactPoint, int breakLevel, bool loseValue)
    {
        if (!loseValue || !TryGetComponent(out ValuableObject valuable)) return;
        valuable.dollarValueCurrent = Mathf.Max(0, valuable.dollarValueCurrent - valueLost);
    }
}

public sealed class Sound
{
    public int Plays { get; private set; }
    public void Play(Vector3 position) => Plays++;
}

public class ValuableCubeBall : MonoBehaviour
{
    public Sound bounceSound;
    public void SmallBounce() => bounceSound?.Play(transform.position);
    public void MediumBounce() => bounceSound?.Play(transform.position);
    public void BigBounce() => bounceSound?.Play(transform.position);
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public readonly List<(Vector3 Position, float Range)> Investigations = new();
    private void Awake() => instance = this;
    public void SetInvestigate(Vector3 position, float range) => Investigations.Add((position, range));
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !IsMultiplayer() || info.Sender != null && PhotonNetwork.MasterClient != null && info.Sender.ActorNumber == PhotonNetwork.MasterClient.ActorNumber;
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(position, range);
    }
}

/// <summary>The game's native valuable templates, served by Resources.Load. They sit under an
/// inactive holder, outside the scene, so they never wake or update.</summary>
internal static class NativeValuables
{
    private static GameObject holder;
    private static readonly Dictionary<string, GameObject> loaded = new();

    internal static Object Load(string path)
    {
        if (!holder)
        {
            loaded.Clear();
            holder = new GameObject("Resources");
            holder.SetActive(false);
        }
        if (loaded.TryGetValue(path, out GameObject found)) return found;
        float mass = path switch
        {
            "valuables/03 medium/valuable manor trophy" => 1.5f,
            "valuables/03 medium/valuable manor kettle" => 1.2f,
            "valuables/02 small/valuable arctic camera" => .8f,
            "valuables/01 tiny/valuable desert snow globe" => .5f,
            "valuables/05 wide/valuable wizard griffin statue" => 4f,
            "valuables/02 small/valuable museum cube ball" => 1f,
            _ => 0,
        };
        if (mass == 0) return null;
        var template = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        template.transform.SetParent(holder.transform, false);
        var valuable = template.AddComponent<ValuableObject>();
        valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
        valuable.valuePreset.valueMin = 1000;
        valuable.valuePreset.valueMax = 2000;
        valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        valuable.physAttributePreset.mass = mass;
        valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        valuable.audioPreset = ScriptableObject.CreateInstance<PhysAudio>();
        template.AddComponent<PhysGrabObject>();
        template.AddComponent<PhysGrabObjectImpactDetector>();
        template.AddComponent<RoomVolumeCheck>();
        template.AddComponent<Rigidbody>().mass = mass;
        template.AddComponent<PhotonView>();
        template.AddComponent<UnityEngine.AI.NavMeshObstacle>();
        template.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "native mesh" };
        template.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var grab = new GameObject("Collider") { layer = 16, tag = "Phys Grab Object" };
        grab.transform.SetParent(template.transform, false);
        grab.AddComponent<BoxCollider>().size = new Vector3(.2f, .2f, .2f);
        grab.AddComponent<PhysGrabObjectCollider>();
        if (path.EndsWith("cube ball"))
            template.AddComponent<ValuableCubeBall>().bounceSound = new Sound();
        return loaded[path] = template;
    }
}
