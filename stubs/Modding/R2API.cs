// Stand-in for R2API, the modding API: ContentAddition (content handed to the game's catalogs),
// PrefabAPI (prefab copies), LanguageAPI (tokens), DamageAPI (modded damage types),
// RecalculateStatsAPI (stat hooks), NetworkingAPI (messages) and the compatibility attribute.
using System;
using System.Collections.Generic;
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class ContentAddition
    {
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>(), masterPrefabs = new List<GameObject>(), projectilePrefabs = new List<GameObject>(),
            effectPrefabs = new List<GameObject>(), networkedObjects = new List<GameObject>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        internal static readonly List<Type> entityStates = new List<Type>();
        /// <summary>Stand-in only: what the plug-in handed over, for the host to list.</summary>
        public static IReadOnlyList<GameObject> Bodies => bodyPrefabs;
        public static IReadOnlyList<GameObject> Masters => masterPrefabs;
        public static IReadOnlyList<GameObject> Projectiles => projectilePrefabs;
        public static IReadOnlyList<GameObject> Effects => effectPrefabs;
        public static IReadOnlyList<BuffDef> Buffs => buffDefs;
        public static IReadOnlyList<SkillFamily> SkillFamilies => skillFamilies;
        public static IReadOnlyList<SurvivorDef> Survivors => survivorDefs;
        public static IReadOnlyList<UnlockableDef> Unlockables => unlockableDefs;
        public static IReadOnlyList<Type> EntityStates => entityStates;
        /// <summary>
        /// Only null and duplicate items are refused here; R2API's ContentAddition also rejects
        /// content without the component its catalog needs, and content added after the catalogs
        /// are built.
        /// </summary>
        static bool Add<T>(List<T> list, T item) { if (item == null || list.Contains(item)) return false; list.Add(item); return true; }
        public static bool AddBody(GameObject prefab) => Add(bodyPrefabs, prefab);
        public static bool AddMaster(GameObject prefab) => Add(masterPrefabs, prefab);
        public static bool AddProjectile(GameObject prefab) => Add(projectilePrefabs, prefab);
        public static bool AddEffect(GameObject prefab) => Add(effectPrefabs, prefab);
        public static bool AddNetworkedObject(GameObject prefab) => Add(networkedObjects, prefab);
        public static bool AddBuffDef(BuffDef def) => Add(buffDefs, def);
        public static bool AddSkillDef(SkillDef def) => Add(skillDefs, def);
        public static bool AddSkillFamily(SkillFamily family) => Add(skillFamilies, family);
        public static bool AddSurvivorDef(SurvivorDef def) => Add(survivorDefs, def);
        public static bool AddUnlockableDef(UnlockableDef def) => Add(unlockableDefs, def);
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = Add(entityStates, typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }
    }

    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            GameObject copy = Engine.CloneTree(original, null, false, false);
            copy.name = name;
            if (registerNetwork && !copy.GetComponent<NetworkIdentity>()) copy.AddComponent<NetworkIdentity>();
            return copy;
        }
        public static GameObject CreateEmptyPrefab(string name, bool registerNetwork = true)
        {
            GameObject go = Engine.Prefab(name);
            if (registerNetwork) go.AddComponent<NetworkIdentity>();
            return go;
        }
    }

    public static class LanguageAPI
    {
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) => tokens[key] = value;
    }

    public static class DamageAPI
    {
        public struct ModdedDamageType { internal int index; }
        static int reserved;
        public static ModdedDamageType ReserveDamageType()
        {
            if (reserved >= 64) throw new InvalidOperationException("No modded damage type left");
            return new ModdedDamageType { index = reserved++ };
        }
        static ulong Bit(ModdedDamageType t) => 1UL << t.index;
        public static void AddModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType t) => combo.moddedTypes |= Bit(t);
        public static void AddModdedDamageType(BlastAttack attack, ModdedDamageType t) => attack.damageType.moddedTypes |= Bit(t);
        public static void AddModdedDamageType(BulletAttack attack, ModdedDamageType t) => attack.damageType.moddedTypes |= Bit(t);
        public static bool HasModdedDamageType(DamageInfo info, ModdedDamageType t) => info != null && (info.damageType.moddedTypes & Bit(t)) != 0;
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseDamageAdd, damageMultAdd, attackSpeedMultAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd,
                critAdd, armorAdd, regenMultAdd, jumpPowerMultAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; } public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel level = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness strictness = VersionStrictness.EveryoneNeedSameModVersion) { CompatibilityLevel = level; VersionStrictness = strictness; }
    }
}

namespace R2API.ContentManagement { public static class ContentManagementStandIn { } }

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject { void Serialize(NetworkWriter writer); void Deserialize(NetworkReader reader); }
    public interface INetMessage : ISerializableObject { void OnReceived(); }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }
    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();
        public static IEnumerable<Type> MessageTypes => messageTypes;
        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
        /// <summary>The host is server and only client: a message is written, read back into a fresh copy and received here.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!messageTypes.Contains(message.GetType())) throw new InvalidOperationException("Unregistered message type " + message.GetType());
            var writer = new NetworkWriter(); message.Serialize(writer);
            var copy = (INetMessage)Activator.CreateInstance(message.GetType());
            copy.Deserialize(new NetworkReader(writer.ToArray()));
            copy.OnReceived();
        }
    }
}

namespace RoR2
{
    /// <summary>The game's language lookup: a token's text as the language files (here, LanguageAPI) give it.</summary>
    public static class Language
    {
        public static string GetString(string token) => token != null && R2API.LanguageAPI.tokens.TryGetValue(token, out string text) ? text : token;
    }
}
