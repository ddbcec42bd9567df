// Stand-in for the host game's players and local users (RoR2 NetworkUser, LocalUser, PlayerCharacterMasterController): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    // Per-type lists of live instances.
    public static partial class InstanceTracker
    {
        public static partial class Holder<T> { public static readonly List<T> list = new List<T>(); }
        static readonly Dictionary<Type, Action> clears = new Dictionary<Type, Action>();
        static InstanceTracker() { StubEngine.OnReset += () => { foreach (var c in clears.Values) c(); }; }

        static List<T> For<T>()
        {
            var list = Holder<T>.list;
            if (!clears.ContainsKey(typeof(T))) clears[typeof(T)] = list.Clear;
            return list;
        }

        public static void Add<T>(T instance) { var list = For<T>(); if (!list.Contains(instance)) list.Add(instance); }
        public static void Remove<T>(T instance) => For<T>().Remove(instance);
        public static List<T> GetInstancesList<T>() => For<T>();
    }

    // A player's saved profile: unlockables and achievements.
    public partial class UserProfile
    {
        public string name = "Player";
        public readonly List<string> unlocks = new List<string>();
        public readonly List<string> achievementsList = new List<string>();

        public bool HasUnlockable(string unlockableName) => unlockableName != null && unlocks.Contains(unlockableName);
        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockableDef == null || HasUnlockable(unlockableDef.cachedName);

        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (unlockableDef == null || HasUnlockable(unlockableDef)) return;
            unlocks.Add(unlockableDef.cachedName);
        }

        public void AddUnlockToken(string unlockableName)
        {
            var def = UnlockableCatalog.GetUnlockableDef(unlockableName);
            if (def != null) GrantUnlockable(def);
            else if (!HasUnlockable(unlockableName)) unlocks.Add(unlockableName);
        }

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);
        public void AddAchievement(string achievementName, bool isExternal) { if (!HasAchievement(achievementName)) achievementsList.Add(achievementName); }
    }

    public partial class NetworkUser : UnityEngine.Networking.NetworkBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static event Action<NetworkUser> onPostNetworkUserStart;
        static NetworkUser() { StubEngine.OnReset += () => instancesList.Clear(); }

        public string userName = "Player";
        public LocalUser localUser;
        public GameObject masterObject;
        public CharacterMaster master => masterObject != null ? masterObject.GetComponent<CharacterMaster>() : null;

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void Start() { onPostNetworkUserStart?.Invoke(this); }
    }

    // A player's master; for the local player it turns the keys into the body's inputs every fixed step
    // (where the skills read them, so a one-frame press is never lost).
    public partial class PlayerCharacterMasterController : UnityEngine.Networking.NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();
        static PlayerCharacterMasterController() { StubEngine.OnReset += () => instancesList.Clear(); }

        // The game's default keyboard map (the mod remaps some of these itself).
        public static KeyCode forwardKey = KeyCode.W, backKey = KeyCode.S, leftKey = KeyCode.A, rightKey = KeyCode.D;
        public static KeyCode jumpKey = KeyCode.Space, sprintKey = KeyCode.LeftControl, interactKey = KeyCode.E;
        public static KeyCode primaryKey = KeyCode.Mouse0, secondaryKey = KeyCode.Mouse1, utilityKey = KeyCode.LeftShift, specialKey = KeyCode.R;
        public static KeyCode equipmentKey = KeyCode.Q, pingKey = KeyCode.Mouse2;

        NetworkUser _networkUser;
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master != null ? master.GetBody() : null;
        public InputBankTest bodyInputs { get; private set; }
        public NetworkUser networkUser
        {
            get => _networkUser;
            set { _networkUser = value; if (value != null) value.masterObject = gameObject; }
        }

        public string GetDisplayName() => _networkUser != null ? _networkUser.userName : "";

        void Awake() { master = GetComponent<CharacterMaster>(); }
        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        /// <summary>
        /// This stub reads fixed KeyCode statics and axes through UnityEngine.Input, unlike the
        /// game, which reads player input through its own rebindable input layer rather than
        /// Unity's Input class.
        /// </summary>
        void FixedUpdate()
        {
            LocalUser localUser = _networkUser != null ? _networkUser.localUser : null;
            if (localUser != null) localUser.Poll();
            CharacterBody current = body;
            bodyInputs = current != null ? current.GetComponent<InputBankTest>() : null;
            if (localUser == null || bodyInputs == null) return;
            bool live = !localUser.isUIFocused;

            // Movement in the camera's heading: keys plus the host's axes.
            float x = Input.GetAxis("Horizontal"), z = Input.GetAxis("Vertical");
            if (live)
            {
                if (Input.GetKey(rightKey)) x += 1f;
                if (Input.GetKey(leftKey)) x -= 1f;
                if (Input.GetKey(forwardKey)) z += 1f;
                if (Input.GetKey(backKey)) z -= 1f;
            }
            else x = z = 0f;
            Vector2 move = Vector2.ClampMagnitude(new Vector2(x, z), 1f);
            CameraRigController rig = localUser.cameraRigController;
            float yaw = rig != null ? rig.yaw : current.transform.eulerAngles.y;
            Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
            bodyInputs.moveVector = heading * new Vector3(move.x, 0f, move.y);
            if (rig != null) bodyInputs.aimDirection = rig.aimDirection;

            bodyInputs.skill1.PushState(live && Input.GetKey(primaryKey));
            bodyInputs.skill2.PushState(live && Input.GetKey(secondaryKey));
            bodyInputs.skill3.PushState(live && Input.GetKey(utilityKey));
            bodyInputs.skill4.PushState(live && Input.GetKey(specialKey));
            bodyInputs.jump.PushState(live && Input.GetKey(jumpKey));
            bodyInputs.sprint.PushState(live && Input.GetKey(sprintKey));
            bodyInputs.interact.PushState(live && Input.GetKey(interactKey));
            bodyInputs.activateEquipment.PushState(live && Input.GetKey(equipmentKey));
            bodyInputs.ping.PushState(live && Input.GetKey(pingKey));
        }
    }

    public partial class LocalUser
    {
        public int id;
        public UserProfile userProfile = new UserProfile();
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;
        public UI.MPEventSystem eventSystem;
        public bool isUIFocused;
        public event Action onBodyChanged;
        CharacterBody lastBody;

        public CharacterMaster cachedMaster => currentNetworkUser != null ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster != null ? cachedMaster.GetBody() : null;

        // Raises onBodyChanged when the body changed since the last look.
        public void Poll()
        {
            var body = cachedBody;
            if (body != lastBody) { lastBody = body; onBodyChanged?.Invoke(); }
        }

        public void LinkNetworkUser(NetworkUser user)
        {
            currentNetworkUser = user;
            if (user != null) user.localUser = this;
        }
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
        static LocalUserManager() { StubEngine.OnReset += () => localUsersList.Clear(); }

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        public static LocalUser AddUser(UserProfile profile = null)
        {
            var user = new LocalUser { id = localUsersList.Count + 1, userProfile = profile ?? new UserProfile() };
            localUsersList.Add(user);
            return user;
        }
    }
}
