using RoR2;
using UnityEngine;

namespace ShivMod.Modules.Characters
{
    /// <summary>
    /// A character built from the mod's asset bundle: the body (a clone of a stock body given the
    /// bundle's model) and its CharacterModel. The subclass adds state machines,
    /// skills, skins and the AI master.
    /// </summary>
    public abstract class CharacterBase<T> where T : CharacterBase<T>
    {
        public static T instance { get; private set; }

        public abstract string assetBundleName { get; }

        public abstract string bodyName { get; }

        public abstract string masterName { get; }

        public abstract string modelPrefabName { get; }

        public abstract BodyInfo bodyInfo { get; }

        public abstract CustomRendererInfo[] customRendererInfos { get; }

        public abstract ItemDisplaysBase itemDisplays { get; }

        public abstract AssetBundle assetBundle { get; protected set; }

        public abstract GameObject bodyPrefab { get; protected set; }

        public abstract CharacterBody prefabCharacterBody { get; protected set; }

        public abstract GameObject characterModelObject { get; protected set; }

        public abstract CharacterModel prefabCharacterModel { get; protected set; }

        /// <summary>
        /// Loads the bundle and builds the character.
        /// </summary>
        public virtual void Initialize()
        {
            instance = this as T;
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            InitializeCharacter();
        }

        public virtual void InitializeCharacter()
        {
            InitializeCharacterBodyPrefab();
        }

        protected virtual void InitializeCharacterBodyPrefab()
        {
            GameObject modelPrefab = Prefabs.LoadCharacterModel(assetBundle, modelPrefabName);
            bodyPrefab = Prefabs.CreateBodyPrefab(modelPrefab, bodyInfo);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            prefabCharacterModel = Prefabs.SetupCharacterModel(bodyPrefab, customRendererInfos);
            characterModelObject = prefabCharacterModel.gameObject;
        }

        public abstract void InitializeEntityStateMachines();

        public abstract void InitializeSkills();

        public abstract void InitializeSkins();

        public abstract void InitializeCharacterMaster();
    }

    /// <summary>
    /// What the body is called and its base stats; the rest is kept from the cloned stock body.
    /// </summary>
    public class BodyInfo
    {
        public string bodyName = "";
        public string bodyNameToClone = "Commando";
        public string bodyNameToken = "";
        public string subtitleNameToken = "";

        public Texture characterPortrait = null;
        public Color bodyColor = Color.white;
        public float sortPosition = 100f;

        public GameObject crosshair = null;
        public GameObject podPrefab = null;

        public float maxHealth = 100f;
        public float healthRegen = 1f;
        public float armor = 0f;
        public float shield = 0f;
        public int jumpCount = 1;

        public float damage = 12f;
        public float attackSpeed = 1f;
        public float crit = 1f;

        public float moveSpeed = 7f;
        public float acceleration = 80f;
        public float jumpPower = 15f;

        // Relative to the body's root, which sits at the middle of its capsule.
        public Vector3 modelBasePosition = new Vector3(0f, -0.92f, 0f);
        public Vector3 cameraPivotPosition = new Vector3(0f, 0.8f, 0f);
        public Vector3 aimOriginPosition = new Vector3(0f, 0.8f, 0f);
    }

    /// <summary>
    /// A renderer of the model, named by its ChildLocator entry; it keeps its own material.
    /// </summary>
    public class CustomRendererInfo
    {
        public string childName;
    }
}
