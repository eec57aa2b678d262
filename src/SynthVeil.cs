/*
 * Registers a networked field prefab together with its icon, unlock and cast state, and spawns
 * field instances for an owner on the server. Spawn fills in radius, team, palette and end time
 * before calling NetworkServer.Spawn. It returns null on clients or when there is no owner.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public static class SynthVeil
    {
        public const float BaseRadius = 8f;
        public const float Duration = 10f;
        public const float Linger = 1.5f;
        public const float AttackLock = 1f;
        public static UnlockableDef Unlock;
        public static GameObject Prefab;
        public static Sprite Icon;

        public static void Register()
        {
            Icon = SynthIcons.Make(14);
            SynthVeilUnlock.Register();
            bool added;
            ContentAddition.AddEntityState<TarnfeldCast>(out added);
            Prefab = PrefabAPI.CreateEmptyPrefab("SynthTarnfeld", true);
            // The NetworkIdentity is added only if absent, since the prefab must carry one to be
            // registered and spawned over the network.
            if (!Prefab.GetComponent<NetworkIdentity>()) Prefab.AddComponent<NetworkIdentity>();
            Prefab.AddComponent<SynthVeilField>();
            ContentAddition.AddNetworkedObject(Prefab);
        }

        public static SynthVeilField Spawn(CharacterBody owner, Vector3 point)
        {
            if (!NetworkServer.active || !owner) return null;
            GameObject instance = Object.Instantiate(Prefab, point, Quaternion.identity);
            SynthVeilField field = instance.GetComponent<SynthVeilField>();
            // The owner must have a SynthArsenal. A radius multiplier of 1.5, for example, turns
            // the 8-unit base into 12.
            field.Radius = BaseRadius * owner.GetComponent<SynthArsenal>().RadiusMultiplier;
            field.Team = owner.teamComponent.teamIndex;
            field.Palette = SynthTint.Of(owner);
            // The field expires ten seconds after spawning, measured from the server's time.
            field.EndsAt = Time.time + Duration;
            NetworkServer.Spawn(instance);
            return field;
        }
    }
}
