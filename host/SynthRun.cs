// The host's part of a run, on the stand-in: a flat stage, the player's master, user and profile,
// Synth spawned from the survivor's body prefab with the chosen loadout, enemy dummies in front of
// her aim, and the player's input fed frame by frame from a short script. Every hit, block, death
// and buff change is written to the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

/// <summary>
/// Filled from the command line before Start runs; Start reads every field, while DefaultScript and
/// Granted still read Script, Tokens and ProfilePath later in the run.
/// </summary>
public sealed class RunSettings
{
    /// <summary>
    /// Null means no profile file: the profile starts empty and granted rewards are not written
    /// anywhere.
    /// </summary>
    public string ProfilePath;
    /// <summary>
    /// Zero or a negative count spawns no dummies, because the spawn loop in Start never runs.
    /// </summary>
    public int Enemies = 1;
    /// <summary>The dummies' health, when not their own.</summary>
    public float EnemyHealth;
    public bool Hostile;
    /// <summary>
    /// Skill names: each one goes to the slot whose family has a variant of that name, so a later
    /// token for the same slot replaces an earlier one.
    /// </summary>
    public List<string> Tokens = new List<string>();
    /// <summary>
    /// Null or empty makes DefaultScript build the script from the first token.
    /// </summary>
    public string Script;
    /// <summary>The skin's index in the model's skin list (0 is the default skin).</summary>
    public int Skin;
}

/// <summary>A dummy that strikes Synth once a second for a fixed share of her health (--hostile).</summary>
public sealed class HostileDummy : MonoBehaviour
{
    /// <summary>
    /// Each strike deals 10 % of Synth's max health, before whatever TakeDamage itself applies.
    /// </summary>
    public const float Share = 0.1f;
    public CharacterBody Target;
    /// <summary>
    /// Counts down from 1, so the first strike comes about one second after the dummy appears.
    /// </summary>
    float next = 1f;
    void FixedUpdate()
    {
        next -= Time.fixedDeltaTime;
        if (next > 0 || !Target || !Target.healthComponent.alive || !GetComponent<HealthComponent>().alive) return;
        // Adding 1 rather than setting 1 keeps a one-second cadence even when a step overshoots
        // zero.
        next += 1f;
        // Attacker and inflictor are both the dummy, so the Damage handler logs these hits as
        // "direct".
        Target.healthComponent.TakeDamage(new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = Target.maxHealth * Share, position = Target.corePosition, procCoefficient = 1 });
    }
}

/// <summary>
/// Use it in this order: Start builds the scene and subscribes four static event handlers, Do feeds
/// input, Summary reports, and End removes the handlers. Without End, a later run would leave this
/// run's handlers logging its events too.
/// </summary>
public sealed class SynthRun
{
    /// <summary>
    /// Static and shared by every run; the host hands it to AchievementManager at boot, so
    /// unlockables stay in memory until LoadProfile clears them.
    /// </summary>
    public static readonly LocalUser Local = new LocalUser();
    public readonly List<string> Log = new List<string>();
    public CharacterBody Synth { get; private set; }
    public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
    public CharacterMaster Master { get; private set; }
    /// <summary>
    /// Virtual keys held right now; Frame turns them into input-bank state on every step.
    /// </summary>
    readonly HashSet<string> held = new HashSet<string>();
    /// <summary>
    /// Last reported stack count per body and buff. A missing entry reads as 0, so a buff that is
    /// never applied is never logged.
    /// </summary>
    readonly Dictionary<(CharacterBody, BuffDef), int> shownBuffs = new Dictionary<(CharacterBody, BuffDef), int>();
    readonly RunSettings settings;
    float start;

    static readonly string[] Slots = { "skill1", "skill2", "skill3", "skill4" };

    SynthRun(RunSettings settings) { this.settings = settings; }

    void Write(string line) { Log.Add(line); Console.WriteLine(line); }
    /// <summary>Seconds since the run started, as the log shows them.</summary>
    public float Elapsed => Time.time - start;
    /// <summary>
    /// Padded to six characters so the log columns line up, e.g. 1.5 s prints as "  1.50".
    /// </summary>
    string T => Elapsed.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(6);
    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 110 prints "110", 3.14159 prints "3.14".
    /// </summary>
    static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The profile: a plain list of unlockable names, read from the --profile file.</summary>
    public static void LoadProfile(string path)
    {
        // Clearing first stops unlockables from an earlier run or an earlier grant in this process
        // from carrying over.
        Local.userProfile.unlockables.Clear();
        // Lines are trimmed and blank lines dropped. A missing file gives an empty profile, not an
        // error.
        if (path != null && File.Exists(path)) Local.userProfile.unlockables.AddRange(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    /// <summary>Starts a run: the last run's scene is cleared, the stage, run, player and enemies are made, and the loadout is checked against the profile.</summary>
    public static SynthRun Start(RunSettings settings)
    {
        Engine.ClearScene();
        LoadProfile(settings.ProfilePath);
        // Only the first registered survivor is used, both here and by the host's character-select
        // screen.
        SurvivorDef survivor = ContentAddition.Survivors.First();
        SkillLocator prefabSkills = survivor.bodyPrefab.GetComponent<SkillLocator>();
        var families = new[] { prefabSkills.primary, prefabSkills.secondary, prefabSkills.utility, prefabSkills.special }.Select(s => s.skillFamily).ToArray();
        var loadout = new SkillDef[4];
        foreach (string token in settings.Tokens)
        {
            // The families are searched in slot order, so if two families share a skill name, the
            // earlier slot wins.
            int slot = Array.FindIndex(families, f => f.variants.Any(v => v.skillDef.skillName == token));
            if (slot < 0) throw new ArgumentException("No skill variant " + token);
            SkillFamily.Variant variant = families[slot].variants.First(v => v.skillDef.skillName == token);
            // Locked variants are refused before any scene object is made; Program prints only the
            // message and exits with 2.
            if (variant.unlockableDef && !Local.userProfile.HasUnlockable(variant.unlockableDef))
                throw new InvalidOperationException($"Loadout refused: {token} needs the unlockable {variant.unlockableDef.cachedName}");
            // Slots that no token names stay null and keep the prefab's default skill.
            loadout[slot] = variant.skillDef;
        }
        var run = new SynthRun(settings);
        // The stage is on the world layer; the 2000 by 2000 box is 1 m tall and centred at y =
        // -0.5, so its top surface is exactly y = 0.
        var stage = new GameObject("Stage") { layer = LayerIndex.world.intVal };
        var ground = stage.AddComponent<BoxCollider>(); ground.size = new Vector3(2000, 1, 2000); ground.center = new Vector3(0, -0.5f, 0);
        var runObject = new GameObject("Run");
        runObject.AddComponent<Run>(); runObject.AddComponent<RunArtifactManager>();
        var masterObject = new GameObject("PlayerMaster");
        run.Master = masterObject.AddComponent<CharacterMaster>();
        run.Master.bodyPrefab = survivor.bodyPrefab; run.Master.teamIndex = TeamIndex.Player;
        var user = masterObject.AddComponent<NetworkUser>();
        // Tying the master, network user and LocalUser together lets the player controller and the
        // achievements find the local user through the body's master.
        user.localUser = Local; user.master = run.Master; Local.currentNetworkUser = user;
        masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
        // Spawns at the origin facing +z, with the dummies placed ahead of her on that axis.
        run.Synth = run.Master.SpawnBody(Vector3.zero, Quaternion.identity);
        ModelSkinController skinList = run.Synth.modelLocator.modelTransform.GetComponent<ModelSkinController>();
        // The skin must be a valid index into the model's skin list, and a locked skin needs its
        // unlockable in the profile.
        if (settings.Skin < 0 || settings.Skin >= skinList.skins.Length) throw new ArgumentException("No skin " + settings.Skin);
        UnlockableDef skinLock = skinList.skins[settings.Skin].unlockableDef;
        if (skinLock && !Local.userProfile.HasUnlockable(skinLock)) throw new InvalidOperationException($"Skin refused: skin {settings.Skin} needs the unlockable {skinLock.cachedName}");
        // The cast to uint is safe only because the check above rejects negative indexes.
        run.Synth.skinIndex = (uint)settings.Skin;
        SkillLocator skills = run.Synth.skillLocator;
        GenericSkill[] slots = { skills.primary, skills.secondary, skills.utility, skills.special };
        for (int i = 0; i < 4; i++) if (loadout[i]) slots[i].SetBaseSkill(loadout[i]);
        GameObject dummy = GameContent.GameBodies.First(b => b.name == "DummyBody");
        for (int i = 0; i < settings.Enemies; i++)
        {
            // Dummies sit in a row 1.5 m apart, centred on x = 0, with every second one set 1.5 m
            // further back. For three dummies this gives (-1.5, 0, 4), (0, 0, 5.5) and (1.5, 0,
            // 4), all turned to face -z toward Synth.
            var position = new Vector3((i - (settings.Enemies - 1) * 0.5f) * 1.5f, 0, 4f + (i % 2) * 1.5f);
            GameObject enemy = UnityEngine.Object.Instantiate(dummy, position, Quaternion.LookRotation(Vector3.back));
            enemy.name = "Dummy" + (i + 1);
            // Putting them on the monster team gives them a different team from Synth, so her team
            // checks let her hit them.
            enemy.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            if (settings.Hostile) enemy.AddComponent<HostileDummy>().Target = run.Synth;
            // A value of 0 or less keeps the prefab's own base health.
            if (settings.EnemyHealth > 0) enemy.GetComponent<CharacterBody>().baseMaxHealth = settings.EnemyHealth;
            run.Enemies.Add(enemy.GetComponent<CharacterBody>());
        }
        // She aims at the ground 5 m ahead, among the dummies, as a player aiming into a crowd.
        run.Synth.inputBank.aimDirection = new Vector3(0, 0, 5f) - run.Synth.inputBank.aimOrigin;
        // These are static events, which is why End must unsubscribe the same four handlers.
        GlobalEventManager.onServerDamageDealt += run.Damage;
        GlobalEventManager.onCharacterDeathGlobal += run.Death;
        GlobalEventManager.onRejectedHit += run.Rejected;
        AchievementManager.onAchievementGranted += run.Granted;
        // Set before the first Frame, so the spawn line shows one fixed step of elapsed time.
        run.start = Time.time;
        // This first frame lets Buffs, States and Movement take their opening readings. States
        // records each machine without logging it, and Movement sees no jump because lastPosition
        // starts at zero, where she spawns.
        run.Frame();
        // Reads the slots after SetBaseSkill, so the chosen loadout is what gets logged.
        run.Write($"{run.T} Synth spawned with {string.Join(", ", slots.Select(s => s.skillDef.skillName))}; health {F(run.Synth.healthComponent.health)}, damage {F(run.Synth.damage)}; {settings.Enemies} dummies");
        run.Write($"{run.T} {Model(run.Synth.modelLocator.modelTransform)}");
        return run;
    }

    public void End()
    {
        GlobalEventManager.onServerDamageDealt -= Damage;
        GlobalEventManager.onCharacterDeathGlobal -= Death;
        GlobalEventManager.onRejectedHit -= Rejected;
        AchievementManager.onAchievementGranted -= Granted;
    }

    /// <summary>An achievement granted: its reward is in the profile, which is saved when a file was given.</summary>
    void Granted(string achievement, string reward)
    {
        Write($"{T} Achievement {achievement} granted: adds {reward} to the profile");
        // Rewrites the whole file with every unlockable in the profile, so a later run that loads
        // it keeps what was granted.
        if (settings.ProfilePath != null) File.WriteAllLines(settings.ProfilePath, Local.userProfile.unlockables);
    }

    /// <summary>
    /// Covers both null and destroyed bodies.
    /// </summary>
    static string Name(CharacterBody b) => b ? b.name : "nobody";

    /// <summary>A model as the host reports it: its name, its floating swords (and how many show), its skin and the colours of its materials.</summary>
    public static string Model(Transform model)
    {
        // Inactive children are searched too, so a hidden sword holder is still found.
        Transform swords = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "SynthFloatingSwords");
        // A sword counts as shown when its local scale is anything other than zero.
        int shown = swords ? Enumerable.Range(0, swords.childCount).Count(i => swords.GetChild(i).localScale != Vector3.zero) : 0;
        ModelSkinController skins = model.GetComponent<ModelSkinController>();
        // A negative currentSkinIndex, or no skin controller, reads as "no skin applied".
        string skin = skins && skins.currentSkinIndex >= 0 ? $"skin {skins.currentSkinIndex} \"{Language.GetString(skins.skins[skins.currentSkinIndex].nameToken)}\"" : "no skin applied";
        CharacterModel cm = model.GetComponent<CharacterModel>();
        // Only materials with a _Color property are listed, grouped by name and cut to the first
        // five names, each shown with the colour of its first material.
        var colours = cm.baseRendererInfos.Select(i => i.defaultMaterial).Where(m => m && m.HasProperty("_Color")).GroupBy(m => m.name).Take(5)
            .Select(g => $"{g.Key} {g.First().GetColor("_Color")}");
        string overlays = cm.Overlays.Any() ? "; overlays " + string.Join(", ", cm.Overlays.Select(m => m.name)) : "";
        return $"Model {model.name}: {(swords ? swords.childCount : 0)} floating swords ({shown} shown), {cm.baseRendererInfos.Length} renderer infos, {skin}; materials {string.Join(", ", colours)}{overlays}";
    }

    void Damage(DamageReport r)
    {
        // A projectile or other inflictor distinct from the attacker is named; otherwise the hit
        // is "direct".
        string source = r.damageInfo.inflictor && r.damageInfo.inflictor != r.damageInfo.attacker ? r.damageInfo.inflictor.name : "direct";
        // Damage as a percentage of the attacker's damage stat, e.g. 24 dealt by a body with
        // damage 12 gives 200 %. It is skipped when there is no attacker body or its damage is 0,
        // so there is no division by zero.
        string share = r.attackerBody && r.attackerBody.damage > 0 ? $" = {F(r.damageDealt / r.attackerBody.damage * 100f)} % of damage" : "";
        Write($"{T} {Name(r.attackerBody)} hits {Name(r.victimBody)} for {F(r.damageDealt)}{share} ({source}, {r.damageInfo.damageType.damageSource}, crit {r.damageInfo.crit})");
    }
    void Death(DamageReport r) => Write($"{T} {Name(r.victimBody)} dies (killed by {Name(r.attackerBody)})");
    void Rejected(HealthComponent victim, DamageInfo info) =>
        Write($"{T} {Name(victim.body)} blocks a hit of {F(info.damage)} from {(info.attacker ? info.attacker.name : "nobody")}");

    void Buffs()
    {
        // Synth comes first, then the dummies; bodies that are gone are skipped, and their old
        // counts stay in shownBuffs.
        foreach (CharacterBody body in new[] { Synth }.Concat(Enemies))
        {
            if (!body) continue;
            // The plug-in's own buffs plus the game's Cloak buff are watched.
            foreach (BuffDef buff in ContentAddition.Buffs.Concat(new[] { RoR2Content.Buffs.Cloak }))
            {
                int count = body.GetBuffCount(buff);
                shownBuffs.TryGetValue((body, buff), out int before);
                if (count == before) continue;
                shownBuffs[(body, buff)] = count;
                Write($"{T} {body.name} buff {buff.name} {count}");
            }
        }
    }

    Vector3 lastPosition;
    float nextStatus;
    /// <summary>Where Synth is: a jump of more than 2 m in one frame is a teleport; while she moves, her speed and height every half second.</summary>
    void Movement()
    {
        if (!Synth) return;
        Vector3 now = Synth.footPosition;
        // Any move of more than 2 m within one fixed step is logged as a jump in position.
        if (Vector3.Distance(now, lastPosition) > 2f) Write($"{T} Synth moves from {lastPosition} to {now} in one frame");
        lastPosition = now;
        CharacterMotor motor = Synth.characterMotor;
        float speed = Vector3.ProjectOnPlane(motor.velocity, Vector3.up).magnitude;
        // A status line is written only while she moves horizontally or is airborne, and at most
        // once every 0.5 s.
        if (Elapsed < nextStatus || (speed < 0.1f && motor.isGrounded)) return;
        nextStatus = Elapsed + 0.5f;
        Write($"{T} Synth at {now}, speed {F(speed)}, height {F(now.y)}{(motor.isGrounded ? "" : " (in the air)")}");
    }

    readonly Dictionary<EntityStateMachine, string> shownStates = new Dictionary<EntityStateMachine, string>();
    /// <summary>Each change of state on Synth's state machines.</summary>
    void States()
    {
        if (!Synth) return;
        foreach (EntityStateMachine machine in Synth.GetComponents<EntityStateMachine>())
        {
            string now = machine.state?.GetType().Name ?? "none";
            // The first sighting of a machine only records its state, so only real transitions are
            // logged.
            if (shownStates.TryGetValue(machine, out string before) && before != now) Write($"{T} Synth {machine.customName}: {before} -> {now}");
            shownStates[machine] = now;
        }
    }

    /// <summary>One frame: the held keys reach the input bank, then the game steps.</summary>
    public void Frame()
    {
        // Once Synth is gone, frames still step the game, just with no input.
        InputBankTest input = Synth ? Synth.inputBank : null;
        if (input)
        {
            input.skill1.PushState(held.Contains("skill1")); input.skill2.PushState(held.Contains("skill2"));
            input.skill3.PushState(held.Contains("skill3")); input.skill4.PushState(held.Contains("skill4"));
            input.jump.PushState(held.Contains("jump"));
            // The aim is flattened onto the ground: aiming toward +z gives forward (0,0,1) and
            // right (1,0,0).
            Vector3 forward = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
            // Opposite keys cancel out, and a diagonal is normalized to length 1; with nothing
            // held the vector stays zero.
            Vector3 move = (held.Contains("forward") ? forward : Vector3.zero) - (held.Contains("back") ? forward : Vector3.zero)
                + (held.Contains("right") ? right : Vector3.zero) - (held.Contains("left") ? right : Vector3.zero);
            input.moveVector = move.normalized;
        }
        // Observers run after the step, so they see its results.
        Engine.Step(Time.fixedDeltaTime);
        Buffs();
        States();
        Movement();
    }

    /// <summary>
    /// Seconds are rounded to whole frames, with at least one: with 0.02 s steps, 3 s is 150 frames
    /// and 0.001 s is still one.
    /// </summary>
    public void Wait(float seconds) { for (int i = 0, n = Mathf.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime)); i < n; i++) Frame(); }

    static bool Virtual(string key) => Slots.Contains(key) || key == "jump" || key == "forward" || key == "back" || key == "left" || key == "right";
    /// <summary>
    /// Any other key name is parsed case-insensitively as a KeyCode. An unknown name throws
    /// ArgumentException, which Program reports as the message alone.
    /// </summary>
    public void Down(string key) { if (Virtual(key)) held.Add(key); else Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), key, true)); }
    public void Up(string key) { if (Virtual(key)) held.Remove(key); else Input.Release((KeyCode)Enum.Parse(typeof(KeyCode), key, true)); }

    /// <summary>Runs a script: steps separated by ';' of hold KEY SECONDS, down KEY, up KEY, tap KEY and wait SECONDS.</summary>
    public void Do(string script)
    {
        foreach (string step in script.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            // A null separator splits on any whitespace, so extra spaces between words do no harm.
            string[] w = step.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            float Seconds(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "hold": Down(w[1]); Wait(Seconds(2)); Up(w[1]); break;
                case "down": Down(w[1]); break;
                case "up": Up(w[1]); break;
                // The key is held for exactly one frame.
                case "tap": Down(w[1]); Frame(); Up(w[1]); break;
                case "wait": Wait(Seconds(1)); break;
                default: throw new ArgumentException("Unknown script step: " + step);
            }
        }
    }

    /// <summary>The script given, or for the first token's slot: hold its key 3 s, then wait 5 s.</summary>
    public string DefaultScript()
    {
        if (!string.IsNullOrEmpty(settings.Script)) return settings.Script;
        SkillLocator skills = Synth.skillLocator;
        GenericSkill[] slots = { skills.primary, skills.secondary, skills.utility, skills.special };
        // A token found in no slot gives -1, which Math.Max turns into the primary key. For
        // example, a utility variant named first gives "hold skill3 3; wait 5".
        int slot = settings.Tokens.Count == 0 ? 0 : Array.FindIndex(slots, s => s.skillDef.skillName == settings.Tokens[0]);
        return $"hold {Slots[Math.Max(0, slot)]} 3; wait 5";
    }

    public void Summary()
    {
        Write($"{T} Synth at {Synth.footPosition}, health {F(Synth.healthComponent.health)}/{F(Synth.maxHealth)}");
        foreach (CharacterBody e in Enemies)
            Write($"{T} {(e ? e.name : "dummy (gone)")} health {(e ? F(e.healthComponent.health) + "/" + F(e.maxHealth) : "0")}");
    }
}
