// The host's part, and no more: the loader, the game's content loading, a run with Shiv for the local player,
// then one script command a line (from a file or standard input), printing what the game shows.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Every number in a command is parsed with the invariant culture, so "0.5" reads the same on
    /// any machine locale; F and V both go through it.
    /// </summary>
    static readonly CultureInfo inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns 1 when no body comes back from starting the run, and 0 once the script input runs
    /// out; a failing command prints its error and does not end the loop.
    /// </summary>
    static int Main(string[] args)
    {
        // The flag may sit anywhere in args; because it starts with "--", the loop below neither
        // takes it as an option nor as a script path.
        bool withOptions = !args.Contains("--no-riskofoptions");
        var difficulty = DifficultyIndex.Rainstorm;
        uint skin = 0;
        string config = Path.Combine(Directory.GetCurrentDirectory(), "config"), script = null;
        // A value option takes the next argument through ++i, so "--config" as the last argument
        // throws before the run starts. Unknown "--" words are skipped, and the last bare word is
        // the script.
        for (int i = 0; i < args.Length; i++)
        {
            // Enum names match without regard to case; a name not in DifficultyIndex throws.
            if (args[i] == "--difficulty") difficulty = Enum.Parse<DifficultyIndex>(args[++i], true);
            else if (args[i] == "--config") config = args[++i];
            else if (args[i] == "--skin") skin = uint.Parse(args[++i]);
            else if (!args[i].StartsWith("--")) script = args[i];
        }
        // Creates the folder if it is missing and does nothing if it already exists.
        Directory.CreateDirectory(config);
        Console.WriteLine("config folder: " + config);

        // The steps run in this order: boot, start the plugins with the config folder, load
        // content, then start the run. Catalog later looks the mod's pack up among the loaded
        // content packs.
        StubGame.Boot();
        // The third argument is empty by default and holds the one id only when --no-riskofoptions
        // is given.
        Chainloader.Start(AppContext.BaseDirectory, config, withOptions ? new string[0] : new[] { "com.rune580.riskofoptions" });
        StubGame.LoadContent();
        CharacterBody shiv = StubGame.StartRun("DeadlockShivBody", difficulty, skin);
        if (shiv == null) return 1;
        // One step after the run starts, then CreatedRoots is emptied, so a later "effects" lists
        // only objects made while the script ran.
        StubEngine.Step();
        StubEngine.CreatedRoots.Clear();
        Console.WriteLine($"run started: {shiv.name} on {difficulty}");

        // A script path reads that file, otherwise standard input; either way the loop stops at
        // end of input.
        TextReader input = script != null ? new StreamReader(script) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // Everything from the first '#' is dropped and empty words are removed, so "wait 1   #
            // pause" gives ["wait", "1"]. The echo shows these normalised words, not the raw line.
            string[] w = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            Console.WriteLine("> " + string.Join(" ", w));
            try { Command(w); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        return 0;
    }

    static float F(string s) => float.Parse(s, inv);
    /// <summary>
    /// Reads words at, at+1 and at+2 as x, y, z. "box 0 1 2 3 3 3" gives position (0, 1, 2) from
    /// index 1 and size (3, 3, 3) from index 4.
    /// </summary>
    static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));

    static void Command(string[] w)
    {
        switch (w[0])
        {
            case "spawn":
            case "boss":
                // spawn and boss share this path, and the flag is true only for "boss". The
                // position comes from words 2 to 4.
                CharacterBody m = StubGame.SpawnMonster(w[1], V(w, 2), w[0] == "boss");
                Console.WriteLine(m != null ? $"spawned {m.name}" : "no such body");
                break;
            case "box":
                // A bare collider on the world layer, placed by words 1 to 3 and sized by words 4
                // to 6. Nothing here removes it.
                var box = new GameObject("Box");
                box.layer = LayerIndex.world.intVal;
                box.transform.position = V(w, 1);
                box.AddComponent<BoxCollider>().size = V(w, 4);
                break;
            case "key":
                // The third word "down" presses the key and any other word releases it. One step
                // follows so the change is read at once.
                Input.StubSetKey(Enum.Parse<KeyCode>(w[1], true), w[2] == "down");
                StubEngine.Step();
                break;
            case "aim":
                // Aim receives a direction, the given point minus the body's aim origin, not the
                // point itself.
                StubGame.Aim(V(w, 1) - StubGame.localBody.inputBank.aimOrigin);
                break;
            case "move":
                // The axes stay at these values until the next move; nothing steps here, so they
                // apply from the next command that advances the engine.
                Input.StubSetAxis("Horizontal", F(w[1]));
                Input.StubSetAxis("Vertical", F(w[2]));
                break;
            case "wait":
                StubEngine.Run(F(w[1]));
                break;
            case "hit":
                Hit(F(w[1]));
                break;
            case "item": // as a pickup would: the local master's inventory gets the item
                // The item is named by its numeric index; the count defaults to 1 when the third
                // word is absent.
                StubGame.localBody.master.inventory.GiveItem((ItemIndex)int.Parse(w[1]), w.Length > 2 ? int.Parse(w[2]) : 1);
                StubEngine.Step();
                break;
            case "status": Status(); break;
            case "hud": Hud(); break;
            case "sounds": Sounds(); break;
            case "token": Console.WriteLine(Language.GetString(w[1])); break;
            case "options": Options(); break;
            case "catalog": Catalog(); break;
            case "find": Find(string.Join(" ", w.Skip(1))); break;
            case "effects":
                // A destroyed object converts to false, which marks it "(gone)". The list is
                // cleared after printing, so each call shows only the roots created since the last
                // one.
                foreach (GameObject go in StubEngine.CreatedRoots)
                    Console.WriteLine($"{go.name} at {go.transform.position}{(go ? "" : " (gone)")}");
                StubEngine.CreatedRoots.Clear();
                break;
            case "camera":
                foreach (var o in StubGame.localBody.GetComponent<CameraTargetParams>().cameraParamsOverrides)
                    Console.WriteLine($"override priority {o.priority} alpha {o.alpha:0.##} fov {o.cameraParamsData.fov.value:0.#} position {o.cameraParamsData.idealLocalCameraPos.value}");
                break;
            case "ragdoll":
                // The true argument also gathers bones under inactive children. For each bone,
                // ignored counts the other bones whose collider pair is set to ignore collisions
                // with this one.
                Rigidbody[] bones = StubGame.localBody.modelLocator.modelTransform.GetComponentsInChildren<Rigidbody>(true);
                foreach (Rigidbody r in bones)
                {
                    Joint joint = r.GetComponent<Joint>();
                    Collider collider = r.GetComponent<Collider>();
                    int ignored = bones.Count(o => o != r && Physics.GetIgnoreCollision(collider, o.GetComponent<Collider>()));
                    Console.WriteLine($"{r.name}: collider {(collider.enabled ? "on" : "off")}, {(r.isKinematic ? "kinematic" : "dynamic")}, joint to {(joint != null && joint.connectedBody != null ? joint.connectedBody.name : "none")}, ignores {ignored} of the other bones");
                }
                break;
            case "gui":
                foreach (StubGUIDrawing d in GUI.StubDrawn)
                    Console.WriteLine((d.texture != null ? $"texture {d.texture.width}x{d.texture.height}" : "label \"" + d.text + "\"") + $" at {d.position} colour {d.color}");
                break;
            case "net":
                foreach (var sent in R2API.Networking.NetworkingAPI.StubSent) Console.WriteLine($"message {sent.type.Name}: {sent.bytes.Length} bytes");
                R2API.Networking.NetworkingAPI.StubSent.Clear();
                break;
            case "end":
                // Only "win" asks for a win; any other word asks for a loss. A null report prints
                // as a loss.
                RunReport report = StubGame.EndRun(w[1] == "win");
                Console.WriteLine("game over: " + (report != null && report.gameEnding.isWin ? "win" : "loss"));
                foreach (string a in StubGame.grantedAchievements) Console.WriteLine("achievement granted: " + a);
                break;
            case "lobby":
                GameObject display = StubGame.Lobby("DeadlockShivBody");
                StubEngine.Step();
                Console.WriteLine(display != null ? "lobby shows " + display.name : "no display");
                // Printing the sounds here also empties both sound lists, so the lobby's sounds do
                // not show up in a later "sounds".
                Sounds();
                break;
            default: Console.WriteLine("unknown command"); break;
        }
    }

    // A monster hits Shiv: the nearest living monster is the attacker.
    static void Hit(float amount)
    {
        CharacterBody shiv = StubGame.localBody;
        // Any other living body counts, whatever its team, and the nearest wins by squared
        // distance, which orders the same as distance without a square root. With none, attacker
        // and inflictor stay null.
        CharacterBody attacker = CharacterBody.readOnlyInstancesList
            .Where(b => b != shiv && b.healthComponent.alive)
            .OrderBy(b => (b.transform.position - shiv.transform.position).sqrMagnitude).FirstOrDefault();
        shiv.healthComponent.TakeDamage(new DamageInfo
        {
            damage = amount,
            attacker = attacker != null ? attacker.gameObject : null,
            inflictor = attacker != null ? attacker.gameObject : null,
            position = shiv.corePosition,
            procCoefficient = 1f,
        });
        // The engine steps once so the damage's effects appear before the next command.
        StubEngine.Step();
    }

    static void Status()
    {
        // A copy of the instance list is walked. Shield, barrier and DEAD are appended only when
        // they apply.
        foreach (CharacterBody b in CharacterBody.readOnlyInstancesList.ToList())
        {
            HealthComponent h = b.healthComponent;
            var sb = new StringBuilder();
            sb.Append($"{b.name} [{b.teamComponent.teamIndex}] at {b.transform.position}: health {h.health:0.#}/{h.fullHealth:0.#}");
            if (h.shield > 0f) sb.Append($" shield {h.shield:0.#}");
            if (h.barrier > 0f) sb.Append($" barrier {h.barrier:0.#}");
            if (!h.alive) sb.Append(" DEAD");
            // Tests every buff def, skips null entries, and lists each one with a positive count
            // as "name xN".
            string buffs = string.Join(", ", BuffCatalog.buffDefs.Where(d => d != null && b.GetBuffCount(d) > 0).Select(d => $"{d.name} x{b.GetBuffCount(d)}"));
            if (buffs.Length > 0) sb.Append(" buffs: " + buffs);
            Console.WriteLine(sb);
            // A body without a model locator or model transform gives no model, so its overlay
            // line is skipped.
            CharacterModel model = b.modelLocator != null && b.modelLocator.modelTransform != null ? b.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (model != null && model.temporaryOverlays.Count > 0)
                Console.WriteLine("    overlays: " + string.Join(", ", model.temporaryOverlays.Select(o => o.materialInstance != null ? o.materialInstance.name : "none")));
            if (b.skillLocator != null)
                foreach (GenericSkill s in b.skillLocator.allSkills)
                    if (s != null && s.skillDef != null)
                        Console.WriteLine($"    {s.skillName ?? s.skillDef.skillName}: stock {s.stock}/{s.maxStock} cooldown {s.cooldownRemaining:0.0}");
            foreach (var line in ShivLines(b)) Console.WriteLine("    " + line);
        }
    }

    /// <summary>
    /// Yields one line for each of these components the body carries, so bodies without them add
    /// nothing. A RageFraction of 0.375 prints as 38 percent.
    /// </summary>
    static System.Collections.Generic.IEnumerable<string> ShivLines(CharacterBody b)
    {
        var clip = b.GetComponent<ShivMod.Survivors.Shiv.Components.ShivWeaponClip>();
        if (clip != null) yield return $"ammo {clip.Ammo}/{ShivMod.Survivors.Shiv.Components.ShivWeaponClip.clipSize}";
        var move = b.GetComponent<ShivMod.Survivors.Shiv.Components.ShivDeadlockMovement>();
        if (move != null) yield return $"stamina {move.Stamina:0.##}/{ShivMod.Survivors.Shiv.Components.ShivDeadlockMovement.maxStamina}";
        var rage = b.GetComponent<ShivMod.Survivors.Shiv.Components.ShivRageController>();
        if (rage != null) yield return $"rage {rage.RageFraction:P0}{(rage.IsEnraged ? " FULL" : "")}";
        var blood = b.GetComponent<ShivMod.Survivors.Shiv.Components.ShivBloodlettingController>();
        if (blood != null) yield return $"deferred damage {blood.CurrentDeferredDamage:0.#}";
    }

    static void Hud()
    {
        HUD hud = StubGame.localHud;
        if (hud == null) { Console.WriteLine("no HUD"); return; }
        Walk(hud.transform, "");
    }

    /// <summary>
    /// Depth-first and pre-order, and an inactive object ends its whole branch. The path joins
    /// names with '/', starting from the HUD root.
    /// </summary>
    static void Walk(Transform t, string path)
    {
        if (!t.gameObject.activeInHierarchy) return;
        path = path.Length == 0 ? t.name : path + "/" + t.name;
        var parts = new System.Collections.Generic.List<string>();
        var text = t.GetComponent<UnityEngine.UI.Text>();
        if (text != null && !string.IsNullOrEmpty(text.text)) parts.Add("text \"" + text.text + "\"");
        var tmp = t.GetComponent<TMPro.TextMeshProUGUI>();
        if (tmp != null && !string.IsNullOrEmpty(tmp.text)) parts.Add("text \"" + tmp.text + "\"");
        var image = t.GetComponent<UnityEngine.UI.Image>();
        var item = t.GetComponent<ItemIcon>();
        if (item != null) parts.Add($"item {(int)item.itemIndex} x{item.itemCount}");
        if (image != null && image.type == UnityEngine.UI.Image.Type.Filled) parts.Add($"fill {image.fillAmount:0.##}");
        // What the mod's HUDs change to show a value: glyph text, colour, group alpha, a bar's width or anchor span.
        Component glyphs = (Component)t.GetComponent<ShivMod.Survivors.Shiv.Components.ShivDeadlockDigits>() ?? t.GetComponent<ShivMod.Survivors.Shiv.TopBar.ShivTopBarText>();
        if (glyphs != null)
        {
            // The text the glyph component last laid out, and its tint.
            var laidOut = (string)glyphs.GetType().GetField("shown", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(glyphs);
            var tint = (Color)glyphs.GetType().GetField("color", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(glyphs);
            if (laidOut != null) parts.Add("glyphs \"" + laidOut + "\"");
            if (tint != Color.white) parts.Add("colour " + tint);
        }
        bool drawn = image != null && image.enabled;
        if (drawn && image.color != Color.white) parts.Add("colour " + image.color);
        var rect = (RectTransform)t;
        // The span is printed when a drawn image's x anchors differ and do not cover the full 0 to
        // 1 range: anchors 0 and 0.4 print "span 0-0.4", while a full stretch prints nothing.
        // Otherwise, with equal x anchors, the width is printed for a drawn image with no sprite
        // or for any object with a RectMask2D, since && binds before ||.
        if (drawn && rect.anchorMin.x != rect.anchorMax.x && (rect.anchorMin.x > 0f || rect.anchorMax.x < 1f)) parts.Add($"span {rect.anchorMin.x:0.##}-{rect.anchorMax.x:0.##}");
        else if (rect.anchorMin.x == rect.anchorMax.x && (drawn && image.sprite == null || t.GetComponent<UnityEngine.UI.RectMask2D>() != null)) parts.Add($"width {rect.sizeDelta.x:0.#}");
        // A drawn image with nothing else to report still gets "shown", so its line is not
        // dropped.
        if (drawn && parts.Count == 0) parts.Add("shown");
        var group = t.GetComponent<CanvasGroup>();
        // A group at zero alpha replaces every part collected so far with "alpha 0", and the early
        // return below then skips its children.
        if (group != null && group.alpha <= 0f) parts = new System.Collections.Generic.List<string> { "alpha 0" };
        else if (group != null && group.alpha < 1f) parts.Add($"alpha {group.alpha:0.##}");
        if (parts.Count > 0) Console.WriteLine(path + ": " + string.Join(", ", parts));
        // A glyph component's children are its glyphs; a hidden group hides its children.
        if (glyphs != null || group != null && group.alpha <= 0f) return;
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), path);
    }

    static void Options()
    {
        // Options are found by the mod's MODUID. Each option prints its type name, config section,
        // name and value.
        if (!RiskOfOptions.ModSettingsManager.StubMods.TryGetValue(ShivMod.ShivPlugin.MODUID, out var mod)) { Console.WriteLine("no options"); return; }
        Console.WriteLine("description: " + mod.description);
        foreach (var o in mod.options) Console.WriteLine($"{o.GetType().Name} [{o.Entry.Definition.Section}] {o.Name} = {o.Value}");
    }

    static void Catalog()
    {
        // The numbers after '#' are catalog indices. If no pack has this identifier, the first
        // loop throws and Main prints the error.
        ContentPack pack = RoR2.ContentManagement.ContentManager.allLoadedContentPacks.Find(p => p.identifier == ShivMod.ShivPlugin.MODUID);
        foreach (GameObject body in pack.bodyPrefabs)
        {
            Console.WriteLine($"body {body.name} #{(int)BodyCatalog.FindBodyIndex(body)}");
            foreach (GenericSkill slot in body.GetComponents<GenericSkill>())
                Console.WriteLine($"    {slot.skillName}: " + string.Join(", ", slot.skillFamily.variants.Select(v => $"{v.skillDef.skillName} #{v.skillDef.skillIndex}")));
            var skins = body.GetComponentInChildren<ModelSkinController>(true);
            for (int i = 0; i < skins.skins.Length; i++)
                Console.WriteLine($"    skin {i} {skins.skins[i].name}: " + (skins.skins[i].unlockableDef != null ? "needs " + skins.skins[i].unlockableDef.cachedName : "unlocked"));
        }
        foreach (GameObject master in pack.masterPrefabs) Console.WriteLine($"master {master.name} #{(int)MasterCatalog.FindMasterIndex(master)}");
        foreach (SurvivorDef survivor in pack.survivorDefs) Console.WriteLine($"survivor {survivor.cachedName} #{(int)survivor.survivorIndex}");
        Console.WriteLine("entity states: " + string.Join(", ", pack.entityStateTypes.Select(t => t.Name)));
        Console.WriteLine("buffs: " + string.Join(", ", pack.buffDefs.Select(b => $"{b.name} #{(int)b.buffIndex}")));
        Console.WriteLine("effects: " + string.Join(", ", pack.effectDefs.Select(e => $"{e.prefab.name} #{(int)e.index}")));
        Console.WriteLine("sound events: " + string.Join(", ", pack.networkSoundEventDefs.Select(e => $"{e.eventName} #{(int)e.index}")));
        Console.WriteLine("unlockables: " + string.Join(", ", pack.unlockableDefs.Select(u => $"{u.cachedName} #{(int)u.index}")));
    }

    // Each live object of the name: active, position, scale, and its children's active state.
    static void Find(string name)
    {
        // The search also returns inactive objects, which print as "inactive"; objects flagged
        // StubIsAssetTree are skipped. Children show activeSelf, their own flag, regardless of
        // their parents.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name && !g.StubIsAssetTree))
        {
            Console.WriteLine($"{go.name}: {(go.activeInHierarchy ? "active" : "inactive")} at {go.transform.position} scale {go.transform.lossyScale}");
            for (int i = 0; i < go.transform.childCount; i++)
                Console.WriteLine($"    {go.transform.GetChild(i).name}: {(go.transform.GetChild(i).gameObject.activeSelf ? "active" : "inactive")}");
        }
    }

    // Posted events, then stopped ones, since the last call.
    static void Sounds()
    {
        // Each list is printed under its prefix and then cleared, so a later call shows only
        // events recorded since.
        foreach (var (prefix, list) in new[] { ("sound ", AkSoundEngine.StubPosted), ("stopped ", AkSoundEngine.StubStopped) })
        {
            foreach (var sound in list)
            {
                // Names the events the game knows (its network sound events); the rest show their id.
                var known = RoR2.Audio.NetworkSoundEventCatalog.FindNetworkSoundEventIndex(sound.eventId);
                // Ids found in the network sound event catalog get the event's name appended;
                // others print the sound alone.
                string name = known != RoR2.Audio.NetworkSoundEventIndex.Invalid ? " " + RoR2.Audio.NetworkSoundEventCatalog.GetNetworkSoundEventDef(known).eventName : "";
                Console.WriteLine(prefix + sound + name);
            }
            list.Clear();
        }
    }
}
