/*
 * Records, per body, where that body's direct hits landed, pinned to each victim so the points
 * follow it, and later fires them back toward the body as damaging lines. Capture and FixedUpdate
 * run on the server only while the special skill is named "SYNTH_SPECIAL". Expired anchors are
 * pruned, and positions are republished at once when the count changes, or every 0.12 s while any
 * anchors exist. Publish shows the markers locally and sends RecallViewMessage so clients keep a
 * copy for Count. Clients call Request, which reaches Activate through RecallRequestMessage. The
 * skill def ties readiness to Count, and a Harmony postfix shows Count on the skill icon.
 */
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class SynthRecall : MonoBehaviour
    {
        /// <summary>
        /// When full, the oldest anchor is dropped. This value also caps the number of points kept
        /// from a view message.
        /// </summary>
        public const int Capacity = 8;
        public const float Lifetime = 6f;
        public const float DamageCoefficient = 1.5f;
        public const float Proc = 0.5f;
        /// <summary>
        /// Local is the hit point in the victim's local space. Position follows the victim while it
        /// exists and otherwise keeps returning the last known point.
        /// </summary>
        private sealed class Anchor
        {
            public Transform Target;
            public Vector3 Local;
            public Vector3 Last;
            public float Until;
            public bool Crit;
            public Vector3 Position { get { if (Target) Last = Target.TransformPoint(Local); return Last; } }
        }
        private CharacterBody body;
        private float nextSync;
        private readonly List<Anchor> anchors = new List<Anchor>();
        private readonly List<GameObject> markers = new List<GameObject>();
        /// <summary>
        /// The client-side copy of the last view message, used by Count when not running as server.
        /// </summary>
        private Vector3[] remote = new Vector3[0];
        public int Count { get { return NetworkServer.active ? anchors.Count : remote.Length; } }
        private void Awake() { body = GetComponent<CharacterBody>(); }
        private bool Equipped { get { return body && body.skillLocator && body.skillLocator.special && body.skillLocator.special.skillDef && body.skillLocator.special.skillDef.skillName == "SYNTH_SPECIAL"; } }
        public void Capture(DamageReport report)
        {
            // Hits that are part of a proc chain and damage-over-time ticks never create anchors.
            if (report.damageInfo.procChainMask.mask != 0 || report.damageInfo.dotIndex != DotController.DotIndex.None) return;
            // Special-source damage is excluded too, which keeps the recall strikes from creating
            // anchors of their own.
            if (!NetworkServer.active || !Equipped || report.damageInfo.damageType.damageSource == DamageSource.Special || !report.victimBody || report.attackerTeamIndex == report.victimTeamIndex) return;
            Prune();
            Transform target = report.victimBody.transform;
            Vector3 point = report.damageInfo.position;
            // A near-zero hit position is treated as missing, and the victim's core position is
            // used instead.
            if (point.sqrMagnitude < 0.001f) point = report.victimBody.corePosition;
            // New anchors are appended, so index 0 is always the oldest.
            if (anchors.Count == Capacity) anchors.RemoveAt(0);
            anchors.Add(new Anchor { Target = target, Local = target.InverseTransformPoint(point), Last = point, Until = Time.time + Lifetime, Crit = report.damageInfo.crit });
            Publish(false);
        }
        /// <summary>
        /// Removes from back to front so removing an entry does not shift indices that are still to
        /// be checked.
        /// </summary>
        private void Prune() { for (int i = anchors.Count - 1; i >= 0; i--) if (anchors[i].Until <= Time.time) anchors.RemoveAt(i); }
        private void FixedUpdate()
        {
            SynthTint.Use(body);
            if (!NetworkServer.active) return;
            int old = anchors.Count;
            Prune();
            if (!Equipped && anchors.Count > 0) anchors.Clear();
            // Resending every 0.12 s while anchors exist keeps client markers following moving
            // victims.
            if (old != anchors.Count || (anchors.Count > 0 && Time.time >= nextSync)) { nextSync = Time.time + 0.12f; Publish(false); }
        }
        private Vector3[] Points()
        {
            Vector3[] points = new Vector3[anchors.Count];
            for (int i = 0; i < points.Length; i++) points[i] = anchors[i].Position;
            return points;
        }
        private void Publish(bool returning)
        {
            // Applies the points locally first so the host sees them, then sends to clients only
            // if the body has a valid network id.
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            Vector3[] points = Points();
            Receive(points, returning);
            if (identity && identity.netId != NetworkInstanceId.Invalid)
                new RecallViewMessage { BodyId = identity.netId, Points = points, Returning = returning }.Send(NetworkDestination.Clients);
        }
        /// <summary>
        /// On the server this runs Activate directly; on a client it sends a request, and the
        /// server checks again.
        /// </summary>
        public void Request(bool ambush) { if (NetworkServer.active) Activate(ambush); else { NetworkIdentity identity = GetComponent<NetworkIdentity>(); if (identity) new RecallRequestMessage { BodyId = identity.netId, Ambush = ambush }.Send(NetworkDestination.Server); } }
        public void Activate(bool ambush)
        {
            if (!NetworkServer.active || !Equipped) return;
            Prune();
            if (anchors.Count == 0) return;
            // Copied before clearing, because the strikes run after the list is emptied.
            Anchor[] marked = anchors.ToArray();
            // First sends the points as returning bolts, then an empty list so the markers hide.
            Publish(true);
            anchors.Clear();
            Publish(false);
            // Each strike runs from its anchor to the body's current core and keeps the crit flag
            // of the original hit.
            foreach (Anchor mark in marked) Strike(mark.Position, body.corePosition, mark.Crit, ambush);
        }
        /// <summary>
        /// Cuts the line at the first terrain hit, gathers hurtboxes in a 0.25 m capsule, and
        /// damages each enemy health component once. An enemy is hit only if no terrain lies
        /// between the start point and its hurtbox.
        /// </summary>
        private void Strike(Vector3 start, Vector3 end, bool crit, bool ambush)
        {
            Vector3 delta = end - start;
            float length = delta.magnitude;
            // No strike when the anchor is within 0.01 m of the body.
            if (length < 0.01f) return;
            Vector3 direction = delta / length;
            RaycastHit hit;
            if (Physics.Raycast(start, direction, out hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) end = hit.point;
            HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapCapsule(start, end, 0.25f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox target = collider.GetComponent<HurtBox>();
                if (!target || !target.healthComponent || target.healthComponent.gameObject == gameObject || target.teamIndex == body.teamComponent.teamIndex || !target.healthComponent.alive || !victims.Add(target.healthComponent)) continue;
                if (Physics.Linecast(start, target.transform.position, out hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                BulletAttack arrow = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = start,
                    aimVector = direction,
                    damage = body.damage * DamageCoefficient,
                    procCoefficient = Proc,
                    isCrit = crit,
                    falloffModel = BulletAttack.FalloffModel.None,
                    damageType = new DamageTypeCombo { damageSource = DamageSource.Special },
                    stopperMask = LayerIndex.world.mask
                };
                // The ambush variant adds Plugin.AmbushDamage to the attack.
                if (ambush) R2API.DamageAPI.AddModdedDamageType(arrow, Plugin.AmbushDamage);
                BulletAttack.BulletHit impact = new BulletAttack.BulletHit { ray = new Ray(start, direction), point = collider.ClosestPoint(start), collider = collider, hitHurtBox = target, hurtBox = target, entityObject = target.healthComponent.gameObject, damageModifier = HurtBox.DamageModifier.Normal, surfaceNormal = -direction, distance = Vector3.Distance(start, target.transform.position) };
                arrow.hitCallback(arrow, ref impact);
            }
        }
        /// <summary>
        /// A returning view only launches flying bolts toward the body and leaves the markers
        /// alone. Otherwise the points replace remote and are shown by a marker pool that grows but
        /// never shrinks; extra markers are hidden.
        /// </summary>
        public void Receive(Vector3[] points, bool returning)
        {
            if (returning) { foreach (Vector3 point in points) SynthReturningBolt.Create(point, body ? body.corePosition : transform.position); return; }
            remote = points;
            while (markers.Count < points.Length) { GameObject marker = new GameObject("SynthShadowBolt"); SynthGeometry.Bolt(marker.transform, false, false); marker.transform.localScale = Vector3.one * 0.30f; foreach (Renderer renderer in marker.GetComponentsInChildren<Renderer>()) renderer.sharedMaterial = SynthGeometry.Glow; markers.Add(marker); }
            for (int i = 0; i < markers.Count; i++) { markers[i].SetActive(i < points.Length); if (i < points.Length) { markers[i].transform.position = points[i]; markers[i].transform.rotation = Quaternion.LookRotation(Vector3.up); } }
        }
        /// <summary>
        /// Markers are separate, unparented objects, so they must be destroyed here along with this
        /// component.
        /// </summary>
        private void OnDestroy() { foreach (GameObject marker in markers) if (marker) Destroy(marker); }
    }
    public sealed class SynthReturningBolt : MonoBehaviour
    {
        private Vector3 start, end;
        private float began, length;
        /// <summary>
        /// Flight time is distance / 120, clamped to [0.15, 0.55] s. 30 m takes 0.25 s, 6 m is
        /// raised to 0.15 s, and 120 m is capped at 0.55 s.
        /// </summary>
        public static void Create(Vector3 from, Vector3 to) { GameObject marker = new GameObject("SynthReturningShadow"); SynthGeometry.Bolt(marker.transform, false, true); marker.transform.localScale = Vector3.one * 0.7f; SynthReturningBolt bolt = marker.AddComponent<SynthReturningBolt>(); bolt.start = from; bolt.end = to; bolt.began = Time.time; bolt.length = Mathf.Clamp(Vector3.Distance(from, to) / 120f, 0.15f, 0.55f); marker.transform.position = from; if ((to - from).sqrMagnitude > 0.001f) marker.transform.rotation = Quaternion.LookRotation(to - from); SynthTint.Apply(marker); }
        /// <summary>
        /// Lerp clamps at the end point, and the object is removed once the flight completes.
        /// </summary>
        private void Update() { float f = (Time.time - began) / length; transform.position = Vector3.Lerp(start, end, f); if (f >= 1f) Destroy(gameObject); }
    }
    public sealed class RecallRequestMessage : INetMessage, ISerializableObject
    {
        public NetworkInstanceId BodyId;
        public bool Ambush;
        /// <summary>
        /// The write order must match the read order in Deserialize.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(BodyId); w.Write(Ambush); }
        public void Deserialize(NetworkReader r) { BodyId = r.ReadNetworkId(); Ambush = r.ReadBoolean(); }
        /// <summary>
        /// Ignored off the server, and also when the object or its SynthRecall cannot be found.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) return; GameObject body = Util.FindNetworkObject(BodyId); SynthRecall recall = body ? body.GetComponent<SynthRecall>() : null; if (recall) recall.Activate(Ambush); }
    }
    public sealed class RecallViewMessage : INetMessage, ISerializableObject
    {
        public NetworkInstanceId BodyId;
        public bool Returning;
        public Vector3[] Points;
        /// <summary>
        /// The count is written as a single byte. Publish never sends more than Capacity points.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(BodyId); w.Write(Returning); w.Write((byte)Points.Length); foreach (Vector3 point in Points) w.Write(point); }
        /// <summary>
        /// Every written point is read to consume the stream, but only the first Capacity are kept:
        /// a count of 10 keeps 8.
        /// </summary>
        public void Deserialize(NetworkReader r) { BodyId = r.ReadNetworkId(); Returning = r.ReadBoolean(); int count = r.ReadByte(); Points = new Vector3[Mathf.Min(count, SynthRecall.Capacity)]; for (int i = 0; i < count; i++) { Vector3 point = r.ReadVector3(); if (i < Points.Length) Points[i] = point; } }
        /// <summary>
        /// Only clients apply this, because the host already updated itself inside Publish.
        /// </summary>
        public void OnReceived() { if (NetworkServer.active) return; GameObject body = Util.FindNetworkObject(BodyId); SynthRecall recall = body ? body.GetComponent<SynthRecall>() : null; if (recall) recall.Receive(Points, Returning); }
    }
    public sealed class SynthRecallSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// The skill is ready only when at least one anchor exists and the base checks also pass.
        /// </summary>
        public override bool IsReady(GenericSkill skill) { SynthRecall recall = skill.characterBody ? skill.characterBody.GetComponent<SynthRecall>() : null; return recall && recall.Count > 0 && base.IsReady(skill); }
    }
    [HarmonyLib.HarmonyPatch(typeof(RoR2.UI.SkillIcon), "LateUpdate")]
    public static class SynthRecallCounter
    {
        /// <summary>
        /// Runs after each SkillIcon LateUpdate. For this special on a Synth body, it replaces the
        /// stock text with the anchor count and shows it only when stock and count are both above
        /// zero.
        /// </summary>
        private static void Postfix(RoR2.UI.SkillIcon __instance)
        {
            GenericSkill skill = __instance.targetSkill;
            if (!skill || !skill.skillDef || skill.skillDef.skillName != "SYNTH_SPECIAL" || !Plugin.IsSynth(skill.characterBody) || !__instance.stockText) return;
            SynthRecall recall = skill.characterBody.GetComponent<SynthRecall>();
            __instance.stockText.gameObject.SetActive(skill.stock > 0 && recall && recall.Count > 0);
            if (recall) __instance.stockText.text = recall.Count.ToString();
        }
    }
}
