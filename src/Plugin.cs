/*
 * Registers the Synth survivor and all its content when the plugin loads. It reserves damage
 * types, builds icons, registers helper systems and network messages, and builds the character
 * body, skill families, display model and bolt projectiles. Awake runs this in an order that
 * matters: icons, unlocks and entity states must exist before BuildBody reads them. The cloned
 * body comes from the Seeker prefab with foreign components stripped and three extra state
 * machines spliced into its NetworkStateMachine. Harmony patches and the server damage hook are
 * installed at the end and removed again in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using EntityStates.Seeker;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SynthSurvivor
{
    [BepInPlugin("com.ellador.synth", "Synth", "1.1.0")]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake, so other code can reach the plugin's Config and Logger through
        /// it.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Filled by BuildBody and BuildProjectiles during Awake; these fields stay null until
        /// Awake has reached those calls.
        /// </summary>
        public static GameObject BodyPrefab, DisplayPrefab, Bolt, VolleyBolt, HeavyBolt;
        public static readonly Color Burgundy = new Color(0.35f, 0.14f, 0.57f);
        public static readonly Color Accent = new Color(0.61f, 0.37f, 0.84f);
        public static SurvivorDef Survivor;
        public static Sprite PrimaryIcon, SecondaryIcon, UtilityIcon, SpecialIcon, BoltIcon, PinIcon, PassiveIcon;
        /// <summary>
        /// Reserved at the start of Awake, before any projectile or skill that could tag damage
        /// with them is built.
        /// </summary>
        public static DamageAPI.ModdedDamageType AmbushDamage, PinDamage, DisengageDamage;
        public static BuffDef BarrierFlash;
        /// <summary>
        /// Covers public, private, instance and static members, so the reflection calls below can
        /// reach private engine fields such as GenericSkill._skillFamily and
        /// NetworkStateMachine.stateMachines.
        /// </summary>
        public const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches this plugin applied.
        /// </summary>
        Harmony harmony;

        void Awake()
        {
            Instance = this;
            // Config is loaded before Options, so the options menu is built over values that
            // already exist.
            FeralTune.Load(Config);
            // Risk of Options is only a soft dependency, so its menu is set up only when the
            // plugin is actually loaded; without it the config values still apply.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) FeralTune.Options();
            try
            {
                AmbushDamage = DamageAPI.ReserveDamageType();
                PinDamage = DamageAPI.ReserveDamageType();
                DisengageDamage = DamageAPI.ReserveDamageType();
                // Icons 0 to 6 are made here because BuildBody reads PassiveIcon and SpecialIcon
                // when it builds the skill families.
                PrimaryIcon = SynthIcons.Make(0);
                SecondaryIcon = SynthIcons.Make(1);
                UtilityIcon = SynthIcons.Make(2);
                SpecialIcon = SynthIcons.Make(3);
                BoltIcon = SynthIcons.Make(4);
                PinIcon = SynthIcons.Make(5);
                PassiveIcon = SynthIcons.Make(6);
                SynthArsenal.Register();
                SynthMomentum.Register();
                SynthFeral.Register();
                SynthGuard.Register();
                // SynthGoals, SynthVeil and the other registries run before BuildBody, which reads
                // their unlock fields (MeuteUnlock, SynthVeil.Unlock and more) when it builds the
                // skill variants.
                SynthGoals.Register();
                SynthSkins.RegisterUnlocks();
                SynthVeil.Register();
                // Deferred to RoR2Application.onLoad, so it runs after the game's catalogs have
                // loaded rather than during Awake.
                RoR2Application.onLoad += SynthFireball.LoadTiming;
                NetworkingAPI.RegisterMessageType<RecallRequestMessage>();
                NetworkingAPI.RegisterMessageType<RecallViewMessage>();
                // Entity states are registered before any SkillDef points at them through
                // activationState.
                RegisterStates();
                SynthArsenal.RegisterStates();
                BuildBody();
                BuildProjectiles();
                SynthArsenal.BuildProjectiles();
                // Unsubscribed in OnDestroy; without that, a reloaded plugin would leave a second
                // handler attached.
                GlobalEventManager.onServerDamageDealt += SynthArsenal.Damage;
                harmony = new Harmony("com.ellador.synth");
                harmony.PatchAll(typeof(SynthSurfMotor));
                harmony.PatchAll(typeof(SynthStandStill));
                harmony.PatchAll(typeof(SynthSurfStock));
                harmony.PatchAll(typeof(SynthMirrorParry));
                harmony.PatchAll(typeof(SynthVoidOverlay));
                harmony.PatchAll(typeof(SynthSurfLock));
                // The guard patch class is looked up by its full name in the assembly that holds
                // SynthGuardState, not through a typeof reference.
                harmony.PatchAll(typeof(SynthGuardState).Assembly.GetType("SynthSurvivor.SynthGuardBlock"));
                Logger.LogInfo("Synth 0.2.6: human casting hands, arcane projectiles and floating swords registered.");
            }
            catch (Exception ex) { Logger.LogError(ex); throw; }
        }
        void OnDestroy()
        {
            HunterKit.Cleanup();
            GlobalEventManager.onServerDamageDealt -= SynthArsenal.Damage;
            if (harmony != null) harmony.UnpatchSelf();
        }
        static void RegisterStates()
        {
            ContentAddition.AddEntityState<SynthDab>(out _);
            ContentAddition.AddEntityState<PrimaryBolt>(out _);
            ContentAddition.AddEntityState<TwinVolley>(out _);
            ContentAddition.AddEntityState<Dive>(out _);
            ContentAddition.AddEntityState<Recall>(out _);
            ContentAddition.AddEntityState<NightBolt>(out _);
            ContentAddition.AddEntityState<Impale>(out _);
            ContentAddition.AddEntityState<Arrowstorm>(out _);
            ContentAddition.AddEntityState<Disengage>(out _);
            ContentAddition.AddEntityState<HunterHook>(out _);
            ContentAddition.AddEntityState<WildHunt>(out _);
        }

        static void Text(string token, string title, string description)
        {
            SynthLocale.Add(token + "_NAME", title); SynthLocale.Add(token + "_DESC", description);
        }

        /// <summary>
        /// Builds and registers one SkillDef, choosing its subclass and flags by token. For
        /// example, SYNTH_HUNTERS gets a SynthSwordSkillDef with priority Any; its cooldown starts
        /// on use, because it is not in the end-of-skill list. SYNTH_SURF gets a plain SkillDef;
        /// its cooldown begins when the skill ends, and it neither counts as combat nor cancels
        /// sprinting. The machine argument must match a state machine customName on the body, such
        /// as Weapon, Body, SynthBlades, SynthStars or SynthSurf.
        /// </summary>
        static SkillDef Skill<T>(string token, string title, string description, Sprite icon, float recharge, int stock, bool press, string machine = "Weapon") where T : EntityState
        {
            // Primary-type tokens get custom SkillDef subclasses; every token not named here falls
            // through to the plain SkillDef.
            SkillDef def = token == "SYNTH_PRIMARY" || token == "SYNTH_SWORDS"
                ? ScriptableObject.CreateInstance<SynthPrimarySkillDef>()
                : token == "SYNTH_HUNTERS"
                ? ScriptableObject.CreateInstance<SynthSwordSkillDef>()
                : token == "SYNTH_SWAP"
                ? ScriptableObject.CreateInstance<SynthSwapSkillDef>()
                : ScriptableObject.CreateInstance<SkillDef>();
            // The name and description tokens come from the token plus _NAME and _DESC, the same
            // keys Text writes, so both must use the same token.
            def.name = def.skillName = token; def.skillNameToken = token + "_NAME"; def.skillDescriptionToken = token + "_DESC";
            Text(token, title, description); def.icon = icon; def.activationState = new SerializableEntityStateType(typeof(T)); def.activationStateMachineName = machine;
            // Only the basic attacks can be interrupted by anything; every other skill uses
            // PrioritySkill.
            def.interruptPriority = token == "SYNTH_PRIMARY" || token == "SYNTH_HUNTERS" || token == "SYNTH_SLASH" ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
            // Each use spends one charge and each recharge restores one, and the stock is refilled
            // whenever the skill is assigned to a slot.
            def.baseMaxStock = stock; def.baseRechargeInterval = recharge; def.rechargeStock = 1; def.requiredStock = 1; def.stockToConsume = 1; def.fullRestockOnAssign = true;
            // For these tokens, using a charge restarts the recharge timer of the next one.
            def.resetCooldownTimerOnUse = token == "SYNTH_BOLT" || token == "SYNTH_HUNT" || token == "SYNTH_DISENGAGE" || token == "SYNTH_HOOK";
            // For these tokens the cooldown starts only when the activation state exits, not when
            // the skill is pressed.
            def.beginSkillCooldownOnSkillEnd = token == "SYNTH_FERAL" || token == "SYNTH_SECONDARY" || token == "SYNTH_SPECIAL" || token == "SYNTH_UTILITY" || token == "SYNTH_SURF" || token == "SYNTH_BOLT" || token == "SYNTH_DISENGAGE" || token == "SYNTH_HOOK" || token == "SYNTH_HUNT";
            def.attackSpeedBuffsRestockSpeed = false; def.cancelSprintingOnActivation = true; def.canceledFromSprinting = false;
            def.isCombatSkill = true; def.mustKeyPress = press;
            // SYNTH_SWORDS is the only token that restores five charges per recharge; it also
            // resets its timer on use.
            if (token == "SYNTH_SWORDS") { def.rechargeStock = 5; def.resetCooldownTimerOnUse = true; }
            if (token == "SYNTH_SURF" || token == "SYNTH_FERAL") { def.isCombatSkill = false; def.cancelSprintingOnActivation = false; }
            ContentAddition.AddSkillDef(def); return def;
        }
        /// <summary>
        /// Makes a SkillFamily named after the first variant's skillName, for example
        /// SynthSYNTH_PRIMARYFamily, and writes it into the GenericSkill's private _skillFamily
        /// field. At least one variant is required, because variants[0] is read for the name.
        /// </summary>
        static void Family(GenericSkill skill, params SkillFamily.Variant[] variants)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = "Synth" + variants[0].skillDef.skillName + "Family";
            family.variants = variants; typeof(GenericSkill).GetField("_skillFamily", Flags).SetValue(skill, family); ContentAddition.AddSkillFamily(family);
        }
        static SkillFamily.Variant Variant(SkillDef skill, UnlockableDef unlock = null)
        {
            // The viewable node uses the skill's name token, so each variant has its own entry in
            // the viewables catalog.
            return new SkillFamily.Variant { skillDef = skill, unlockableDef = unlock,
                viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) };
        }

        /// <summary>
        /// Clones the Seeker body and rebuilds it as Synth: stats, passive, four skill families,
        /// state machines, controller components, model, display prefab, SurvivorDef, text and an
        /// AI master. The clone is registered through ContentAddition before the display prefab
        /// copies its model.
        /// </summary>
        static void BuildBody()
        {
            GameObject seeker = null;
            // WaitForCompletion blocks until the Seekers of the Storm prefab has loaded; a load
            // error is only logged here, because the null check below handles it.
            try { seeker = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/SeekerBody.prefab").WaitForCompletion(); }
            catch (Exception ex) { Debug.LogWarning("Seeker body unavailable: " + ex.Message); }
            // The exception reaches Awake's catch, which logs it and rethrows, so plugin loading
            // stops.
            if (!seeker) throw new Exception("Native Seeker body unavailable (Seekers of the Storm needed)");
            BodyPrefab = PrefabAPI.InstantiateClone(seeker, "SynthBody", true);
            CharacterBody body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "SYNTH_NAME"; body.subtitleNameToken = "SYNTH_SUBTITLE";
            // Health grows linearly: 80 at level 1 plus 24 per level, so 80 + 24 × 9 = 296 at
            // level 10.
            body.baseMaxHealth = 80f; body.levelMaxHealth = 24f; body.baseRegen = 1f; body.levelRegen = .2f;
            body.baseDamage = 11f; body.levelDamage = 2.2f; body.baseArmor = 0; body.levelArmor = 0;
            body.baseMoveSpeed = 7f; body.baseAttackSpeed = 1f; body.levelAttackSpeed = 0; body.baseCrit = 1f; body.levelCrit = 0;
            body.baseJumpCount = 1; body.bodyColor = Burgundy;
            body.portraitIcon = SynthIcons.Make(7).texture;
            BodyPrefab.AddComponent<SynthGuardState>();
            body.defaultCrosshairPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponent<CharacterBody>().defaultCrosshairPrefab;
            body.preferredPodPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponent<CharacterBody>().preferredPodPrefab;
            // Clears only the backstab flag inherited from the Seeker and keeps the other body
            // flags.
            body.bodyFlags &= ~CharacterBody.BodyFlags.HasBackstabPassive;
            // Also scans inactive children, so Seeker, Bandit and Huntress behaviours under
            // disabled objects are removed as well.
            foreach (MonoBehaviour mono in BodyPrefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mono) continue;
                string name = mono.GetType().Name;
                // Matching is by type-name prefix with ordinal comparison, so any component whose
                // class name starts with one of these words is destroyed.
                if (name.StartsWith("Bandit", StringComparison.Ordinal) || name.StartsWith("Seeker", StringComparison.Ordinal) || name.StartsWith("Huntress", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(mono);
            }
            SkillLocator locator = BodyPrefab.GetComponent<SkillLocator>();
            // Keeps only the four GenericSkills the SkillLocator points to; any other skill slot
            // from the Seeker is destroyed.
            foreach (GenericSkill s in BodyPrefab.GetComponents<GenericSkill>()) if (s != locator.primary && s != locator.secondary && s != locator.utility && s != locator.special) UnityEngine.Object.DestroyImmediate(s);
            locator.passiveSkill.enabled = true; locator.passiveSkill.skillNameToken = "SYNTH_PASSIVE_NAME"; locator.passiveSkill.skillDescriptionToken = "SYNTH_PASSIVE_DESC"; locator.passiveSkill.icon = PassiveIcon;
            Text("SYNTH_PASSIVE", "Klingenwacht", "Eines deiner schwebenden Schwerter wacht über dich: Es <style=cIsUtility>fängt den nächsten direkten Treffer vollständig ab</style>. Danach braucht es <style=cIsUtility>10 Sekunden</style>, bis es wieder bereit ist. Schaden über Zeit wird nicht abgefangen.");
            // Primary variants use the Weapon machine. The second and third variants need their
            // SynthGoals unlocks, and the first is open from the start.
            Family(locator.primary,
                Variant(Skill<ArcaneImpulse>("SYNTH_PRIMARY", "Arkaner Impuls", "Unbegrenzte violette Arkanbolzen: <style=cIsDamage>120 % Schaden</style>, Proc 1,0. Direkte Treffer geben <style=cIsUtility>Einklang</style> (bis 8 Stapel): je Stapel <style=cIsDamage>+3 % Angriffstempo</style> und <style=cIsUtility>+8 % Größe</style> für alle deine Fähigkeiten (bis +64 %). Nach 3 Sekunden ohne Treffer verfällt alle 0,5 Sekunden ein Stapel.", PrimaryIcon, 0f, 1, false, "Weapon"), null),
                Variant(Skill<HunterSwordCast>("SYNTH_HUNTERS", "Klingenmeute", "Halten: Schicke eines deiner fünf Schwerter an den Zielort. Dort sucht es sich den nächsten Gegner im Umkreis von 18 Metern und schneidet immer wieder aus wechselnden Richtungen durch ihn hindurch: <style=cIsDamage>130 % Schaden pro Schnitt</style>, Proc 0,6. Es verfolgt fliehende Gegner, sucht sich nach einem Kill den nächsten und kehrt nach 6,5 Sekunden zurück. Jedes Schwert hat ab seiner Rückkehr eine eigene Abklingzeit von <style=cIsUtility>5 Sekunden</style>. Erzeugt keinen Einklang.", SynthIcons.Make(16), 5f, 5, false, "Weapon"), SynthGoals.MeuteUnlock),
                Variant(Skill<BladeSlash>("SYNTH_SLASH", "Kreuzhieb", "Die äußeren Schwerter schneiden immer abwechselnd vor dir: links nach rechts, rechts nach links, und so weiter. Jeder Hieb trifft alles im Bogen vor dir (5,5 m, wächst mit Einklang) für <style=cIsDamage>170 % Schaden</style>, jeder dritte für <style=cIsDamage>260 % Schaden</style> mit etwas mehr Reichweite. Treffer geben <style=cIsUtility>Schwung</style>: +10 % Angriffs- und Bewegungstempo für 2 Sekunden, bis zu 5 Stapel.", SynthIcons.Make(27), 0f, 1, false, "Weapon"), SynthGoals.KreuzUnlock));
            // The secondaries run on the added SynthBlades machine, so they can be active while a
            // Weapon-machine primary runs.
            Family(locator.secondary,
                Variant(Skill<BladeCometCast>("SYNTH_COMET", "Ansturm", "Deine Schwerter schießen nacheinander in einem schmalen Fächer in Blickrichtung (bis 70 m). Jedes bleibt im ersten Gegner stecken, auch in der Luft, sonst im Boden oder in der Wand: <style=cIsDamage>100 % Schaden</style> beim Einschlag, nach 0,45 Sekunden explodiert es für <style=cIsDamage>220 % Schaden</style> im Umkreis von 3,5 m (wächst mit Einklang). 7 Sekunden Abklingzeit.", SynthIcons.Make(20), 7f, 1, true, "SynthBlades"), null),
                Variant(Skill<BladeHammerCast>("SYNTH_HAMMER", "Klingenhammer", "Deine fünf Schwerter heben sich nacheinander über dich und schlagen abwechselnd links und rechts vor dir in den Boden, jedes ein Stück weiter vorne: je <style=cIsDamage>200 % Schaden</style> im Umkreis von 3 m (wächst mit Einklang). 6 Sekunden Abklingzeit.", SynthIcons.Make(25), 6f, 1, true, "SynthBlades"), SynthGoals.SchrittUnlock),
                Variant(Skill<BanishCircleCast>("SYNTH_BANISH", "Bannkreis", "Wirf eine Arkankugel an den Zielort. Deine Schwerter kreisen 3 Sekunden um sie, ziehen Gegner im Umkreis von 6 m heran und schneiden sie (<style=cIsDamage>80 % alle 0,5 s</style>), dann bricht der Kreis auf: <style=cIsDamage>300 % Schaden</style>. 8 Sekunden Abklingzeit.", SynthIcons.Make(24), 8f, 1, true, "SynthBlades"), SynthGoals.KaefigUnlock),
                Variant(Skill<MirrorBladeCast>("SYNTH_MIRROR", "Spiegelparade", "Kreuze für 0,4 Sekunden die beiden äußeren Schwerter vor dir. Wird ein Treffer geblockt, schlagen alle fünf Schwerter auf den Angreifer zurück: <style=cIsDamage>5 × 200 % Schaden</style>. Ohne Treffer schneidest du am Ende nach vorn (200 %). 5 Sekunden Abklingzeit.", SynthIcons.Make(19), 5f, 1, true, "SynthBlades"), SynthGoals.SpiegelUnlock));
            // Each utility runs on its own machine (Weapon, SynthSurf, Body), so the surf toggle
            // has a machine of its own.
            Family(locator.utility,
                Variant(Skill<BladeSwapThrow>("SYNTH_SWAP", "Klingentausch", "Wirf ein Schwert in Blickrichtung (bis 40 m). Es bleibt im ersten Gegner oder in der Wand stecken. Drücke innerhalb von 4 Sekunden erneut: Du tauschst den Platz mit ihm und schneidest alles im Umkreis von 5 m (<style=cIsDamage>300 % Schaden</style>). 6 Sekunden Abklingzeit ab dem Wurf.", SynthIcons.Make(26), 6f, 1, true, "Weapon"), null),
                Variant(Skill<BladeSurf>("SYNTH_SURF", "Schwertsurfen", "Umschalten: Surfe auf einem Schwert knapp über dem Boden mit <style=cIsUtility>+70 % Bewegungstempo</style>. Das Schwert ist rutschig: Kurven brauchen Zeit, Tempo baut sich langsam auf und ohne Eingabe bremst es ab. Beim Surfen ist nur M1 nutzbar. Kontakt verursacht <style=cIsDamage>120 % Schaden</style>, Proc 0,2; dasselbe Ziel höchstens alle 0,5 Sekunden. <style=cIsUtility>Springen hält dich in der Luft</style>: Jeder Sprung gibt Flugzeit. Solange sie reicht, gleitest du und steigst mit gehaltenem Sprung (bis 7 m, mehr mit Extrasprüngen); danach fällst du bis zur Landung. Du bleibst verwundbar. Nach Absteigen 3 Sekunden Abklingzeit.", SynthIcons.Make(21), 3f, 1, true, "SynthSurf"), BladeDancer.SurfUnlock),
                Variant(Skill<ArcaneEchoCast>("SYNTH_AECHO", "Arkanes Echo", "Hinterlasse an deiner Stelle für 4 Sekunden ein arkanes Echo und erhalte 2 Sekunden lang <style=cIsUtility>+60 % Bewegungstempo</style>. Das Echo wiederholt deine M1-Angriffe: Jeder Arkane Impuls und jeder Kreuzhieb kommt vom Echo noch einmal mit <style=cIsDamage>75 % Schaden</style>, auf dein Ziel gerichtet. Mehrere Echos können gleichzeitig stehen. 8 Sekunden Abklingzeit.", SynthIcons.Make(23), 8f, 1, true, "Body"), SynthGoals.FeralUnlock));
            // The duration and radius in this text come from BladeDomain's constants at load time.
            // Duration uses the format 0.#, so 6 prints as 6 and 6.5 prints as 6.5 with the
            // current culture's decimal separator.
            Family(locator.special,
                Variant(Skill<BladeDomain>("SYNTH_DOMAIN", "Tausend Klingen", "Falte die Hände zum Gebet und lass " + BladeDomain.Duration.ToString("0.#") + " Sekunden lang Schnitte durch die Luft fliegen, im Umkreis von <style=cIsUtility>" + BladeDomain.BaseRadius.ToString("0") + " Metern</style>. Du kannst dich dabei nicht bewegen, nicht springen und keine anderen Fähigkeiten nutzen, nur umschauen. Deine Schwerter wirbeln um dich, und <style=cIsDamage>jeder Gegner im Umkreis wird alle 0,08 Sekunden für 100 % Schaden geschnitten</style> (Proc 0,2). Danach bist du wieder frei.", SynthIcons.Make(12), 30f, 1, true, "SynthStars"), null),
                Variant(Skill<Starbreak>("SYNTH_SPECIAL", "Klingengericht", "Halten: Zielgebiet markieren. Loslassen: Ein riesiges Schwert kracht herab, vier Klingen schießen über Kreuz hinterher, dann bricht alles auf: <style=cIsDamage>1400 % Flächenschaden</style>, Proc 1,0, Radius 9,75 Meter, zieht leichte Gegner zur Mitte. Der Boden brennt danach 4 Sekunden violett (<style=cIsDamage>50 % alle 0,5 Sekunden</style>). 30 Sekunden Abklingzeit.", SpecialIcon, 30f, 1, true, "SynthStars"), SynthGoals.GerichtUnlock),
                Variant(Skill<TarnfeldCast>("SYNTH_VEIL", "Tarnfeld", "Halten: Zielgebiet markieren. Loslassen: Errichte für 10 Sekunden ein Tarnfeld mit 8 Metern Grundradius, vergrößert durch Einklang (bis +64 %). Verbündete darin sind unsichtbar. Angreifen deckt auf und verhindert für 1 Sekunde erneute Feldtarnung. Nach Verlassen hält die Tarnung 1,5 Sekunden nach. 30 Sekunden Abklingzeit.", SynthVeil.Icon, 30f, 1, true, "SynthStars"), SynthVeil.Unlock));

            NetworkStateMachine network = BodyPrefab.GetComponent<NetworkStateMachine>();
            foreach (EntityStateMachine machine in BodyPrefab.GetComponents<EntityStateMachine>())
            {
                // The Body machine idles in GenericCharacterMain, which handles movement; every
                // other inherited machine idles in Idle.
                machine.initialStateType = new SerializableEntityStateType(machine.customName == "Body" ? typeof(GenericCharacterMain) : typeof(Idle));
                machine.mainStateType = machine.initialStateType;
            }
            // The NetworkStateMachine keeps its machines in a private array. The three added
            // machines must be appended to it, or their states would not be synced between peers.
            FieldInfo stateMachinesField = typeof(NetworkStateMachine).GetField("stateMachines", Flags);
            List<EntityStateMachine> machines = new List<EntityStateMachine>((EntityStateMachine[])stateMachinesField.GetValue(network));
            // These names must match the machine argument given to Skill above, or skills using
            // them would have no state machine to run on.
            foreach (string machineName in new[] { "SynthBlades", "SynthStars", "SynthSurf" })
            {
                EntityStateMachine machine = BodyPrefab.AddComponent<EntityStateMachine>(); machine.customName = machineName;
                machine.initialStateType = new SerializableEntityStateType(typeof(Idle)); machine.mainStateType = machine.initialStateType;
                machines.Add(machine);
            }
            // Writes back a new array holding the original machines first and the three added ones
            // after them.
            stateMachinesField.SetValue(network, machines.ToArray());
            BodyPrefab.AddComponent<SynthController>();
            BodyPrefab.AddComponent<SynthDabInput>();
            BodyPrefab.AddComponent<SynthArsenal>();
            BodyPrefab.AddComponent<SynthRecall>();
            // The world model is built before AddBody and before the display prefab, which copies
            // modelTransform from this body.
            SynthModel.BuildWorld(BodyPrefab); ContentAddition.AddBody(BodyPrefab);
            DisplayPrefab = PrefabAPI.CreateEmptyPrefab("SynthDisplay", false);
            // The display copy is a child of an empty non-networked prefab, with local transform
            // values kept.
            GameObject model = UnityEngine.Object.Instantiate(BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject, DisplayPrefab.transform, false);
            model.name = "SynthDisplayModel"; CharacterModel cModel = model.GetComponent<CharacterModel>();
            // Detaches the display model from any body and turns off its CharacterModel, so it
            // renders as a plain display.
            if (cModel) { cModel.body = null; cModel.enabled = false; }
            // Removes every collider, including ones on inactive children, so the display does not
            // block anything physically.
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // Marks the copied SynthModel as a display instance; this assumes the model built by
            // BuildWorld carries a SynthModel.
            SynthModel display = model.GetComponent<SynthModel>(); display.Display = true;
            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.cachedName = "Synth"; Survivor.bodyPrefab = BodyPrefab; Survivor.displayPrefab = DisplayPrefab;
            Survivor.displayNameToken = "SYNTH_NAME"; Survivor.descriptionToken = "SYNTH_DESCRIPTION";
            Survivor.outroFlavorToken = "SYNTH_OUTRO"; Survivor.mainEndingEscapeFailureFlavorToken = "SYNTH_FAIL";
            // Sort position 50 sets where Synth appears among the survivors on the selection
            // screen.
            Survivor.primaryColor = Burgundy; Survivor.desiredSortPosition = 50f;
            ContentAddition.AddSurvivorDef(Survivor);
            SynthLocale.Add("SYNTH_NAME", "Synth"); SynthLocale.Add("SYNTH_SUBTITLE", "Die Klingensängerin");
            SynthLocale.Add("SYNTH_DESCRIPTION", "Synth führt fünf schwebende Schwerter und wirft violette Arkanbolzen.\n\nTreffer mit <style=cIsDamage>Arkaner Impuls</style> bauen Einklang auf und machen all ihre Fähigkeiten größer. Die <style=cIsUtility>Klingenmeute</style> schickt die Schwerter stattdessen selbst auf die Jagd.\n\n<style=cIsUtility>Klingenwacht</style> fängt alle 10 Sekunden einen Treffer ab, aber sie hält wenig aus: Bleib in Bewegung.\n\n<style=cIsDamage>Klingengericht</style> und <style=cIsDamage>Tausend Klingen</style> sind ihre großen Finisher.");
            SynthLocale.Add("SYNTH_OUTRO", "…und ihre Melodie klang zwischen den Sternen weiter."); SynthLocale.Add("SYNTH_FAIL", "…und der letzte Ton verklang.");
            SynthLocale.Add("SYNTH_SKIN_NAME", "Violetter Einklang");
            SynthLocale.Add("SYNTH_BODY_NAME", "Synth"); SynthLocale.Add("SYNTH_BODY_LORE", "Vier Klingen schweben im Takt ihrer Hände.");
            // The AI master is added only if the Commando master loads; otherwise the survivor is
            // registered without a master.
            GameObject masterSource = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            if (masterSource)
            {
                GameObject master = PrefabAPI.InstantiateClone(masterSource, "SynthMonsterMaster", true);
                // Cloned from the Commando master, but set to spawn the Synth body.
                master.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
                ContentAddition.AddMaster(master);
            }
        }
        /// <summary>
        /// Builds three straight-flying bolts. The volley bolt's proc coefficient is lowered to 0.7
        /// after MakeBolt has set it to 1, so the order of these two lines matters.
        /// </summary>
        static void BuildProjectiles()
        {
            Bolt = MakeBolt("SynthNightBolt", false);
            VolleyBolt = MakeBolt("SynthVolleyBolt", false);
            VolleyBolt.GetComponent<ProjectileController>().procCoefficient = .7f;
            HeavyBolt = MakeBolt("SynthImpaleBolt", true);
        }
        /// <summary>
        /// Clones the Arrow projectile and turns it into a straight, gravity-free bolt with a
        /// single-target impact and its own ghost. The heavy flag makes it fly at 100 instead of
        /// 140 and gives it the heavy ghost geometry.
        /// </summary>
        static GameObject MakeBolt(string name, bool heavy)
        {
            GameObject projectile = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Arrow"), name, true);
            foreach (MonoBehaviour mono in projectile.GetComponents<MonoBehaviour>())
            {
                string typeName = mono.GetType().Name;
                // Removes homing, target-finding, sticking and overlap components, so the bolt
                // flies straight and hits through ProjectileSingleTargetImpact only.
                if (typeName.Contains("Steer") || typeName.Contains("TargetFinder") || typeName == "ProjectileTargetComponent" || typeName.Contains("StickOnImpact") || typeName.Contains("OverlapAttack")) UnityEngine.Object.DestroyImmediate(mono);
            }
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (!simple) simple = projectile.AddComponent<ProjectileSimple>();
            // With a lifetime of 8 seconds, a normal bolt can travel at most 140 × 8 = 1120 units
            // and a heavy one 100 × 8 = 800 before it expires.
            simple.desiredForwardSpeed = heavy ? 100f : 140f; simple.lifetime = 8f; simple.oscillate = false;
            // ContinuousDynamic collision keeps fast bolts from passing through thin colliders
            // between physics steps.
            Rigidbody body = projectile.GetComponent<Rigidbody>(); if (body) { body.useGravity = false; body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; }
            ProjectileController controller = projectile.GetComponent<ProjectileController>(); controller.procCoefficient = 1f;
            GameObject ghost = PrefabAPI.CreateEmptyPrefab(name + "Ghost", false); ghost.AddComponent<ProjectileGhostController>();
            SynthGeometry.Bolt(ghost.transform, heavy, true);
            // The ghost address is cleared and the private asset reference is set to the direct
            // ghost, so the controller uses this prefab and does not try to load an address.
            controller.ghostPrefab = ghost; controller.ghostPrefabAddress = null;
            typeof(ProjectileController).GetField("ghostAssetOrDirectReference", Flags).SetValue(controller, new AssetOrDirectReference<GameObject> { directRef = ghost });
            ProjectileSingleTargetImpact impact = projectile.GetComponent<ProjectileSingleTargetImpact>();
            if (!impact) impact = projectile.AddComponent<ProjectileSingleTargetImpact>();
            // The bolt is destroyed on hitting world geometry, and also when it hits a target that
            // is no longer alive.
            impact.destroyOnWorld = true; impact.destroyWhenNotAlive = true;
            // The metadata component marks the projectile as one of Synth's own, which later
            // damage handling checks on the inflictor.
            projectile.AddComponent<SynthProjectileMetadata>(); ContentAddition.AddProjectile(projectile); return projectile;
        }
        static void Damage(DamageReport report)
        {
            if (!NetworkServer.active || report.damageInfo == null || report.damageInfo.rejected || report.damageDealt <= 0f || !report.attackerBody || report.attackerBody.name.IndexOf("SynthBody", StringComparison.Ordinal) < 0 || !report.victimBody)
                return;
            SynthProjectileMetadata metadata = report.damageInfo.inflictor ? report.damageInfo.inflictor.GetComponent<SynthProjectileMetadata>() : null;
            if (metadata)
            {
                SynthRecall memory = report.attackerBody.GetComponent<SynthRecall>();
                if (memory) memory.Capture(report);
            }
            if (!DamageAPI.HasModdedDamageType(report.damageInfo, PinDamage) || report.attackerTeamIndex == report.victimTeamIndex) return;
            CharacterMotor motor = report.victimBody.characterMotor;
            if (!motor || report.victimBody.isChampion || !(motor.mass <= 500f)) return;
            SynthWallPin pin = report.victimBody.GetComponent<SynthWallPin>();
            if (!pin) pin = report.victimBody.gameObject.AddComponent<SynthWallPin>();
            pin.Begin(report);
        }
        /// <summary>
        /// Clones are named with a SynthBody prefix, such as SynthBody(Clone), so a prefix check
        /// matches any spawned Synth; a null body returns false.
        /// </summary>
        public static bool IsSynth(CharacterBody body) { return body && body.name.StartsWith("SynthBody", StringComparison.Ordinal); }
        /// <summary>
        /// Uses the first-person aim ray when SynthFirstPerson provides one, and otherwise the
        /// input bank's aim origin and direction; the fallback needs the body to have an inputBank.
        /// </summary>
        public static Ray Aim(CharacterBody body) { return SynthFirstPerson.TryAim(body, out Ray aim) ? aim : new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection); }
    }
}
