// Stand-in for the game's achievement system (RoR2.Achievements, RegisterAchievementAttribute and
// the achievement manager): achievements found by their attribute live on the local user, turn
// server tracking on while their required body is played, and grant their reward unlockable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward = 0, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier; this.lunarCoinReward = lunarCoinReward; this.serverTrackerType = serverTrackerType;
        }
    }

    /// <summary>Finds the registered achievements, keeps them on the local user and tells them when the user's body changes.</summary>
    public static class AchievementManager
    {
        static readonly List<BaseAchievement> installed = new List<BaseAchievement>();
        public static IReadOnlyList<BaseAchievement> Installed => installed;
        /// <summary>Raised for each grant: the achievement's identifier and the unlockable it adds.</summary>
        public static event Action<string, string> onAchievementGranted;
        public static IEnumerable<(Type type, RegisterAchievementAttribute attribute)> Find(IEnumerable<Assembly> assemblies) =>
            assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(BaseAchievement).IsAssignableFrom(t))
                .Select(t => (t, t.GetCustomAttribute<RegisterAchievementAttribute>())).Where(p => p.Item2 != null);
        public static void Install(LocalUser user, IEnumerable<Assembly> assemblies)
        {
            // Every found achievement is installed at once, with its prerequisite ignored and even
            // if already earned; the game installs one only once its prerequisite is earned and
            // only while it is not.
            foreach (var (type, attribute) in Find(assemblies))
            {
                var a = (BaseAchievement)Activator.CreateInstance(type, true);
                a.localUser = user; a.attribute = attribute;
                installed.Add(a);
                a.OnInstall();
            }
            UnityEngine.Engine.BeforeFixedUpdate += () => { foreach (BaseAchievement a in installed.ToList()) a.Watch(); };
        }
        internal static void Granted(BaseAchievement a) => onAchievementGranted?.Invoke(a.attribute.identifier, a.attribute.unlockableRewardIdentifier);
    }
}

namespace RoR2.Achievements
{
    public class ServerAchievementTracker { public NetworkUser networkUser; }

    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        internal RegisterAchievementAttribute attribute;
        BodyIndex requiredBodyIndex = BodyIndex.None;
        bool met;
        BaseServerAchievement server;
        public bool serverTracked => server != null;
        protected virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnInstall() { requiredBodyIndex = LookUpRequiredBodyIndex(); }
        public virtual void OnUninstall() { SetServerTracked(false); }
        protected virtual void OnBodyRequirementMet() { }
        protected virtual void OnBodyRequirementBroken() { }
        NetworkUser watchedUser;
        internal void Watch()
        {
            // A new network user (a new run) starts its server trackers afresh.
            if (localUser?.currentNetworkUser != watchedUser && met) { met = false; OnBodyRequirementBroken(); }
            watchedUser = localUser?.currentNetworkUser;
            CharacterBody body = watchedUser ? watchedUser.GetCurrentBody() : null;
            bool now = body && (requiredBodyIndex == BodyIndex.None || body.bodyIndex == requiredBodyIndex);
            if (now == met) return;
            met = now;
            if (now) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }
        protected void SetServerTracked(bool shouldTrack)
        {
            if (shouldTrack && server == null && attribute?.serverTrackerType != null)
            {
                server = (BaseServerAchievement)Activator.CreateInstance(attribute.serverTrackerType, true);
                server.achievement = this;
                server.serverAchievementTracker = new ServerAchievementTracker { networkUser = localUser.currentNetworkUser };
                server.OnInstall();
            }
            else if (!shouldTrack && server != null) { server.OnUninstall(); server = null; }
        }
        /// <summary>
        /// After a grant the achievement stays installed and watched here, where the game marks it
        /// complete and uninstalls it.
        /// </summary>
        public void Grant()
        {
            UnlockableDef reward = UnlockableCatalog.GetUnlockableDef(attribute.unlockableRewardIdentifier);
            if (reward && localUser.userProfile.HasUnlockable(reward)) return;
            localUser.userProfile.GrantUnlockable(reward);
            AchievementManager.Granted(this);
        }
    }

    public abstract class BaseServerAchievement
    {
        public ServerAchievementTracker serverAchievementTracker;
        internal BaseAchievement achievement;
        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        protected void Grant() => achievement.Grant();
        protected CharacterBody GetCurrentBody() => serverAchievementTracker?.networkUser ? serverAchievementTracker.networkUser.GetCurrentBody() : null;
        protected bool IsCurrentBody(CharacterBody body) => body && body == GetCurrentBody();
    }
}
