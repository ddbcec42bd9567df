/*
 * Draws local-only visuals for a dash skill using four cooperating components. An echo replays the
 * body's recorded foot path after a delay, with dash trails. Trail ghosts freeze the live model's
 * pose into pooled copies that appear behind the body at fixed fractions of the dash. A driver
 * feeds the body's feet into a dash trail runtime in fixed substeps, and a receiver turns spawned
 * effect prefabs into ghost or contact runtimes. The echo and trail ghost classes start through a
 * static Begin that builds their own GameObject, while the driver needs Begin called on it. Trail
 * ghosts share a static copy pool, a pool root and a bone path cache.
 */
using ShivMod.Modules.Config;
using BepInEx.Configuration;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Created by Begin on a fresh GameObject; each frame it records where the body's feet are,
    /// then replays that path delay seconds later with dash trails, and destroys itself once the
    /// trail lifetime has passed.
    /// </summary>
    public sealed class ShivSliceAndDiceEchoGhost : MonoBehaviour
    {
        const float MinimumLife = 0.6f;
        static readonly bool CarryGhost;
        Vector3 start;
        Vector3 end;
        Vector3 bodyOffset;
        float age;
        float delay;
        float duration;
        float life;
        /// <summary>
        /// Parallel lists: entry n is the body's foot position at echo age pathTimes[n]; times
        /// strictly increase because a sample is only added when age exceeds the last one.
        /// </summary>
        readonly List<float> pathTimes = new List<float>();
        readonly List<Vector3> pathFeet = new List<Vector3>();
        /// <summary>
        /// Piecewise linear lookup over the recorded samples: with times [0, 0.1, 0.2] and feet A,
        /// B, C, time 0.15 gives InverseLerp(0.1, 0.2, 0.15) = 0.5, the midpoint of B and C; times
        /// past 0.2 hold at C.
        /// </summary>
        Vector3 PathAt(float time)
        {
            // With no samples the path falls back to a straight line from start to end over
            // duration.
            if (pathTimes.Count == 0)
                return Vector3.Lerp(start, end, Mathf.Clamp01(time / duration));
            if (time <= pathTimes[0])
                return pathFeet[0];
            for (int index = 1; index < pathTimes.Count; index++)
                if (time <= pathTimes[index])
                    return Vector3.Lerp(pathFeet[index - 1],
                        pathFeet[index],
                        Mathf.InverseLerp(pathTimes[index - 1],
                            pathTimes[index],
                            time));
            return pathFeet[pathFeet.Count - 1];
        }
        CharacterBody body;
        bool started;
        Quaternion heading;
        GameObject ghost;
        ShivSliceAndDiceGhostRuntime runtime;
        ShivSliceAndDiceDashRuntime trails;
        GameObject trailObject;

        /// <summary>
        /// Same gate as the trail ghost: the trail mode flag must be on and the melee prefab
        /// loaded, since MakeGhost clones it.
        /// </summary>
        public static bool Active
        {
            get
            {
                return ShivSliceAndDiceDashRuntime.DeadlockTrails &&
                    ShivSliceAndDiceAssets.meleePrefab != null;
            }
        }

        /// <summary>
        /// Each call creates a separate echo object; a direction with squared length at or below
        /// 0.001 is replaced by the body's forward, after the vertical part is dropped.
        /// </summary>
        public static void Begin(CharacterBody body,
            Vector3 startFeet,
            Vector3 direction,
            float distance,
            float duration,
            float delay)
        {
            if (!Active || body == null ||
                ShivSliceAndDiceAssets.settings == null)
                return;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ?
                direction.normalized : body.transform.forward;
            ShivSliceAndDiceEchoGhost echo =
                new GameObject("Shiv Slice and Dice Echo").
                    AddComponent<ShivSliceAndDiceEchoGhost>();
            echo.heading = Util.QuaternionSafeLookRotation(direction);
            echo.start = startFeet;
            echo.end = startFeet + direction * distance;
            // Offset from feet to the body's transform, added back to every foot position so the
            // ghost model stands where the body itself would.
            echo.bodyOffset = body.transform.position - body.footPosition;
            echo.body = body;
            // Seeding (0, startFeet) lets PathAt return the start position at localAge 0, before
            // any frame has recorded a sample.
            echo.pathTimes.Add(0f);
            echo.pathFeet.Add(startFeet);
            // The 0.05 floor keeps the division in PathAt nonzero; life is at least 0.6, so
            // duration 0.3 gives life 0.6 while duration 0.9 gives 0.9.
            echo.duration = Mathf.Max(0.05f, duration);
            echo.delay = delay;
            echo.life = Mathf.Max(MinimumLife, duration);
        }

        /// <summary>
        /// The copy is instantiated under an inactive holder so its components stay asleep while
        /// the effect, timer and network parts are stripped; otherwise they would wake as a normal
        /// spawned effect.
        /// </summary>
        GameObject MakeGhost()
        {
            GameObject holder = new GameObject("Echo holder");
            holder.SetActive(false);
            GameObject copy = Object.Instantiate(ShivSliceAndDiceAssets.meleePrefab, holder.transform);
            foreach (ShivSliceAndDiceEffectReceiver receiver in
                copy.GetComponentsInChildren<ShivSliceAndDiceEffectReceiver>(true))
                Object.DestroyImmediate(receiver);
            foreach (DestroyOnTimer timer in
                copy.GetComponentsInChildren<DestroyOnTimer>(true))
                Object.DestroyImmediate(timer);
            foreach (EffectComponent effectComponent in
                copy.GetComponentsInChildren<EffectComponent>(true))
                Object.DestroyImmediate(effectComponent);
            foreach (VFXAttributes attributes in
                copy.GetComponentsInChildren<VFXAttributes>(true))
                Object.DestroyImmediate(attributes);
            foreach (NetworkIdentity identity in
                copy.GetComponentsInChildren<NetworkIdentity>(true))
                Object.DestroyImmediate(identity);
            // Moving the copy under this active object activates it; the holder is then empty and
            // can be destroyed.
            copy.transform.SetParent(transform, false);
            Object.Destroy(holder);
            copy.transform.SetPositionAndRotation(start + bodyOffset, heading);
            return copy;
        }

        /// <summary>
        /// The ray starts 0.35 above the feet and runs 1.6 down, so world geometry up to 1.25 below
        /// the feet counts as ground; triggers are ignored.
        /// </summary>
        static bool Grounded(Vector3 feet)
        {
            return Physics.Raycast(feet + Vector3.up * 0.35f,
                Vector3.down,
                out RaycastHit hit,
                1.6f,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore);
        }

        void Update()
        {
            using (ShivPerf.Scope scope = ShivPerf.Time("echo trail"))
            UpdateTimed();
        }
        void UpdateTimed()
        {
            age += Time.deltaTime;
            // Recording continues for 0.05 s past duration so the final resting position is
            // captured; a frame whose age does not exceed the last sample adds nothing.
            if (body != null && age <= duration + 0.05f &&
                (pathTimes.Count == 0 ||
                    age > pathTimes[pathTimes.Count - 1]))
            {
                pathTimes.Add(age);
                pathFeet.Add(body.footPosition);
            }
            // Because recording and replay share one clock, a delay of 0.2 makes the replay show
            // where the body was 0.2 s earlier.
            float localAge = age - delay;
            if (localAge < 0f)
                return;
            // One-time setup on the first frame past the delay; the trail runtime is begun with no
            // body object and showBody off, so only trails are drawn for it.
            if (!started)
            {
                started = true;
                if (CarryGhost)
                {
                    try
                    {
                        ghost = MakeGhost();
                        runtime = ghost.AddComponent<ShivSliceAndDiceGhostRuntime>();
                        runtime.lifetimeOverride = life;
                        runtime.Begin(ShivSliceAndDiceAssets.settings, true);
                    }
                    catch (System.Exception exception)
                    {
                        // A failed ghost is torn down and the echo carries on, drawing trails
                        // alone.
                        Debug.LogError("[Shiv Slice and Dice] Echo ghost failed; trails only: " +
                            exception.Message);
                        if (ghost != null)
                            Object.Destroy(ghost);
                        ghost = null;
                        runtime = null;
                    }
                }
                if (ShivSliceAndDiceAssets.dashPrefab != null)
                {
                    trailObject = Object.Instantiate(ShivSliceAndDiceAssets.dashPrefab);
                    trails = trailObject.AddComponent<ShivSliceAndDiceDashRuntime>();
                    trails.Configure(ShivSliceAndDiceAssets.settings);
                    trails.duration = duration;
                    trails.pathHeading = heading;
                    trails.showBody = false;
                    trails.Begin(null,
                        ShivSliceAndDiceAssets.ViewCamera(),
                        start,
                        Grounded(start));
                }
            }
            // PathAt clamps to the last sample, so once the recording stops the replay rests at
            // the body's final recorded position.
            Vector3 feet = PathAt(localAge);
            if (ghost != null)
            {
                ghost.transform.SetPositionAndRotation(feet + bodyOffset,
                    heading);
                runtime.Sample(localAge);
                // The ghost model is removed at life while the trails may keep running longer.
                if (localAge >= life)
                {
                    Object.Destroy(ghost);
                    ghost = null;
                }
            }
            if (trails != null)
                trails.Sample(localAge, feet, Grounded(feet), true);
            // The echo ends 0.3 s after the later of life and duration plus the trails' ground
            // lifetime: life 0.6, duration 0.3 and groundLifetime 0.5 give max(0.6, 0.8) + 0.3 =
            // 1.1.
            float total = Mathf.Max(life,
                duration + (trails != null ?
                    trails.groundLifetime : 0f)) + 0.3f;
            if (localAge >= total)
                Destroy(gameObject);
        }

        /// <summary>
        /// The trail object was instantiated with no parent, so it would outlive the echo unless
        /// destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (trailObject != null)
                Object.Destroy(trailObject);
        }
    }

    /// <summary>
    /// Freezes the live model's pose into copies placed at fixed fractions of the dash; each copy
    /// is shown only after the body has passed its point, plays briefly, then goes back to a shared
    /// pool.
    /// </summary>
    public sealed class ShivSliceAndDiceTrailGhost : MonoBehaviour
    {
        // Each frozen copy lives a little longer than one slash, so the
        // trails persist past the end of the dash.
        const float Life = 0.7f;
        /// <summary>
        /// Fractions of the dash time and distance where copies stand, giving two copies per dash.
        /// </summary>
        static readonly float[] PathPoints = { 0.25f, 0.75f };
        /// <summary>
        /// Shared by every instance; entries whose copy was destroyed are dropped by Take.
        /// </summary>
        static readonly Stack<Pooled> pool = new Stack<Pooled>();
        // Seconds into the dash when the copies take Shiv's pose; the copy
        // Animators are disabled, so the pose stays frozen.
        // Settings > Shiv Visuals > Slice and Dice trail ghost pose time.
        public static ConfigEntry<float> poseTimeConfig;
        // How long after Shiv passes a path point the trail ghost there appears
        // (0 = spawned at the same moment, which reads as before-and-after
        // at once rather than a trail).
        public static ConfigEntry<float> delayConfig;

        Vector3 start;
        Vector3 direction;
        float distance;
        float duration;
        // The real dash, recorded so each ghost can appear a little behind him
        // rather than at once.
        Vector3[] passFeet;
        Quaternion[] passFacing;
        /// <summary>
        /// Indexed like PathPoints: passed marks which points the body has reached, passAge the
        /// echo age it reached them.
        /// </summary>
        float[] passAge;
        bool[] passed;
        /// <summary>
        /// Counts pose reports across all instances so only the first three bakes are logged.
        /// </summary>
        static int reports;
        CharacterBody body;
        Transform model;
        Vector3 bodyOffset;
        float age;
        bool baked;
        /// <summary>
        /// Filled at bake time, one slot per path point; used keeps each slot's Pooled so a runtime
        /// added on show is stored back for the copy's next use.
        /// </summary>
        GameObject[] copies;
        ShivSliceAndDiceGhostRuntime[] runtimes;
        float[] shownAt;
        Pooled[] used;
        // One copy per path point and the past window is 0.6s, so six is
        // always enough.
        const int PoolLimit = 6;
        /// <summary>
        /// Pooled entries this instance has taken, in PathPoints order; index i is posed for path
        /// point i.
        /// </summary>
        readonly List<Pooled> held = new List<Pooled>();
        // Each copy keeps its bone transforms and path strings from when it
        // was first made: re-walking the prefab's hierarchy for every ghost
        // allocated fresh strings and dictionaries on the dash.
        sealed class Pooled
        {
            /// <summary>
            /// bones and paths are aligned: paths[k] is bones[k]'s name path relative to the copy
            /// root, and modelBones[k] is the model transform at the same path, or null.
            /// </summary>
            public GameObject copy;
            public Transform[] bones;
            public string[] paths;
            public Transform pairedModel;
            public Transform[] modelBones;
            public int matched;
            public ShivSliceAndDiceGhostRuntime runtime;
        }
        /// <summary>
        /// Maps each transform path under pathsModel to its transform; rebuilt only when a
        /// different model is paired.
        /// </summary>
        static readonly Dictionary<string, Transform> modelPaths =
            new Dictionary<string, Transform>();

        /// <summary>
        /// Clamped to 0 to 0.6 s, with 0.26 used before InitConfig has bound the setting.
        /// </summary>
        static float BakeAt
        {
            get
            {
                return poseTimeConfig == null ? 0.26f :
                    Mathf.Clamp(poseTimeConfig.Value, 0f, 0.6f);
            }
        }
        /// <summary>
        /// Same clamp as BakeAt; 0.15 s until the setting is bound.
        /// </summary>
        static float ShowDelay
        {
            get
            {
                return delayConfig == null ? 0.15f :
                    Mathf.Clamp(delayConfig.Value, 0f, 0.6f);
            }
        }

        /// <summary>
        /// Safe to call more than once: a bound poseTimeConfig skips both bindings.
        /// </summary>
        public static void InitConfig()
        {
            if (poseTimeConfig != null)
                return;
            poseTimeConfig = MyConfig.Bind<float>("Shiv Visuals",
                "Slice and Dice trail ghost pose time",
                0.26f,
                "Seconds into Slice and Dice when the Full Rage trail ghosts"
                + " freeze Shiv's pose (0.12 = right after the wind-up, "
                + "0.26 = leaning into the slash, chosen by the user; 0.28 "
                + "looked bad).");
            delayConfig = MyConfig.Bind<float>("Shiv Visuals",
                "Slice and Dice trail ghost delay",
                0.15f,
                "Seconds after Shiv passes a point of the Full Rage Slice and"
                + " Dice path before its trail ghost appears there (0 = at"
                + " once, the old behaviour; max 0.6).");
        }

        public static bool Active
        {
            get
            {
                return ShivSliceAndDiceDashRuntime.DeadlockTrails &&
                    ShivSliceAndDiceAssets.meleePrefab != null;
            }
        }

        /// <summary>
        /// Requires the body's model transform, since the copies copy its bone pose; the copies
        /// themselves are made later, in UpdateTimed.
        /// </summary>
        public static void Begin(CharacterBody body,
            Vector3 startFeet,
            Vector3 direction,
            float distance,
            float duration)
        {
            if (!Active || body == null || body.modelLocator == null ||
                body.modelLocator.modelTransform == null)
                return;
            direction.y = 0f;
            ShivSliceAndDiceTrailGhost ghost =
                new GameObject("Shiv Slice and Dice Trail Ghosts").
                    AddComponent<ShivSliceAndDiceTrailGhost>();
            ghost.body = body;
            ghost.model = body.modelLocator.modelTransform;
            ghost.start = startFeet;
            ghost.direction = direction.sqrMagnitude > 0.001f ?
                direction.normalized : body.transform.forward;
            ghost.distance = distance;
            ghost.duration = Mathf.Max(0.05f, duration);
            ghost.bodyOffset = body.transform.position - body.footPosition;
        }

        /// <summary>
        /// Joins names from t up to, but not including, root: a Spine under Hips under the root
        /// yields "Hips/Spine", so copy and model paths compare alike.
        /// </summary>
        static string PathOf(Transform t, Transform root)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null && p != root; p = p.parent)
                path = p.name + "/" + path;
            return path;
        }

        static Transform poolRoot;
        // The model whose bone paths the dictionary below was last built from,
        // so a whole batch of ghosts shares one walk of Shiv's hierarchy
        // instead of each re-walking it and allocating a string per bone.
        static Transform pathsModel;

        /// <summary>
        /// Created once, inactive and kept across scene loads, so parked copies stay hidden and
        /// survive level changes.
        /// </summary>
        static Transform PoolRoot()
        {
            if (poolRoot == null)
            {
                GameObject root = new GameObject("Shiv Slice and Dice Trail Ghost Pool");
                root.SetActive(false);
                Object.DontDestroyOnLoad(root);
                poolRoot = root.transform;
            }
            return poolRoot;
        }

        /// <summary>
        /// Builds one reusable copy: the effect-related parts are stripped and the Animators
        /// disabled so the bones written by PoseCopy are not overwritten, and each bone's path is
        /// cached.
        /// </summary>
        static Pooled MakePooled()
        {
            GameObject copy = Object.Instantiate(ShivSliceAndDiceAssets.meleePrefab, PoolRoot());
            foreach (ShivSliceAndDiceEffectReceiver receiver in
                copy.GetComponentsInChildren<ShivSliceAndDiceEffectReceiver>(true))
                Object.DestroyImmediate(receiver);
            foreach (DestroyOnTimer timer in
                copy.GetComponentsInChildren<DestroyOnTimer>(true))
                Object.DestroyImmediate(timer);
            foreach (EffectComponent effectComponent in
                copy.GetComponentsInChildren<EffectComponent>(true))
                Object.DestroyImmediate(effectComponent);
            foreach (VFXAttributes attributes in
                copy.GetComponentsInChildren<VFXAttributes>(true))
                Object.DestroyImmediate(attributes);
            foreach (NetworkIdentity identity in
                copy.GetComponentsInChildren<NetworkIdentity>(true))
                Object.DestroyImmediate(identity);
            foreach (Animator animator in copy.GetComponentsInChildren<Animator>(true))
                animator.enabled = false;
            // GetComponentsInChildren includes the copy's own transform, hence the arrays are one
            // shorter and the root is skipped.
            Transform[] all = copy.GetComponentsInChildren<Transform>(true);
            Pooled pooled = new Pooled
            {
                copy = copy,
                bones = new Transform[all.Length - 1],
                paths = new string[all.Length - 1]
            };
            int n = 0;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == copy.transform)
                    continue;
                pooled.bones[n] = all[i];
                pooled.paths[n++] = PathOf(all[i], copy.transform);
            }
            return pooled;
        }

        /// <summary>
        /// A destroyed copy compares equal to null under Unity, so such entries are popped and
        /// discarded until a live one or a new copy turns up.
        /// </summary>
        static Pooled Take()
        {
            while (pool.Count > 0)
            {
                Pooled pooled = pool.Pop();
                if (pooled.copy != null)
                    return pooled;
            }
            return MakePooled();
        }

        /// <summary>
        /// Deactivates the copy; beyond PoolLimit spare entries it is destroyed, otherwise it is
        /// parked under the pool root.
        /// </summary>
        static void Return(Pooled pooled)
        {
            if (pooled == null || pooled.copy == null)
                return;
            pooled.copy.SetActive(false);
            if (pool.Count >= PoolLimit)
                Object.Destroy(pooled.copy);
            else
            {
                pooled.copy.transform.SetParent(PoolRoot(), false);
                pool.Push(pooled);
            }
        }

        /// <summary>
        /// Resolves, once per copy and model, which model transform feeds each copy bone; a copy
        /// already paired with this model keeps its mapping.
        /// </summary>
        static void Pair(Pooled pooled, Transform model)
        {
            if (pooled.pairedModel == model && pooled.modelBones != null)
                return;
            if (pathsModel != model)
            {
                modelPaths.Clear();
                // If two transforms share a path, the later one in the hierarchy wins the
                // dictionary slot.
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    if (t != model)
                        modelPaths[PathOf(t, model)] = t;
                pathsModel = model;
            }
            // Bones with no matching path stay null and PoseCopy leaves them at the prefab's pose.
            pooled.modelBones = new Transform[pooled.bones.Length];
            pooled.matched = 0;
            for (int bone = 0; bone < pooled.bones.Length; bone++)
            {
                Transform match;
                if (modelPaths.TryGetValue(pooled.paths[bone], out match))
                {
                    pooled.modelBones[bone] = match;
                    pooled.matched++;
                }
            }
            pooled.pairedModel = model;
        }

        /// <summary>
        /// Takes a copy, pairs it with this body's model and holds it for the next path point in
        /// order.
        /// </summary>
        void Prepare()
        {
            Pooled pooled = Take();
            Pair(pooled, model);
            held.Add(pooled);
        }

        /// <summary>
        /// Copies each matched bone's local position, rotation and scale from the live model at
        /// this moment; with the copy's Animators disabled, that pose stays.
        /// </summary>
        GameObject PoseCopy(Pooled pooled, Vector3 feet)
        {
            for (int bone = 0; bone < pooled.bones.Length; bone++)
            {
                Transform source = pooled.modelBones[bone];
                if (source == null)
                    continue;
                Transform target = pooled.bones[bone];
                target.localPosition = source.localPosition;
                target.localRotation = source.localRotation;
                target.localScale = source.localScale;
            }
            GameObject copy = pooled.copy;
            // The copy stays inactive, now under this object, until its point is passed; the
            // position set here is the nominal spot on the straight path and is replaced when it
            // shows.
            copy.SetActive(false);
            copy.transform.SetParent(transform, false);
            copy.transform.localScale = model.localScale;
            copy.transform.SetPositionAndRotation(feet + bodyOffset,
                Util.QuaternionSafeLookRotation(direction));
            return copy;
        }

        /// <summary>
        /// Only copies still parked under the pool root, taken but never posed, are put back; posed
        /// copies are children of this object and go with it.
        /// </summary>
        void OnDestroy()
        {
            foreach (Pooled pooled in held)
                if (pooled.copy != null && pooled.copy.transform.parent == poolRoot &&
                    pool.Count < PoolLimit)
                    pool.Push(pooled);
            held.Clear();
        }

        /// <summary>
        /// With duration 0.4 the points are passed at ages 0.1 and 0.3; each point records the
        /// body's feet and facing once, on the first frame at or past its time.
        /// </summary>
        void RecordPasses()
        {
            if (passed == null)
            {
                passed = new bool[PathPoints.Length];
                passFeet = new Vector3[PathPoints.Length];
                passFacing = new Quaternion[PathPoints.Length];
                passAge = new float[PathPoints.Length];
            }
            for (int i = 0; i < PathPoints.Length; i++)
            {
                if (passed[i] || age < duration * PathPoints[i] || body == null)
                    continue;
                passed[i] = true;
                passAge[i] = age;
                passFeet[i] = body.footPosition;
                // Which way Shiv was actually running through that point: a lag
                // ghost facing where the dash has since gone was the worst tell
                // that it was not Shiv's own.
                passFacing[i] = model != null ? model.rotation :
                    Util.QuaternionSafeLookRotation(direction);
            }
        }

        void Update()
        {
            using (ShivPerf.Scope scope = ShivPerf.Time("trail ghosts"))
            UpdateTimed();
        }
        void UpdateTimed()
        {
            age += Time.deltaTime;
            RecordPasses();
            // Until bake, each frame may prepare one more copy; at BakeAt the copies are posed
            // together from the model's pose at that moment.
            if (!baked)
            {
                // A model gone before baking leaves nothing to pose, so the whole object is
                // dropped.
                if (model == null)
                {
                    baked = true;
                    Object.Destroy(gameObject);
                    return;
                }
                try
                {
                    // Copies are prepared one a frame until the pose time,
                    // then any still missing are made at once.
                    if (held.Count < PathPoints.Length && age < BakeAt)
                        Prepare();
                    if (age < BakeAt)
                        return;
                    while (held.Count < PathPoints.Length)
                        Prepare();
                }
                catch (System.Exception exception)
                {
                    Debug.LogError("[Shiv Slice and Dice] Trail ghost copy failed: " +
                        exception.Message);
                }
                // After a failure before BakeAt the next frame tries again; after BakeAt baking
                // goes ahead with whatever copies were prepared.
                if (age < BakeAt)
                    return;
                baked = true;
                copies = new GameObject[PathPoints.Length];
                runtimes = new ShivSliceAndDiceGhostRuntime[PathPoints.Length];
                shownAt = new float[PathPoints.Length];
                used = new Pooled[PathPoints.Length];
                // Bounded by held.Count, so slots without a prepared copy stay null and are
                // skipped later.
                for (int i = 0; i < copies.Length && i < held.Count; i++)
                {
                    shownAt[i] = -1f;
                    used[i] = held[i];
                    copies[i] = PoseCopy(held[i], start + direction * distance * PathPoints[i]);
                    runtimes[i] = held[i].runtime;
                }
                if (held.Count > 0)
                {
                if (reports++ < 3)
                    Debug.Log("[Shiv Slice and Dice] Trail ghosts posed: " +
                        held[0].matched + " of " +
                        modelPaths.Count +
                        " transforms matched Shiv's pose (pooled: " +
                        pool.Count + " spare).");
                }
                return;
            }
            // Until bake finishes this is still null and nothing is updated.
            if (copies == null)
                return;
            bool anyAlive = false;
            for (int i = 0; i < copies.Length; i++)
            {
                if (copies[i] == null)
                    continue;
                // Each clone appears once Shiv is a moment past the point it
                // belongs to, so it reads as a trail left behind rather than a
                // duplicate placed ahead of him.
                if (shownAt[i] < 0f && passed != null && passed[i] &&
                    age >= passAge[i] + ShowDelay)
                {
                    shownAt[i] = age;
                    // Placed where Shiv was, facing the way he ran, when he
                    // passed the point.
                    copies[i].transform.SetPositionAndRotation(
                        passFeet[i] + bodyOffset, passFacing[i]);
                    copies[i].SetActive(true);
                    // The ghost runtime is added here, when the copy shows, not
                    // when it was posed at the start: twelve effects at once
                    // with light and sound each was enough to lag the game.
                    if (runtimes[i] == null)
                        runtimes[i] = used[i].runtime =
                            copies[i].AddComponent<ShivSliceAndDiceGhostRuntime>();
                    runtimes[i].lifetimeOverride = Life;
                    runtimes[i].Begin(ShivSliceAndDiceAssets.settings, false);
                }
                // A copy not yet shown keeps the object alive while it waits, unless the body is
                // gone before reaching its point, so it never shows.
                if (shownAt[i] < 0f)
                {
                    anyAlive |= body != null || passed[i];
                    continue;
                }
                // Each copy plays for Life seconds from its own show time, then is hidden but kept
                // until all are done.
                float localAge = age - shownAt[i];
                if (localAge < Life)
                {
                    anyAlive = true;
                    runtimes[i].Sample(localAge);
                }
                else if (copies[i].activeSelf)
                    copies[i].SetActive(false);
            }
            // Once nothing is waiting or playing, the copies are returned first, which moves or
            // destroys them before this object is destroyed.
            if (anyAlive)
                return;
            foreach (Pooled pooled in held)
                Return(pooled);
            held.Clear();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Runs on an existing object; Begin must be called before Update does anything, and the object
    /// destroys itself once the trails have faded.
    /// </summary>
    public sealed class ShivSliceAndDiceDashDriver : MonoBehaviour
    {
        CharacterBody body;
        ShivSliceAndDiceDashRuntime visual;
        float startedAt;
        float sampledAge;
        Vector3 feet;
        bool stopped;

        public void Begin(CharacterBody actor, Vector3 direction, float duration)
        {
            body = actor;
            startedAt = Time.time;
            feet = body.footPosition;
            visual = gameObject.AddComponent<ShivSliceAndDiceDashRuntime>();
            visual.Configure(ShivSliceAndDiceAssets.settings);
            visual.duration = duration;
            direction.y = 0f;
            // A near-zero direction falls back to world forward, not the body's.
            visual.pathHeading = Util.QuaternionSafeLookRotation(
                direction.sqrMagnitude > 0.001f ? direction : Vector3.forward);
            Transform model = body.modelLocator == null ?
                null : body.modelLocator.modelTransform;
            visual.Begin(model == null ?
                    body.gameObject : model.gameObject,
                ShivSliceAndDiceAssets.ViewCamera(),
                feet,
                Grounded());
        }

        bool Grounded()
        {
            return Physics.Raycast(feet + Vector3.up * 0.35f,
                Vector3.down,
                out RaycastHit hit,
                1.6f,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Can run only once: it freezes the last foot position and drops the body, so later
        /// samples stay in place while emission stops.
        /// </summary>
        public void Stop()
        {
            if (stopped || visual == null)
                return;
            stopped = true;
            if (body != null)
                feet = body.footPosition;
            visual.StopEmission(Time.time - startedAt);
            body = null;
        }

        void Update()
        {
            using (ShivPerf.Scope scope = ShivPerf.Time("dash trail"))
            UpdateTimed();
        }
        void UpdateTimed()
        {
            if (visual == null)
                return;
            // A missing body or a dead or missing health component stops the trail automatically.
            if (!stopped && (body == null || body.healthComponent == null ||
                !body.healthComponent.alive))
                Stop();
            float age = Time.time - startedAt;
            Vector3 target = !stopped && body != null ?
                body.footPosition : feet;
            float previousAge = sampledAge;
            Vector3 previousFeet = feet;
            // Samples in 1/120 s steps, moving the feet linearly from the last sample to the body:
            // a frame from age 0 to 0.025 samples at about 0.0083, 0.0167 and 0.025, and only the
            // last is flagged as the final sample.
            while (sampledAge < age)
            {
                sampledAge = Mathf.Min(age, sampledAge + 1f / 120f);
                feet = Vector3.Lerp(previousFeet,
                    target,
                    Mathf.InverseLerp(previousAge, age, sampledAge));
                visual.Sample(sampledAge,
                    feet,
                    Grounded(),
                    sampledAge >= age);
            }
            // Kept 0.3 s past the trail duration plus its ground lifetime.
            if (age >= visual.duration + visual.groundLifetime + 0.3f)
                Destroy(gameObject);
        }
    }

    /// <summary>
    /// Sits on spawned effect prefabs and reads its target and delay from the EffectComponent on
    /// its first Update; Kind picks a contact runtime, a shadow ghost or a melee ghost that follows
    /// its target.
    /// </summary>
    public sealed class ShivSliceAndDiceEffectReceiver : MonoBehaviour
    {
        public enum Kind
        {
            Contact,
            Shadow,
            Melee
        }

        public Kind kind;
        bool initialized;
        bool contactStarted;
        float startedAt;
        float delay;
        GameObject target;
        Vector3 followOffset;
        ShivSliceAndDiceGhostRuntime ghost;
        ShivSliceAndDiceContactRuntime contact;
        bool slashShown;
        static GameObject mercSlash;
        /// <summary>
        /// Static, so the lookup is tried once per process; a failed or empty result is not retried
        /// or warned about again.
        /// </summary>
        static bool mercSlashSearched;

        void ShowMercSlash()
        {
            if (!mercSlashSearched)
            {
                mercSlashSearched = true;
                try
                {
                    mercSlash = LegacyResourcesAPI.Load<GameObject>(
                        "Prefabs/Effects/OmniEffect/OmniImpactVFXSlashMerc");
                }
                catch (System.Exception exception)
                {
                    Debug.LogWarning("[Shiv Slice and Dice] Mercenary slash lookup failed: " +
                        exception.Message);
                }
                if (mercSlash == null)
                    Debug.LogWarning("[Shiv Slice and Dice] OmniImpactVFXSlashMerc not found; "
                        + "no RoR2 slash on the ghost hit.");
            }
            if (mercSlash == null)
                return;
            CharacterBody targetBody = target == null ?
                null : target.GetComponent<CharacterBody>();
            // Appears at the target's core, or one unit ahead of this effect when the target has
            // no body.
            Vector3 at = targetBody != null ? targetBody.corePosition :
                transform.position + transform.forward;
            // The last argument is false, so the effect is shown locally and not transmitted.
            EffectManager.SimpleEffect(mercSlash, at, transform.rotation, false);
        }

        void Update()
        {
            using (ShivPerf.Scope scope = ShivPerf.Time("ghost/contact fx"))
            UpdateTimed();
        }
        void UpdateTimed()
        {
            // Requires an EffectComponent on the same object; copies made by this code strip both
            // components together so they never run this path.
            if (!initialized)
            {
                EffectComponent effectComponent = GetComponent<EffectComponent>();
                target =
                    effectComponent.effectData.ResolveNetworkedObjectReference();
                delay = effectComponent.effectData.genericFloat;
                startedAt = Time.time;
                initialized = true;
                if (kind == Kind.Contact)
                {
                    contact = gameObject.AddComponent<
                        ShivSliceAndDiceContactRuntime>();
                    contact.Configure(
                        ShivSliceAndDiceAssets.settings);
                    contact.pathHeading = transform.rotation;
                }
                else
                {
                    ghost = gameObject.AddComponent<
                        ShivSliceAndDiceGhostRuntime>();
                    ghost.Begin(ShivSliceAndDiceAssets.settings,
                        kind == Kind.Melee);
                    if (target != null)
                    {
                        CharacterBody targetBody =
                            target.GetComponent<CharacterBody>();
                        // The offset is taken from the target's core, or its transform when it has
                        // no body, and kept for following.
                        followOffset = transform.position -
                            (targetBody == null ? target.transform.position :
                            targetBody.corePosition);
                    }
                }
            }
            // genericFloat delays the effect: with delay 0.1, 0.25 s after the first frame age is
            // 0.15, and it is negative before the delay ends.
            float age = Time.time - startedAt - delay;
            if (kind == Kind.Contact)
            {
                if (age < 0f)
                    return;
                if (!contactStarted)
                {
                    contact.Begin(target,
                        ShivSliceAndDiceAssets.ViewCamera(),
                        transform.position);
                    contactStarted = true;
                }
                contact.Sample(age);
                return;
            }
            // The melee ghost follows its target while the target lives,
            // keeping its starting offset from the target's core.
            if (kind == Kind.Melee && target != null)
            {
                CharacterBody targetBody =
                    target.GetComponent<CharacterBody>();
                HealthComponent targetHealth =
                    target.GetComponent<HealthComponent>();
                // A target without a health component is still followed; a dead one is not, so the
                // ghost stays where it last was.
                if (targetHealth == null || targetHealth.alive)
                    transform.position = (targetBody == null ?
                        target.transform.position :
                        targetBody.corePosition) + followOffset;
            }
            ghost.Sample(age);
            // Once the echo contact delay has passed, RoR2's Mercenary slash
            // effect is shown on the target a single time.
            if (kind == Kind.Melee && !slashShown &&
                age >= ShivSliceAndDiceAssets.settings.echoContactDelay)
            {
                slashShown = true;
                if (target != null &&
                    ShivSliceAndDiceDashRuntime.DeadlockTrails &&
                    ShivSliceAndDiceGhostRuntime.Ror2Glow)
                    ShowMercSlash();
            }
            // A positive lifetime override wins; otherwise shadows and melee ghosts use their own
            // lifetimes from the settings.
            float limit = ghost.lifetimeOverride > 0f ?
                ghost.lifetimeOverride : kind == Kind.Shadow ?
                ShivSliceAndDiceAssets.settings.shadowLifetime :
                ShivSliceAndDiceAssets.settings.meleeLifetime;
            if (age >= limit)
                Destroy(gameObject);
        }
    }
}
