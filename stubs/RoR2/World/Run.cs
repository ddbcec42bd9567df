// Stand-in for the host game's run, stage, difficulty and boss flow (RoR2.Run and friends): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex
    {
        Easy, Normal, Hard, Count,
        Drizzle = Easy, Rainstorm = Normal, Monsoon = Hard
    }

    public partial class DifficultyDef
    {
        public float scalingValue;
        public string descriptionToken;
        public string nameToken;
        public string serverTag;
        public bool countsAsHardMode;
        public Color color;
        public string iconPath;
        Sprite iconSprite;

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue; this.nameToken = nameToken; this.iconPath = iconPath;
            this.descriptionToken = descriptionToken; this.color = color; this.serverTag = serverTag; this.countsAsHardMode = countsAsHardMode;
        }

        public Sprite GetIconSprite()
        {
            if (iconSprite == null) iconSprite = LegacyResourcesAPI.Load<Sprite>(iconPath);
            // When the icon does not load, this stub makes a blank 64 by 64 sprite named after the
            // path, so the result is never null, unlike the game, which has no such blank
            // fallback.
            if (iconSprite == null)
            {
                var texture = new Texture2D(64, 64);
                iconSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                iconSprite.name = iconPath;
            }
            return iconSprite;
        }
    }

    public static partial class DifficultyCatalog
    {
        static readonly DifficultyDef[] defs = Build();

        static DifficultyDef[] Build()
        {
            // Only the three base difficulties exist in this stub, at indices 0 to 2, while the
            // game also defines Eclipse levels; any other index gives null here.
            var list = new DifficultyDef[(int)DifficultyIndex.Count];
            list[0] = new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", "Textures/DifficultyIcons/texDifficultyEasyIcon", "DIFFICULTY_EASY_DESCRIPTION", new Color(0.61f, 0.79f, 0.86f), "dz", false);
            list[1] = new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", "Textures/DifficultyIcons/texDifficultyNormalIcon", "DIFFICULTY_NORMAL_DESCRIPTION", new Color(0.89f, 0.78f, 0.38f), "rs", false);
            list[2] = new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", "Textures/DifficultyIcons/texDifficultyHardIcon", "DIFFICULTY_HARD_DESCRIPTION", new Color(0.84f, 0.36f, 0.35f), "mn", true);
            return list;
        }

        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) =>
            difficultyIndex >= 0 && (int)difficultyIndex < defs.Length ? defs[(int)difficultyIndex] : null;
    }

    // The rule choices of a run; here only the difficulty.
    public partial class RuleBook
    {
        public DifficultyIndex difficulty = DifficultyIndex.Normal;
    }

    public partial class GameEndingDef : ScriptableObject
    {
        public bool isWin;
        public string endingTextToken;
        public bool showCredits;
        public string cachedName;
    }

    public partial class RunReport
    {
        public partial class PlayerInfo
        {
            public CharacterMaster master;
            public NetworkUser networkUser;
            public LocalUser localUser;
            public BodyIndex bodyIndex = BodyIndex.None;
            public string name;
        }

        public GameEndingDef gameEnding;
        public RuleBook ruleBook;
        public float runStopwatchValue;
        public int stageClearCount;
        public PlayerInfo[] playerInfos = new PlayerInfo[0];

        public static RunReport Generate(Run run, GameEndingDef gameEnding)
        {
            var report = new RunReport { gameEnding = gameEnding };
            if (run == null) return report;
            report.ruleBook = run.ruleBook;
            report.runStopwatchValue = run.GetRunStopwatch();
            report.stageClearCount = run.stageClearCount;
            var infos = new List<PlayerInfo>();
            foreach (var controller in PlayerCharacterMasterController.instances)
            {
                if (controller == null || controller.master == null) continue;
                var user = controller.networkUser;
                var body = controller.master.bodyPrefab != null ? controller.master.bodyPrefab.GetComponent<CharacterBody>() : null;
                infos.Add(new PlayerInfo
                {
                    master = controller.master,
                    networkUser = user,
                    localUser = user != null ? user.localUser : null,
                    bodyIndex = controller.master.bodyPrefab != null ? BodyCatalog.FindBodyIndex(controller.master.bodyPrefab) : BodyIndex.None,
                    name = controller.GetDisplayName()
                });
            }
            report.playerInfos = infos.ToArray();
            return report;
        }
    }

    // The current run: its clock, difficulty scaling and end.
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public RuleBook ruleBook = new RuleBook();
        public int stageClearCount;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float ambientLevel = 1f;
        public int ambientLevelFloor = 1;
        public float ambientLevelCap = 99f;
        public float fixedTime;
        public float time;
        public bool isRunStopwatchPaused;
        public ulong seed;
        public GameEndingDef gameOverReport;
        public bool isGameOverServer { get; private set; }
        public readonly Dictionary<NetworkUser, CharacterMaster> userMasters = new Dictionary<NetworkUser, CharacterMaster>();
        float stopwatch;

        public DifficultyIndex selectedDifficulty { get => ruleBook.difficulty; set => ruleBook.difficulty = value; }
        public int participatingPlayerCount => Mathf.Max(1, PlayerCharacterMasterController.instances.Count);

        public float GetRunStopwatch() => stopwatch;

        void Awake() { instance = this; }

        public void BeginRun()
        {
            RecalculateDifficultyCoefficent();
            onRunStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (!isRunStopwatchPaused && !isGameOverServer) stopwatch += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        void Update() { time += Time.deltaTime; }

        // Scaling: coefficient grows with minutes played (by the difficulty's scaling value and
        // player count) and by 1.15 per cleared stage; the ambient level follows it.
        public void RecalculateDifficultyCoefficent()
        {
            DifficultyDef def = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = def != null ? def.scalingValue : 1f;
            float minutes = stopwatch / 60f;
            int players = participatingPlayerCount;
            float playerFactor = 0.7f + 0.3f * players;
            float timeFactor = 0.0506f * scaling * Mathf.Pow(players, 0.2f);
            float stageFactor = Mathf.Pow(1.15f, stageClearCount);
            compensatedDifficultyCoefficient = (playerFactor + timeFactor * Mathf.Floor(minutes)) * stageFactor;
            difficultyCoefficient = (playerFactor + timeFactor * minutes) * stageFactor;
            ambientLevel = Mathf.Min((difficultyCoefficient - playerFactor) / 0.33f + 1f, ambientLevelCap);
            ambientLevelFloor = Mathf.FloorToInt(ambientLevel);
        }

        // Ends the run: the server's game over, then every client's with the report.
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            // Here the server and client game-over events fire one after the other inside this
            // call, with the report built between them, whereas the game passes the ending to
            // clients over its network; a second call returns at once.
            if (isGameOverServer) return;
            isGameOverServer = true;
            gameOverReport = gameEndingDef;
            onServerGameOver?.Invoke(this, gameEndingDef);
            RunReport report = RunReport.Generate(this, gameEndingDef);
            onClientGameOverGlobal?.Invoke(this, report);
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public enum SceneType { Menu, Stage, Intermission }

    public partial class SceneDef : ScriptableObject
    {
        public string baseSceneNameOverride;
        public string cachedName;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public string nameToken;
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string baseSceneName => !string.IsNullOrEmpty(baseSceneNameOverride) ? baseSceneNameOverride : cachedName;
    }

    public enum SceneIndex { Invalid = -1 }

    public static partial class SceneCatalog
    {
        static readonly List<SceneDef> defs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; set; }
        static SceneCatalog() { StubEngine.OnReset += () => { defs.Clear(); mostRecentSceneDef = null; }; }

        // The stock stages a run can be on.
        static void Stock()
        {
            // This stub knows only these seven scenes, added on the first lookup and again after a
            // reset, while the game's catalog holds every stage; indices follow the order added,
            // so golemplains is 0 and lobby is 6.
            if (defs.Count > 0) return;
            Add("golemplains", "MAP_GOLEMPLAINS_TITLE", SceneType.Stage, 1);
            Add("blackbeach", "MAP_BLACKBEACH_TITLE", SceneType.Stage, 1);
            Add("goolake", "MAP_GOOLAKE_TITLE", SceneType.Stage, 2);
            Add("frozenwall", "MAP_FROZENWALL_TITLE", SceneType.Stage, 3);
            Add("moon2", "MAP_MOON2_TITLE", SceneType.Stage, 6);
            Add("bazaar", "MAP_BAZAAR_TITLE", SceneType.Intermission, 0);
            Add("lobby", "MAP_LOBBY_TITLE", SceneType.Menu, 0);
        }

        static void Add(string name, string token, SceneType type, int order)
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.name = def.cachedName = name;
            def.nameToken = token;
            def.sceneType = type;
            def.stageOrder = order;
            def.sceneDefIndex = (SceneIndex)defs.Count;
            defs.Add(def);
        }

        public static SceneDef GetSceneDefFromSceneName(string sceneName)
        {
            Stock();
            foreach (var def in defs) if (def.baseSceneName == sceneName) return def;
            return null;
        }
    }

    // The current stage of the run.
    public partial class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;
        public float entryTime;
        bool started;

        void Awake() { instance = this; }

        void Start() { StartStage(); }

        public void StartStage()
        {
            if (started) return;
            started = true;
            entryTime = Run.instance != null ? Run.instance.fixedTime : Time.fixedTime;
            SceneCatalog.mostRecentSceneDef = sceneDef;
            onStageStartGlobal?.Invoke(this);
        }

        // A new stage object for the scene (the old one goes), started at once.
        public static Stage Begin(SceneDef sceneDef)
        {
            if (instance != null) { Destroy(instance.gameObject); instance = null; }
            var go = new GameObject("Stage");
            var stage = go.AddComponent<Stage>();
            stage.sceneDef = sceneDef;
            stage.StartStage();
            return stage;
        }

        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public BossGroup bossGroup;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    // The members of one fight (a boss group's squad); a member's death comes from the game's death events.
    public partial class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> membersList = new List<CharacterMaster>();
        ReadOnlyCollection<CharacterMaster> readOnly;
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => readOnly ??= membersList.AsReadOnly();
        public int memberCount => membersList.Count;
        public bool defeatedServer { get; private set; }

        public event Action<CharacterMaster> onMemberDiscovered;
        public event Action<CharacterMaster> onMemberAddedServer;
        public event Action<CharacterMaster, DamageReport> onMemberDefeatedServer;
        public event Action onDefeatedServer;

        void OnEnable() { GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath; }
        void OnDisable() { GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath; }

        public void AddMember(CharacterMaster memberMaster)
        {
            if (memberMaster == null || membersList.Contains(memberMaster)) return;
            membersList.Add(memberMaster);
            onMemberAddedServer?.Invoke(memberMaster);
            onMemberDiscovered?.Invoke(memberMaster);
        }

        void OnCharacterDeath(DamageReport report)
        {
            var victim = report != null ? report.victimMaster : null;
            if (victim == null || !membersList.Contains(victim)) return;
            membersList.Remove(victim);
            onMemberDefeatedServer?.Invoke(victim, report);
            if (membersList.Count == 0 && !defeatedServer)
            {
                defeatedServer = true;
                onDefeatedServer?.Invoke();
            }
        }
    }

    // A boss fight: its squad's members are marked as bosses; defeating all ends it.
    public partial class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupStartServer;
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        public CombatSquad combatSquad;
        public string bestObservedName = "";
        public bool defeated { get; private set; }
        bool started;

        void Awake()
        {
            combatSquad = GetComponent<CombatSquad>() ?? gameObject.AddComponent<CombatSquad>();
            combatSquad.onMemberAddedServer += OnMemberAdded;
            combatSquad.onDefeatedServer += OnDefeated;
        }

        void OnEnable() { InstanceTracker.Add(this); }
        void OnDisable() { InstanceTracker.Remove(this); }
        void Start() { StartServer(); }

        public void StartServer()
        {
            if (started) return;
            started = true;
            onBossGroupStartServer?.Invoke(this);
        }

        void OnMemberAdded(CharacterMaster master)
        {
            master.isBoss = true;
            var body = master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            if (body != null && string.IsNullOrEmpty(bestObservedName)) bestObservedName = Language.GetString(body.baseNameToken);
        }

        void OnDefeated()
        {
            defeated = true;
            onBossGroupDefeatedServer?.Invoke(this);
        }
    }
}
