// Stand-in for the Unity engine's networking layer (UNet, UnityEngine.Networking) and
// Addressables (UnityEngine.AddressableAssets). The host is always the server and the only peer:
// messages are written and read for real but never leave the process.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public class NetworkIdentity : Behaviour
    {
        static uint next;
        public NetworkInstanceId netId = NetworkInstanceId.Invalid;
        /// <summary>
        /// Always true in this stub, for every object; in UNet it is true only on the instance that
        /// holds authority over the object.
        /// </summary>
        public bool hasAuthority => true;
        internal static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();
        internal void Assign() { if (netId == NetworkInstanceId.Invalid) { netId = new NetworkInstanceId(++next); spawned[netId.Value] = gameObject; } }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active;
        public bool hasAuthority => true;
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity i && i ? i.netId : NetworkInstanceId.Invalid;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
        /// <summary>
        /// Only hands out ids for later lookup and sends nothing, whereas UNet also creates the
        /// object on every connected client.
        /// </summary>
        public static void Spawn(GameObject go) { foreach (var id in go.GetComponentsInChildren<NetworkIdentity>(true)) id.Assign(); }
        public static void Destroy(GameObject go) => Object.Destroy(go);
        /// <summary>Stand-in only: the object spawned with this id, as a client would find it.</summary>
        public static GameObject FindLocalObject(NetworkInstanceId id) => NetworkIdentity.spawned.TryGetValue(id.Value, out var g) && g ? g : null;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(NetworkInstanceId v) => w.Write(v.Value);
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] data) { r = new BinaryReader(new MemoryStream(data)); }
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public string AssetGUID;
        public AssetReference() { }
        public AssetReference(string guid) { AssetGUID = guid; }
        public object RuntimeKey => AssetGUID;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }
    [Serializable] public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
    public struct AsyncOperationHandle<T>
    {
        readonly Func<T> load;
        internal AsyncOperationHandle(Func<T> load) { this.load = load; }
        public T WaitForCompletion() => load();
    }
    public static class Addressables
    {
        static readonly Dictionary<string, Func<Object>> assets = new Dictionary<string, Func<Object>>();
        /// <summary>Stand-in only: the game's content registers each addressable key it serves.</summary>
        public static void Register(string key, Func<Object> load) => assets[key] = load;
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            string k = key is AssetReference a ? a.AssetGUID : key?.ToString();
            // The load runs only when WaitForCompletion is called, and an unregistered key throws
            // there; Addressables starts loading at once and reports a missing key through the
            // handle's failed status.
            return new AsyncOperationHandle<T>(() =>
            {
                if (k == null || !assets.TryGetValue(k, out var load)) throw new InvalidOperationException("Addressables: no asset under key " + k);
                return (T)load();
            });
        }
    }
}
