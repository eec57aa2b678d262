/*
 * Implements a placed cloaking field: its charge-and-aim state, the networked field, per-body
 * cloak handling, and a no-hit timer that unlocks the skill. TarnfeldCast aims and previews a ring
 * while the key is held, then calls SynthVeil.Spawn on the server when it exits. SynthVeilField
 * draws a sphere and rim on every machine. On the server it touches same-team bodies in range
 * every .05 s, and each touched body gets a SynthVeilRecipient that keeps a cloak buff while
 * touches continue. SynthNoHitProgress counts unbroken undamaged Synth time per user, and the
 * server achievement grants the unlock once that time is complete.
 */
using R2API;
using R2API.ContentManagement;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    public sealed class TarnfeldCast : SynthCast
    {
        private Vector3 target;
        private LineRenderer preview;

        /// <summary>
        /// The preview ring object is owned by this state and destroyed in OnExit.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            target = SynthArsenal.Target(characterBody);
            control.Animate("StarAim", 5f);
            Gesture("PalmBlastPrep", "FireGauntlet.playbackRate", .35f);
            preview = new GameObject("SynthVeilPreview").AddComponent<LineRenderer>();
            preview.positionCount = 65; preview.startWidth = preview.endWidth = .07f;
            preview.sharedMaterial = SynthVisuals.Glow;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            target = SynthArsenal.Target(characterBody);
            float r = SynthVeil.BaseRadius * arsenal.RadiusMultiplier;
            // 65 points at π/32 steps cover 0 to 2π, so the last point closes the 64-segment ring.
            for (int i = 0; i < 65; i++) { float a = i*Mathf.PI/32f; preview.SetPosition(i, target + new Vector3(Mathf.Cos(a)*r, .08f, Mathf.Sin(a)*r)); }
            // The state ends when the key is released after .15 s, or after 5 s even if the key is
            // still held.
            if (isAuthority && fixedAge > .15f && (!inputBank.skill4.down || fixedAge >= 5f)) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // Exiting before .15 s, for example by interruption, spawns no field. The target is
            // the one aimed on the last FixedUpdate.
            if (NetworkServer.active && fixedAge >= .15f) SynthVeil.Spawn(characterBody, target);
            if (preview) Destroy(preview.gameObject);
            control.Animate("StarRelease", .7f); Gesture("PalmBlastFinish", "FireGauntlet.playbackRate", .5f);
            base.OnExit();
        }
    }

    public sealed class SynthVeilField : NetworkBehaviour
    {
        /// <summary>
        /// EndsAt is an absolute time on the local clock.
        /// </summary>
        public float Radius = SynthVeil.BaseRadius, EndsAt; public TeamIndex Team; public int Palette;
        private float nextTick; private Transform shell; private LineRenderer rim;
        private static Material mist, voidDome; private static bool domeTried;

        /// <summary>
        /// The remaining lifetime is sent instead of EndsAt, because Time.time differs between
        /// machines. The receiver adds it to its own clock.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        { writer.Write(Radius); writer.Write((int)Team); writer.Write(Mathf.Max(0f, EndsAt-Time.time)); writer.Write(Palette); return true; }
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // Received values are clamped: radius 8–13.2, remaining time 0–10 s, palette 0–5.
            Radius = Mathf.Clamp(reader.ReadSingle(), 8f, 13.2f); Team = (TeamIndex)(sbyte)reader.ReadInt32();
            EndsAt = Time.time + Mathf.Clamp(reader.ReadSingle(), 0f, 10f); Palette = Mathf.Clamp(reader.ReadInt32(), 0, 5);
        }
        private void Start()
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Sphere); s.name = "VioletVeilBubble";
            s.transform.SetParent(transform, false);
            // The sphere's collider is removed so the bubble is visual only.
            var col = s.GetComponent<Collider>(); if (col) { col.enabled = false; Destroy(col); }
            // The mist material is static and built once from a temporary sprite renderer's
            // default material, then shared by every field.
            if (!mist)
            {
                var src = new GameObject("SynthVeilMaterialSource");
                var sprite = src.AddComponent<SpriteRenderer>();
                mist = new Material(sprite.sharedMaterial); mist.mainTexture = Texture2D.whiteTexture;
                Destroy(src);
                mist.name = "SynthVeilTransparent"; mist.color = new Color(.52f,.30f,.9f,.065f);
            }
            var r = s.GetComponent<MeshRenderer>(); var dome = VoidDome();
            // The recoloured dome material is used when it could be loaded; otherwise the mist
            // material is used.
            r.sharedMaterial = dome ? dome : mist; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            shell = s.transform;
            rim = gameObject.AddComponent<LineRenderer>(); rim.sharedMaterial = SynthVisuals.Glow;
            rim.positionCount = 97; rim.startWidth = rim.endWidth = .06f;
            SynthTint.Apply(gameObject, Palette);
        }
        public static Material DomeMaterial() { return VoidDome(); }
        // Borrow only loaded renderer state from vanilla's Void Fields.
        private static Material VoidDome()
        {
            // Loading is attempted once per process. A failed attempt caches null, and later calls
            // return it without retrying.
            if (domeTried) return voidDome; domeTried = true;
            // Exact current ID; the old Interactables path is retained as fallback.
            foreach (var path in new[] { "RoR2/Base/NullSafeWard/NullSafeWard.prefab", "RoR2/Base/Interactables/NullSafeWard/NullSafeWard.prefab" })
            {
                try
                {
                    // The paths are tried in order. The first prefab with an "IndicatorSphere"
                    // renderer that has a material wins, and exceptions are logged before the next
                    // path is tried.
                    var prefab = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion(); if (!prefab) continue;
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                        if (r.name == "IndicatorSphere" && r.sharedMaterial)
                        {
                            voidDome = new Material(r.sharedMaterial); voidDome.name = "SynthVeilVoidDome";
                            if (voidDome.HasProperty("_TintColor"))
                            { var c = voidDome.GetColor("_TintColor"); float m = Mathf.Max(.01f, Mathf.Max(c.r, Mathf.Max(c.g, c.b))); voidDome.SetColor("_TintColor", new Color(.72f*m, .32f*m, 1f*m, c.a)); }
                            return voidDome;
                        }
                }
                catch (System.Exception ex) { Debug.LogWarning("[Synth] Void dome " + path + ": " + ex.Message); }
            }
            return voidDome;
        }
        private void Update()
        {
            // A primitive sphere is one unit across, so scaling by twice the radius makes it fill
            // the radius.
            if (shell) shell.localScale = Vector3.one * (Radius * 2f);
            // 97 points at π/48 steps close a 96-segment ring at the field's current position.
            if (rim) for (int i=0;i<97;i++){ float a=i*Mathf.PI/48f; rim.SetPosition(i, transform.position + new Vector3(Mathf.Cos(a)*Radius,.08f,Mathf.Sin(a)*Radius)); }
        }
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // Only the server ends the field, by destroying it across the network once its time
            // runs out.
            if (Time.time >= EndsAt) { NetworkServer.Destroy(gameObject); return; }
            // nextTick starts at zero, so the first server FixedUpdate ticks at once, and later
            // ticks are at least .05 s apart.
            if (Time.time < nextTick) return; nextTick = Time.time + .05f;
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                // Membership is a sphere around the field centre tested against each body's core
                // position, and only bodies on the field's team count.
                if (!b || !b.healthComponent || !b.healthComponent.alive || !b.teamComponent || b.teamComponent.teamIndex != Team || (b.corePosition - transform.position).sqrMagnitude > Radius*Radius) continue;
                // The recipient is added on first touch and then reused.
                var r = b.GetComponent<SynthVeilRecipient>(); if (!r) r = b.gameObject.AddComponent<SynthVeilRecipient>();
                r.Touch();
            }
        }
    }

    public sealed class SynthVeilRecipient : MonoBehaviour
    {
        private CharacterBody body;
        /// <summary>
        /// until is when the cover ends without further touches; lockedUntil blocks re-cloaking
        /// after an attack.
        /// </summary>
        private float until, lockedUntil;
        /// <summary>
        /// Tracks whether this component added the cloak, so it never removes a cloak that came
        /// from elsewhere.
        /// </summary>
        private bool ownsCloak;
        private void Awake() { body = GetComponent<CharacterBody>(); body.onSkillActivatedServer += Attack; }
        public void Touch() { if (!NetworkServer.active) return; until = Time.time + SynthVeil.Linger; Refresh(); }
        private void Attack(GenericSkill skill)
        {
            // A combat skill used while still covered breaks the cloak for AttackLock seconds.
            // Skills used after the cover has run out change nothing.
            if (!NetworkServer.active || !skill || !skill.skillDef || !skill.skillDef.isCombatSkill || Time.time > until) return;
            lockedUntil = Time.time + SynthVeil.AttackLock; RemoveCloak();
        }
        private void Refresh()
        {
            if (!NetworkServer.active) return;
            if (!body || !body.healthComponent || !body.healthComponent.alive || Time.time >= until || Time.time < lockedUntil) { RemoveCloak(); return; }
            // If something else removed the buff, ownership is dropped so the next line adds it
            // again.
            if (ownsCloak && !body.HasBuff(RoR2Content.Buffs.Cloak)) ownsCloak = false;
            if (!ownsCloak) { body.AddBuff(RoR2Content.Buffs.Cloak); ownsCloak = true; }
        }
        /// <summary>
        /// Refresh runs every physics step, so the cloak drops as soon as cover ends or a lock
        /// starts.
        /// </summary>
        private void FixedUpdate() { SynthTint.Use(body); Refresh(); }
        private void RemoveCloak()
        {
            if (!ownsCloak) return;
            ownsCloak = false;
            if (NetworkServer.active && body && body.HasBuff(RoR2Content.Buffs.Cloak))
                body.RemoveBuff(RoR2Content.Buffs.Cloak);
        }
        private void OnDestroy()
        {
            // Unhooks the skill event and gives back any cloak this component added.
            if (body) body.onSkillActivatedServer -= Attack;
            RemoveCloak();
        }
    }

    public sealed class SynthNoHitWindow
    {
        public const float Required = 300f;
        public float Seconds { get; private set; }
        public bool Complete { get { return Seconds >= Required; } }
        public void Advance(bool mission, bool livingSynth, float delta)
        {
            if (!mission || !livingSynth) { Reset(); return; }
            // Time only adds up to Required (300 s), and a negative delta adds nothing.
            Seconds = Mathf.Min(Required, Seconds + Mathf.Max(0f, delta));
        }
        public void Reset() { Seconds = 0f; }
    }

    public static class SynthVeilUnlock
    {
        public const string Achievement = "EllaDorSynthCantSeeMe", Reward = "Skills.Synth.Tarnfeld";
        /// <summary>
        /// The achievement's name and description tokens are built from its identifier in upper
        /// case.
        /// </summary>
        public static void Register()
        {
            SynthVeil.Unlock = ScriptableObject.CreateInstance<UnlockableDef>();
            SynthVeil.Unlock.cachedName = Reward; SynthVeil.Unlock.nameToken = "SYNTH_VEIL_NAME";
            SynthVeil.Unlock.achievementIcon = SynthVeil.Icon; ContentAddition.AddUnlockableDef(SynthVeil.Unlock);
            SynthLocale.Add("ACHIEVEMENT_" + Achievement.ToUpperInvariant() + "_NAME", "Synth: Can't see me, can't hit me");
            SynthLocale.Add("ACHIEVEMENT_" + Achievement.ToUpperInvariant() + "_DESCRIPTION", "Bleibe als Synth in einem normalen Run 5 Minuten am Stück ohne erlittenen Treffer. Angenommene Schadensereignisse gegen Leben, Schild oder Barriere setzen die Zeit zurück. Hub-Zeit und Pause zählen nicht.");
        }
    }

    public sealed class SynthNoHitProgress : MonoBehaviour
    {
        public readonly SynthNoHitWindow Window = new SynthNoHitWindow();
        private NetworkUser user;
        private Run run;
        /// <summary>
        /// Global events are hooked here and unhooked in OnDestroy.
        /// </summary>
        private void Awake() { user = GetComponent<NetworkUser>(); GlobalEventManager.onServerDamageDealt += Damaged; GlobalEventManager.onCharacterDeathGlobal += Death; }
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // A new run starts the count again from zero.
            var current = Run.instance; if (current != run) { run = current; Window.Reset(); }
            if (!SynthUnlocks.MissionActive) { Window.Reset(); return; }
            // With no current body, the time is kept but does not advance.
            var body = user ? user.GetCurrentBody() : null; if (!body) return;
            // A dead body or a non-Synth body resets the time through Advance.
            Window.Advance(true, Plugin.IsSynth(body) && body.healthComponent && body.healthComponent.alive, Time.fixedDeltaTime);
        }
        private void Damaged(DamageReport report)
        {
            // Only accepted damage above zero to this user's current body resets the time.
            if (!NetworkServer.active || !user || report == null || !report.victimBody || report.victimBody != user.GetCurrentBody() || report.damageInfo == null || report.damageInfo.rejected || report.damageInfo.damage <= 0f) return;
            Window.Reset();
        }
        private void Death(DamageReport report) { if (user && report.victimBody == user.GetCurrentBody()) Window.Reset(); }
        private void OnDestroy() { GlobalEventManager.onServerDamageDealt -= Damaged; GlobalEventManager.onCharacterDeathGlobal -= Death; }
    }

    /// <summary>
    /// Links the achievement to the unlock reward and to the server-side tracker class below.
    /// </summary>
    [RegisterAchievement(SynthVeilUnlock.Achievement, SynthVeilUnlock.Reward, null, 0u, typeof(SynthVeilAchievementServer))]
    public sealed class SynthVeilAchievement : SynthAchievement { }

    public sealed class SynthVeilAchievementServer : RoR2.Achievements.BaseServerAchievement
    {
        private SynthNoHitProgress progress;
        private bool granted;
        public override void OnInstall()
        {
            base.OnInstall();
            var user = serverAchievementTracker.networkUser;
            // Uses the user's existing progress component, or adds one, so there is a single
            // counter per user.
            progress = user.GetComponent<SynthNoHitProgress>(); if (!progress) progress = user.gameObject.AddComponent<SynthNoHitProgress>();
            RoR2Application.onFixedUpdate += Check;
        }
        public override void OnUninstall() { RoR2Application.onFixedUpdate -= Check; base.OnUninstall(); }
        private void Check()
        {
            var body = GetCurrentBody();
            // granted stops a second Grant from this tracker, and the body must still be a living
            // Synth at the moment of the check.
            if (!granted && SynthUnlocks.MissionActive && progress && progress.Window.Complete && Plugin.IsSynth(body) && body.healthComponent && body.healthComponent.alive && IsCurrentBody(body)) { granted = true; Grant(); }
        }
    }
}
