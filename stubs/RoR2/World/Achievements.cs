// Stand-in for the host game's achievements (RoR2 RegisterAchievement, BaseAchievement, AchievementManager): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using RoR2.Achievements;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public partial class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public uint lunarCoinReward;
        public Type type;
        public Type serverTrackerType;
        public string nameToken;
        public string descriptionToken;
    }

    // The achievements installed for one local user.
    public partial class UserAchievementManager
    {
        public LocalUser localUser;
        public UserProfile userProfile => localUser != null ? localUser.userProfile : null;
        public readonly List<BaseAchievement> achievementsList = new List<BaseAchievement>();

        public void GrantAchievement(AchievementDef def)
        {
            var profile = userProfile;
            if (profile == null || profile.HasAchievement(def.identifier)) return;
            profile.AddAchievement(def.identifier, false);
            if (!string.IsNullOrEmpty(def.unlockableRewardIdentifier)) profile.AddUnlockToken(def.unlockableRewardIdentifier);
            AchievementManager.StubGranted.Add(def.identifier);
            Debug.Log("Achievement granted: " + def.identifier + (def.unlockableRewardIdentifier != null ? " (unlocks " + def.unlockableRewardIdentifier + ")" : ""));
            foreach (var achievement in achievementsList.ToArray())
                if (achievement.achievementDef == def) { AchievementManager.Uninstall(achievement); achievementsList.Remove(achievement); }
        }
    }

    // Finds every [RegisterAchievement] class in the loaded assemblies and installs them for the
    // local users when a run starts; granting records the achievement and its unlockable.
    public static partial class AchievementManager
    {
        public static readonly List<AchievementDef> achievementDefs = new List<AchievementDef>();
        // Identifiers granted since the last reset, in order (the host reads this).
        public static readonly List<string> StubGranted = new List<string>();
        static readonly Dictionary<LocalUser, UserAchievementManager> managers = new Dictionary<LocalUser, UserAchievementManager>();
        static bool collected;
        static bool subscribed;

        static AchievementManager()
        {
            StubEngine.OnReset += () =>
            {
                foreach (var user in new List<LocalUser>(managers.Keys)) UninstallAll(user);
                StubGranted.Clear();
            };
        }

        // Listens for run start and end; called by the game's start-up.
        public static void Init()
        {
            if (subscribed) return;
            subscribed = true;
            // Achievements are installed for local users only while a run lasts, and removed when
            // it ends. The game installs them when a user signs in and keeps them across the
            // menus.
            Run.onRunStartGlobal += run => { foreach (var user in LocalUserManager.readOnlyLocalUsersList) Install(user); };
            Run.onRunDestroyGlobal += run =>
            {
                if (Run.instance != null && Run.instance != run) return;   // an old run going after the new one began
                foreach (var user in LocalUserManager.readOnlyLocalUsersList) UninstallAll(user);
            };
        }

        public static void Collect(bool rescan = false)
        {
            if (collected && !rescan) return;
            collected = true;
            achievementDefs.Clear();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                catch { continue; }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type)) continue;
                    var attribute = type.GetCustomAttribute<RegisterAchievementAttribute>(false);
                    if (attribute == null || achievementDefs.Exists(d => d.identifier == attribute.identifier)) continue;
                    achievementDefs.Add(new AchievementDef
                    {
                        identifier = attribute.identifier,
                        unlockableRewardIdentifier = attribute.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = attribute.prerequisiteAchievementIdentifier,
                        lunarCoinReward = attribute.lunarCoinReward,
                        serverTrackerType = attribute.serverTrackerType,
                        type = type,
                        nameToken = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant() + "_NAME",
                        descriptionToken = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant() + "_DESCRIPTION"
                    });
                }
            }
        }

        // Installs, for a user, every achievement not yet earned whose prerequisite is earned.
        public static UserAchievementManager Install(LocalUser user)
        {
            if (user == null) return null;
            Collect();
            UninstallAll(user);
            var manager = new UserAchievementManager { localUser = user };
            managers[user] = manager;
            foreach (var def in achievementDefs)
            {
                if (user.userProfile.HasAchievement(def.identifier)) continue;
                if (!string.IsNullOrEmpty(def.prerequisiteAchievementIdentifier) && !user.userProfile.HasAchievement(def.prerequisiteAchievementIdentifier)) continue;
                BaseAchievement achievement;
                try { achievement = (BaseAchievement)Activator.CreateInstance(def.type); }
                catch (Exception e) { Debug.LogError("Achievement " + def.identifier + " could not be made: " + e); continue; }
                achievement.owner = manager;
                achievement.achievementDef = def;
                manager.achievementsList.Add(achievement);
                try { achievement.OnInstall(); }
                catch (Exception e) { Debug.LogError("Achievement " + def.identifier + " failed to install: " + e); }
            }
            return manager;
        }

        public static void UninstallAll(LocalUser user)
        {
            if (user == null || !managers.TryGetValue(user, out var manager)) return;
            foreach (var achievement in manager.achievementsList) Uninstall(achievement);
            manager.achievementsList.Clear();
            managers.Remove(user);
        }

        internal static void Uninstall(BaseAchievement achievement)
        {
            try { achievement.OnUninstall(); }
            catch (Exception e) { Debug.LogError("Achievement " + achievement.achievementDef?.identifier + " failed to uninstall: " + e); }
        }
    }
}

namespace RoR2.Achievements
{
    // One achievement's tracker while installed for a user; body requirements follow the user's body.
    public abstract partial class BaseAchievement
    {
        public UserAchievementManager owner;
        public AchievementDef achievementDef;
        public BodyIndex requiredBodyIndex = BodyIndex.None;
        public bool meetsBodyRequirement { get; private set; }
        public bool shouldGrant;

        public LocalUser localUser => owner != null ? owner.localUser : null;

        public virtual void OnInstall()
        {
            requiredBodyIndex = LookUpRequiredBodyIndex();
            if (requiredBodyIndex != BodyIndex.None && localUser != null)
            {
                localUser.onBodyChanged += HandleBodyChangedForBodyRequirement;
                HandleBodyChangedForBodyRequirement();
            }
        }

        public virtual void OnUninstall()
        {
            if (localUser != null) localUser.onBodyChanged -= HandleBodyChangedForBodyRequirement;
            if (meetsBodyRequirement) { meetsBodyRequirement = false; OnBodyRequirementBroken(); }
        }

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }

        // Follows the user's body: a body of another kind breaks the requirement, none leaves it as it was.
        void HandleBodyChangedForBodyRequirement()
        {
            CharacterBody body = localUser != null ? localUser.cachedBody : null;
            if (body == null) return;
            bool meets = body.bodyIndex == requiredBodyIndex;
            if (meets == meetsBodyRequirement) return;
            meetsBodyRequirement = meets;
            if (meets) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }

        /// <summary>
        /// Here the grant goes straight to the owner's GrantAchievement. The game only marks the
        /// achievement and grants it on its achievement manager's next update.
        /// </summary>
        public void Grant()
        {
            if (shouldGrant) return;
            shouldGrant = true;
            owner?.GrantAchievement(achievementDef);
        }
    }
}
