/*
 * Cancels at most one incoming hit on a Synth body per Cooldown on the server, tracks continuous
 * airtime, and turns gameplay events into goal ids raised through SynthGoals.Reached.
 * SynthGuardBlock runs before HealthComponent.TakeDamage, marks the hit rejected and updates
 * SynthGuardState, whose FixedUpdate mirrors readiness as the Ready buff. The Register methods
 * create the buff, the unlockable defs and their locale text. Server achievement trackers either
 * listen to Reached for one goal id or count damage, deaths or SwapKill events per run, then call
 * Grant once.
 */
using RoR2;
using RoR2.Achievements;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using System;

namespace SynthSurvivor
{
    public static class SynthGuard
    {
        /// <summary>
        /// Seconds between guards: each block sets ReadyAt to Time.time plus this, so a block at
        /// 100 s leaves the guard down until 110 s.
        /// </summary>
        public const float Cooldown = 10f;
        /// <summary>
        /// Non-stacking buff that only displays readiness; SynthGuardBlock decides from ReadyAt,
        /// not from this buff.
        /// </summary>
        public static BuffDef Ready;

        public static void Register()
        {
            Ready = ScriptableObject.CreateInstance<BuffDef>(); Ready.name = "SynthKlingenwacht";
            Ready.canStack = false; Ready.isDebuff = false; Ready.buffColor = new Color(.85f, .78f, 1f);
            Ready.iconSprite = SynthIcons.Make(22);
            R2API.ContentAddition.AddBuffDef(Ready);
        }
    }

    /// <summary>
    /// Per-body state for the guard cooldown, the block streak and airtime; SynthGuardBlock adds it
    /// on the first guarded hit if the body lacks one.
    /// </summary>
    public sealed class SynthGuardState : MonoBehaviour
    {
        /// <summary>
        /// Time.time from which the next block is allowed; zero by default, so a fresh component
        /// starts ready.
        /// </summary>
        public float ReadyAt;
        /// <summary>
        /// Consecutive blocks with no damage taken in between; passing through 5 raises the Spiegel
        /// goal.
        /// </summary>
        public int Streak;
        /// <summary>
        /// Seconds spent continuously airborne while alive; reset to zero on any tick that is
        /// grounded, dead or without a motor.
        /// </summary>
        float air;
        /// <summary>
        /// Latches once the Flug goal is raised, so it fires once per component.
        /// </summary>
        bool flown;
        CharacterBody body;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            // The event is static and fires for all damage dealt on the server, so Hurt filters by
            // victim, and OnDestroy must unsubscribe or the handler outlives the component.
            GlobalEventManager.onServerDamageDealt += Hurt;
        }

        void OnDestroy() { GlobalEventManager.onServerDamageDealt -= Hurt; }

        void Hurt(DamageReport report)
        {
            // Rejected hits and zero damage are ignored, so blocks never reset the streak; block,
            // block, take damage, block leaves Streak at 1.
            if (report != null && report.victimBody == body && report.damageDealt > 0
                && report.damageInfo != null && !report.damageInfo.rejected) Streak = 0;
        }

        public void Blocked()
        {
            // Uses == so the goal is raised only when the streak reaches 5; a sixth block does
            // nothing until damage resets it.
            if (++Streak == 5) SynthGoals.Done(body, SynthGoals.Spiegel);
        }

        void FixedUpdate()
        {
            SynthTint.Use(body);
            // Airtime and buff sync run only on the server, the only place SynthGoals.Done raises
            // goals.
            if (!NetworkServer.active || !body) return;
            CharacterMotor motor = body.characterMotor;
            if (motor && !motor.isGrounded && body.healthComponent && body.healthComponent.alive)
            {
                // At a 0.02 s fixed step, 3000 airborne ticks in a row reach the 60 s threshold;
                // one grounded tick restarts the count.
                air += Time.fixedDeltaTime;
                if (!flown && air >= 60f)
                {
                    flown = true;
                    SynthGoals.Done(body, SynthGoals.Flug);
                }
            }
            else air = 0;
            // Keeps the buff in step with ReadyAt each tick: added once the cooldown ends, removed
            // while a block has pushed ReadyAt into the future.
            bool ready = Time.time >= ReadyAt, shown = body.HasBuff(SynthGuard.Ready);
            if (ready && !shown) body.AddBuff(SynthGuard.Ready);
            else if (!ready && shown) body.RemoveBuff(SynthGuard.Ready);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    public static class SynthGuardBlock
    {
        /// <summary>
        /// Always returns true so TakeDamage still runs; the guard works only by setting
        /// damageInfo.rejected beforehand.
        /// </summary>
        static bool Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Hits without an attacker object, with zero damage or already rejected never spend
            // the cooldown.
            if (!NetworkServer.active || __instance == null || damageInfo == null || damageInfo.rejected
                || damageInfo.damage <= 0 || !damageInfo.attacker) return true;
            CharacterBody body = __instance.body;
            if (!Plugin.IsSynth(body)) return true;
            SynthArsenal arsenal = body.GetComponent<SynthArsenal>();
            // An open Mirror parry window takes precedence: the guard leaves the hit to
            // SynthMirrorParry and keeps its cooldown.
            if (arsenal && Time.time < arsenal.ParryUntil) return true;
            if ((damageInfo.damageType.damageType & DamageType.BypassBlock) != 0
                || damageInfo.attacker == body.gameObject) return true;   // self-hurt stays pure
            SynthGuardState guard = body.GetComponent<SynthGuardState>() ?? body.gameObject.AddComponent<SynthGuardState>();
            // On cooldown the hit passes through untouched, so it can also reset the streak
            // through Hurt.
            if (Time.time < guard.ReadyAt) return true;
            // The cooldown starts before the buff is removed, so the next FixedUpdate sees ReadyAt
            // in the future and keeps the buff off.
            guard.ReadyAt = Time.time + SynthGuard.Cooldown;
            damageInfo.rejected = true;
            guard.Blocked();
            if (body.HasBuff(SynthGuard.Ready)) body.RemoveBuff(SynthGuard.Ready);
            // A zero damage position counts as unknown and falls back to the body centre; the
            // slash then appears 1.2 units from the core toward the hit.
            Vector3 from = damageInfo.position.sqrMagnitude > 0 ? damageInfo.position : body.corePosition;
            SynthVisuals.Impact(from);
            SynthAirSlash.Create(body.corePosition + (from - body.corePosition).normalized * 1.2f, 2.5f);
            Util.PlaySound("Play_merc_sword_impact", body.gameObject);
            return true;
        }
    }

    public static class SynthGoals
    {
        /// <summary>
        /// Each id serves both as the achievement identifier in the RegisterAchievement attributes
        /// below and as the suffix of the locale keys built by Text.
        /// </summary>
        public const string Meute = "EllaDorSynthMeute", Kaefig = "EllaDorSynthKaefig", Spiegel = "EllaDorSynthSpiegel",
            Schritt = "EllaDorSynthSchritt", Flug = "EllaDorSynthDauerflug", Gericht = "EllaDorSynthGericht";
        /// <summary>
        /// Raised only through Done with the body that earned the goal; subscribers filter by id
        /// and by their own player's body.
        /// </summary>
        public static event Action<CharacterBody, string> Reached;
        public const string Kreuz = "EllaDorSynthKreuz", Feral = "EllaDorSynthFeral";
        /// <summary>
        /// Not an achievement id: an event id that SynthKreuzServer counts, needing 30 within one
        /// run.
        /// </summary>
        public const string SwapKill = "SwapKill";
        public static void Done(CharacterBody body, string id)
        {
            // Does nothing on clients, for a destroyed body, or when no tracker is subscribed.
            if (NetworkServer.active && body && Reached != null) Reached(body, id);
        }

        static UnlockableDef Create(string id, string name, Sprite icon)
        {
            UnlockableDef def = ScriptableObject.CreateInstance<UnlockableDef>();
            // cachedName is the name the RegisterAchievement attributes refer to as the unlockable
            // reward, for example Skills.Synth.Klingenmeute.
            def.cachedName = id; def.nameToken = name; def.achievementIcon = icon;
            R2API.ContentAddition.AddUnlockableDef(def);
            return def;
        }

        static void Text(string id, string name, string description)
        {
            // Example: Spiegel gives "ACHIEVEMENT_ELLADORSYNTHSPIEGEL_NAME".
            string key = "ACHIEVEMENT_" + id.ToUpperInvariant();
            SynthLocale.Add(key + "_NAME", name);
            SynthLocale.Add(key + "_DESCRIPTION", description);
        }

        public static UnlockableDef KreuzUnlock, FeralUnlock;
        public static UnlockableDef MeuteUnlock, KaefigUnlock, SpiegelUnlock, SchrittUnlock, GerichtUnlock;
        /// <summary>
        /// Creates seven unlockables, each with a name token and an icon, then registers name and
        /// description text for eight goal ids.
        /// </summary>
        public static void Register()
        {
            MeuteUnlock = Create("Skills.Synth.Klingenmeute", "SYNTH_HUNTERS_NAME", SynthIcons.Make(16));
            KaefigUnlock = Create("Skills.Synth.Klingenkaefig", "SYNTH_BANISH_NAME", SynthIcons.Make(24));
            SpiegelUnlock = Create("Skills.Synth.Spiegelklinge", "SYNTH_MIRROR_NAME", SynthIcons.Make(19));
            SchrittUnlock = Create("Skills.Synth.Klingenschritt", "SYNTH_HAMMER_NAME", SynthIcons.Make(25));
            GerichtUnlock = Create("Skills.Synth.Klingengericht", "SYNTH_SPECIAL_NAME", SynthIcons.Make(3));
            KreuzUnlock = Create("Skills.Synth.Kreuzhieb", "SYNTH_SLASH_NAME", SynthIcons.Make(27));
            FeralUnlock = Create("Skills.Synth.Raubtierlauf", "SYNTH_AECHO_NAME", SynthIcons.Make(23));
            Text(Kreuz, "Synth: Platzwechsel", "Töte als Synth in einem Run 30 Gegner mit Klingentausch.");
            Text(Feral, "Synth: Weitgereist", "Lege als Synth in einem einzigen Run 5 Kilometer zurück.");
            Text(Meute, "Synth: Im Einklang", "Lande als Synth in einem Run 200 direkte Treffer mit Arkaner Impuls bei vollem Einklang (8 Stapel).");
            Text(Kaefig, "Synth: Bannbrecherin", "Töte als Synth 4 Gegner gleichzeitig mit dem Aufbrechen eines Bannkreises.");
            Text(Spiegel, "Synth: Unberührbar", "Lass als Synth die Klingenwacht 5-mal hintereinander einen Treffer abfangen, ohne dazwischen Schaden zu nehmen.");
            Text(Schritt, "Synth: Sternschnuppe", "Töte als Synth 5 Gegner mit einem einzigen Ansturm.");
            Text(Flug, "Synth: Schwerelos", "Bleibe als Synth 60 Sekunden am Stück in der Luft, ohne den Boden zu berühren.");
            Text(Gericht, "Synth: Tausend Schnitte", "Töte als Synth in einem Run 5 Bosse mit Tausend Klingen.");
        }
    }
    /// <summary>
    /// Base for trackers whose goal is decided entirely by game code: it grants on the first
    /// matching Reached event for this player's Synth body.
    /// </summary>
    public abstract class SynthEventServer : BaseServerAchievement
    {
        protected abstract string Goal { get; }
        bool granted;

        public override void OnInstall()
        {
            base.OnInstall();
            SynthGoals.Reached += On;
        }

        public override void OnUninstall()
        {
            SynthGoals.Reached -= On;
            base.OnUninstall();
        }

        void On(CharacterBody body, string id)
        {
            // IsCurrentBody ties the event to the player this tracker belongs to, so one player's
            // goal never grants another's.
            if (granted || id != Goal || !Plugin.IsSynth(body) || !IsCurrentBody(body)) return;
            granted = true; Grant();
        }
    }

    public sealed class SynthKaefigServer : SynthEventServer
    {
        protected override string Goal { get { return SynthGoals.Kaefig; } }
    }

    public sealed class SynthSpiegelServer : SynthEventServer
    {
        protected override string Goal { get { return SynthGoals.Spiegel; } }
    }

    public sealed class SynthSchrittServer : SynthEventServer
    {
        protected override string Goal { get { return SynthGoals.Schritt; } }
    }

    public sealed class SynthFlugServer : SynthEventServer
    {
        protected override string Goal { get { return SynthGoals.Flug; } }
    }

    /// <summary>
    /// Counts qualifying hits across a run; the count resets at each run start, but the granted
    /// latch does not.
    /// </summary>
    public sealed class SynthMeuteServer : BaseServerAchievement
    {
        int hits;
        bool granted;

        public override void OnInstall()
        {
            base.OnInstall();
            GlobalEventManager.onServerDamageDealt += Damage;
            Run.onRunStartGlobal += Reset;
        }

        public override void OnUninstall()
        {
            GlobalEventManager.onServerDamageDealt -= Damage;
            Run.onRunStartGlobal -= Reset;
            base.OnUninstall();
        }

        void Reset(Run run) { hits = 0; }

        void Damage(DamageReport report)
        {
            if (granted || report == null || !report.attackerBody || !IsCurrentBody(report.attackerBody)
                || !Plugin.IsSynth(report.attackerBody) || report.damageDealt <= 0
                || report.damageInfo == null || report.damageInfo.rejected) return;
            // Counts only hits whose inflictor carries a SynthShot that is neither echo nor sword,
            // and only while the attacker holds at least 8 Resonance stacks; a shot at 7 stacks
            // adds nothing.
            SynthShot shot = report.damageInfo.inflictor ? report.damageInfo.inflictor.GetComponent<SynthShot>() : null;
            if (!shot || shot.IsEcho || shot.IsSword || report.attackerBody.GetBuffCount(SynthArsenal.Resonance) < 8) return;
            // Pre-increment means the 200th qualifying hit grants.
            if (++hits >= 200) { granted = true; Grant(); }
        }
    }

    public sealed class SynthGerichtServer : BaseServerAchievement
    {
        int bosses;
        bool granted;

        public override void OnInstall()
        {
            base.OnInstall();
            GlobalEventManager.onCharacterDeathGlobal += Death;
            Run.onRunStartGlobal += Reset;
        }

        public override void OnUninstall()
        {
            GlobalEventManager.onCharacterDeathGlobal -= Death;
            Run.onRunStartGlobal -= Reset;
            base.OnUninstall();
        }

        void Reset(Run run) { bosses = 0; }

        void Death(DamageReport report)
        {
            if (granted || report == null || !report.attackerBody || !IsCurrentBody(report.attackerBody)
                || !Plugin.IsSynth(report.attackerBody) || !report.victimBody || report.damageInfo == null) return;
            if (!report.victimIsBoss && !report.victimIsChampion) return;
            SynthArsenal arsenal = report.attackerBody.GetComponent<SynthArsenal>();
            // Also requires the arsenal's Domain to be set and the killing blow to come from the
            // Special skill slot.
            if (!arsenal || !arsenal.Domain
                || report.damageInfo.damageType.damageSource != DamageSource.Special) return;
            if (++bosses >= 5) { granted = true; Grant(); }
        }
    }

    /// <summary>
    /// Each attribute pairs a goal id with an unlockable name and the server tracker type that
    /// decides when it is granted.
    /// </summary>
    [RegisterAchievement(SynthGoals.Meute, "Skills.Synth.Klingenmeute", null, 0, typeof(SynthMeuteServer))]
    public sealed class SynthMeuteAchievement : SynthAchievement { }

    [RegisterAchievement(SynthGoals.Kaefig, "Skills.Synth.Klingenkaefig", null, 0, typeof(SynthKaefigServer))]
    public sealed class SynthKaefigAchievement : SynthAchievement { }

    [RegisterAchievement(SynthGoals.Spiegel, "Skills.Synth.Spiegelklinge", null, 0, typeof(SynthSpiegelServer))]
    public sealed class SynthSpiegelAchievement : SynthAchievement { }

    [RegisterAchievement(SynthGoals.Schritt, "Skills.Synth.Klingenschritt", null, 0, typeof(SynthSchrittServer))]
    public sealed class SynthSchrittAchievement : SynthAchievement { }

    [RegisterAchievement(SynthGoals.Flug, "Skills.Synth.Schwertsurfen", null, 0, typeof(SynthFlugServer))]
    public sealed class SynthFlugAchievement : SynthAchievement { }

    [RegisterAchievement(SynthGoals.Gericht, "Skills.Synth.Klingengericht", null, 0, typeof(SynthGerichtServer))]
    public sealed class SynthGerichtAchievement : SynthAchievement { }
    /// <summary>
    /// Counts SwapKill events per run for this player's Synth and grants at 30, unlike
    /// SynthEventServer, which grants on a single event.
    /// </summary>
    public sealed class SynthKreuzServer : BaseServerAchievement
    {
        int kills;
        bool granted;

        public override void OnInstall()
        {
            base.OnInstall();
            SynthGoals.Reached += On;
            Run.onRunStartGlobal += Reset;
        }

        public override void OnUninstall()
        {
            SynthGoals.Reached -= On;
            Run.onRunStartGlobal -= Reset;
            base.OnUninstall();
        }

        void Reset(Run run) { kills = 0; }

        void On(CharacterBody body, string id)
        {
            if (granted || id != SynthGoals.SwapKill || !Plugin.IsSynth(body) || !IsCurrentBody(body)) return;
            if (++kills >= 30) { granted = true; Grant(); }
        }
    }
}
