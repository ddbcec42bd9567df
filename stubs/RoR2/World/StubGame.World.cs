// Stand-in for the host game's run start-up (RoR2): the host's entry points to start a run, spawn monsters, end the run and show the lobby.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.UI;

namespace RoR2
{
    public static partial class StubGame
    {
        // What the current run made; all of it goes when a new run starts.
        public static partial class World
        {
            public static readonly List<GameObject> objects = new List<GameObject>();
            public static GameObject lobbyDisplay;
            public static BossGroup bossGroup;
            public static GameEndingDef win, loss;
            static World() { StubEngine.OnReset += () => { objects.Clear(); lobbyDisplay = null; bossGroup = null; }; }

            public static GameObject Make(string name)
            {
                var go = new GameObject(name);
                objects.Add(go);
                return go;
            }

            public static GameEndingDef Ending(bool isWin)
            {
                ref GameEndingDef def = ref isWin ? ref win : ref loss;
                if (def == null)
                {
                    def = ScriptableObject.CreateInstance<GameEndingDef>();
                    def.name = def.cachedName = isWin ? "MainEnding" : "StandardLoss";
                    def.isWin = isWin;
                    def.endingTextToken = isWin ? "GAME_RESULT_WON" : "GAME_RESULT_LOST";
                    def.showCredits = isWin;
                }
                return def;
            }
        }
        public static LocalUser localUser => LocalUserManager.GetFirstLocalUser();
        public static CharacterBody localBody => localUser != null ? localUser.cachedBody : null;
        public static HUD localHud => localUser != null && localUser.cameraRigController != null ? localUser.cameraRigController.hud : null;
        // The achievements granted so far (identifiers, in order).
        public static List<string> grantedAchievements => AchievementManager.StubGranted;

        // A run with the survivor for the local player: ground, run, player, body, camera, HUD, stage.
        public static CharacterBody StartRun(string survivorBodyName, DifficultyIndex difficulty, uint skinIndex = 0)
        {
            // The old run's world goes at once (bodies with their masters), as a new scene would.
            foreach (var go in World.objects.ToArray())
            {
                var oldMaster = go != null ? go.GetComponent<CharacterMaster>() : null;
                if (oldMaster != null && oldMaster.GetBodyObject() != null) Object.DestroyImmediate(oldMaster.GetBodyObject());
            }
            foreach (var go in World.objects.ToArray()) if (go != null) Object.DestroyImmediate(go);
            World.objects.Clear();
            World.bossGroup = null;
            AchievementManager.Init();

            GameObject bodyPrefab = FindSurvivorBody(survivorBodyName);
            if (bodyPrefab == null) { Debug.LogError("StubGame.StartRun: no survivor body " + survivorBodyName); return null; }

            GameObject ground = World.Make("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);

            var run = World.Make("Run").AddComponent<Run>();
            run.selectedDifficulty = difficulty;
            run.seed = (ulong)Random.Range(1, int.MaxValue);

            LocalUser user = LocalUserManager.GetFirstLocalUser() ?? LocalUserManager.AddUser();
            var events = World.Make("MPEventSystem").AddComponent<MPEventSystem>();
            events.localUser = user;
            user.eventSystem = events;
            user.isUIFocused = false;

            var networkUser = World.Make("NetworkUser").AddComponent<NetworkUser>();
            networkUser.userName = user.userProfile.name;
            user.LinkNetworkUser(networkUser);
            NetworkServer.Spawn(networkUser.gameObject);

            GameObject masterObject = World.Make("PlayerMaster");
            var master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            master.destroyOnBodyDeath = false;
            var controller = masterObject.AddComponent<PlayerCharacterMasterController>();
            controller.networkUser = networkUser;
            run.userMasters[networkUser] = master;
            NetworkServer.Spawn(masterObject);

            run.BeginRun();

            World.Make("Teleporter").AddComponent<TeleporterInteraction>().transform.position = new Vector3(0f, 0f, 60f);

            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
            // As the game's loadout: a picked skin holds only while the local user's profile has its unlockable, else the default.
            var skins = bodyPrefab.GetComponentInChildren<ModelSkinController>(true);
            if (skins == null || skinIndex >= skins.skins.Length || !user.userProfile.HasUnlockable(skins.skins[skinIndex].unlockableDef)) skinIndex = 0;
            master.loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, skinIndex);
            CharacterBody body = master.SpawnBody(StandingAt(bodyPrefab, Vector3.zero), Quaternion.identity);

            GameObject cameraObject = World.Make("Main Camera");
            cameraObject.tag = "MainCamera";
            var camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AkAudioListener>();
            var rig = cameraObject.AddComponent<CameraRigController>();
            cameraObject.AddComponent<SceneCamera>().cameraRigController = rig;
            rig.sceneCam = camera;
            rig.localUserViewer = user;
            rig.target = body != null ? body.gameObject : null;
            user.cameraRigController = rig;

            HUD hud = HUD.Create(user, rig);
            World.objects.Add(hud.gameObject);

            Stage stage = Stage.Begin(SceneCatalog.GetSceneDefFromSceneName("golemplains"));
            World.objects.Add(stage.gameObject);
            user.Poll();
            return body;
        }

        // The body of a survivor named by its body, its survivor def, or its display name token.
        static GameObject FindSurvivorBody(string name)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(name);
            if (prefab != null) return prefab;
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
                if (def != null && def.bodyPrefab != null && (def.cachedName == name || def.name == name || def.displayNameToken == name))
                    return def.bodyPrefab;
            return null;
        }

        // A monster of the body at the position, driven by the body's AI master when there is one;
        // a boss joins the stage's boss group.
        public static CharacterBody SpawnMonster(string bodyName, Vector3 position, bool boss)
        {
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (bodyPrefab == null) { Debug.LogError("StubGame.SpawnMonster: no body " + bodyName); return null; }
            GameObject masterPrefab = MasterCatalog.FindAiMasterForBody(BodyCatalog.FindBodyIndex(bodyPrefab));
            GameObject masterObject;
            if (masterPrefab != null)
            {
                masterObject = Object.Instantiate(masterPrefab);
                masterObject.name = masterPrefab.name;
                masterObject.SetActive(true);
                World.objects.Add(masterObject);
            }
            else masterObject = World.Make(bodyName + "Master");
            var master = masterObject.GetComponent<CharacterMaster>() ?? masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            NetworkServer.Spawn(masterObject);

            if (boss)
            {
                if (World.bossGroup == null || World.bossGroup.defeated)
                {
                    GameObject groupObject = World.Make("BossGroup");
                    groupObject.AddComponent<CombatSquad>();
                    World.bossGroup = groupObject.AddComponent<BossGroup>();
                    if (TeleporterInteraction.instance != null) TeleporterInteraction.instance.bossGroup = World.bossGroup;
                }
                World.bossGroup.StartServer();
                World.bossGroup.combatSquad.AddMember(master);
            }

            Vector3 toPlayer = localBody != null ? localBody.transform.position - position : Vector3.forward;
            toPlayer.y = 0f;
            Quaternion facing = toPlayer.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity;
            return master.SpawnBody(StandingAt(bodyPrefab, position), facing);
        }

        // Where a body's root goes for its feet to stand at the point (its capsule's half height up).
        static Vector3 StandingAt(GameObject bodyPrefab, Vector3 feet)
        {
            var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
            float half = capsule != null ? capsule.height * 0.5f * Mathf.Abs(bodyPrefab.transform.lossyScale.y) : 1f;
            return feet + Vector3.up * (half + 0.01f);
        }

        // Game over: a win or a loss with its run report, which the achievements see.
        public static RunReport EndRun(bool win)
        {
            Run current = Run.instance;
            if (current == null) return null;
            RunReport report = null;
            System.Action<Run, RunReport> capture = (r, rep) => report = rep;
            Run.onClientGameOverGlobal += capture;
            try { current.BeginGameOver(World.Ending(win)); }
            finally { Run.onClientGameOverGlobal -= capture; }
            return report;
        }

        // The character-select screen's preview of the survivor: its display prefab, shown anew.
        public static GameObject Lobby(string survivorBodyName)
        {
            if (World.lobbyDisplay != null) Object.Destroy(World.lobbyDisplay);
            GameObject bodyPrefab = FindSurvivorBody(survivorBodyName);
            SurvivorDef def = null;
            foreach (var s in SurvivorCatalog.allSurvivorDefs)
                if (s != null && (s.bodyPrefab == bodyPrefab || s.cachedName == survivorBodyName)) { def = s; break; }
            if (def == null || def.displayPrefab == null) { Debug.LogError("StubGame.Lobby: no display for " + survivorBodyName); return null; }
            var display = Object.Instantiate(def.displayPrefab, Vector3.zero, Quaternion.identity);
            display.name = def.displayPrefab.name;
            display.SetActive(true);
            World.lobbyDisplay = display;
            return display;
        }

        // Points the local player's aim (the camera) along a direction.
        public static void Aim(Vector3 direction)
        {
            var rig = localUser != null ? localUser.cameraRigController : null;
            if (rig != null) rig.SetAim(direction);
        }
    }
}
