// Stand-in for REPOLib, the game's modding library: it keeps the valuables and network prefabs
// registered with it, spawns a registered valuable into the scene, and carries named network events
// over the Photon stand-in.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules
{
    public sealed class PrefabRef
    {
        public string PrefabName { get; internal set; }
        public GameObject Prefab { get; internal set; }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> registered = new();
        public static IReadOnlyDictionary<string, PrefabRef> Registered => registered;

        static NetworkPrefabs() => EngineLoop.Cleared += () => { registered.Clear(); Valuables.Clear(); };

        /// <summary>Null for a null prefab or an id already taken.</summary>
        public static PrefabRef RegisterNetworkPrefab(string id, GameObject prefab)
        {
            if (prefab == null || registered.ContainsKey(id)) return null;
            return registered[id] = new PrefabRef { PrefabName = id, Prefab = prefab };
        }
    }

    public static class Valuables
    {
        private static readonly List<(PrefabRef Prefab, List<string> Presets)> valuables = new();
        public static IReadOnlyList<(PrefabRef Prefab, List<string> Presets)> RegisteredValuables => valuables;

        internal static void Clear() => valuables.Clear();

        public static PrefabRef RegisterValuable(GameObject prefab, List<string> presets)
        {
            PrefabRef registered = prefab == null ? null : NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
            if (registered != null) valuables.Add((registered, presets));
            return registered;
        }

        /// <summary>Instantiates the prefab into the scene; in a room it gets a ViewID, as a network
        /// spawn does.</summary>
        public static GameObject SpawnValuable(PrefabRef prefab, Vector3 position, Quaternion rotation)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(prefab.Prefab, position, rotation);
            if (PhotonNetwork.InRoom && spawned.TryGetComponent(out PhotonView view)) view.ViewID = PhotonNetwork.AllocateViewID();
            return spawned;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
    }

    public sealed class NetworkedEvent
    {
        private static byte nextCode = 1;
        public string Name { get; }
        public byte EventCode { get; }

        public NetworkedEvent(string name, Action<EventData> handler)
        {
            Name = name;
            EventCode = nextCode++;
            PhotonNetwork.EventReceived += data => { if (data.Code == EventCode) handler(data); };
        }

        /// <summary>Recorded as sent to the others while in a room.</summary>
        public void RaiseEvent(object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (PhotonNetwork.InRoom)
                PhotonNetwork.Sent.Add(new SentMessage { Name = Name, Target = options.Receivers.ToString(), Data = new[] { content } });
        }
    }
}
