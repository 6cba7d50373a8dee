/*
 * Builds the whole catalogue of achievements, tiered challenges, mod-specific entries and profile
 * statistics, and hands each definition to Registry. RegisterAll is the single entry point: it
 * runs the section builders in a fixed order, then declares extra counter keys through
 * Registry.Known. Conditions, goal functions and visibility tests are lambdas stored in the
 * definitions, so they run later, when Registry evaluates them. They read per-game values through
 * G (Registry.GameValue) and lifetime data through Registry.Profile. Lookup helpers turn game
 * identifiers for roles, items, effects, maps, hats and loots into French display names. LootTypes
 * and HatKeys build some goals from objects in the loaded scene. UpdateMeta copies renown and the
 * completion percentage into profile counters, which two tiered entries read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LycansMod.AchievementsMod {
    /// <summary>
    /// Everything is static. LootCache is the only field that any code here changes after the type
    /// is initialized. The other collections are filled by their initializers and are only read
    /// afterwards.
    /// </summary>
    internal static class Defs {
        /// <summary>
        /// Runs each section builder once, in order. Inside Challenges, the ById lookups must come
        /// after the matching Add. RoleAchievements skips native roles in its enum loop so that its
        /// play_/win_ ids are not registered twice.
        /// </summary>
        public static void RegisterAll() {
            Achievements();
            RoleAchievements();
            Cocktails();
            Secrets();
            Challenges();
            ModAchievements();
            Statistics();
            Mixes();
            // These counter keys are declared explicitly rather than through a definition's
            // Counter field. The rainbow condition reads the four game.loot_r keys, big_appetite
            // reads game.food, and m_relight and m_miser count fires_relit and shop_taxes.
            foreach (string k in new[] { "game.loots", "game.food", "game.loot_r0", "game.loot_r1",
                "game.loot_r2", "game.loot_r3", "fires_relit", "shop_taxes" }) Registry.Known(k);
        }

        /// <summary>
        /// Sentinel hat key. HatName returns it for an invalid index and for a hat with no
        /// renderer. HatKeys puts it first, so the hat goals count going bare-headed as one hat.
        /// </summary>
        public const string NoHat = "Sans chapeau";
        /// <summary>
        /// Upper bound on the total number of simultaneous effects that Cocktails enumerates. For a
        /// total t there are (t+1)(t+2)/2 splits into positive, negative and neutral, so totals 1
        /// to 5 give 3+6+10+15+21 = 55 definitions. Keeping it at 9 or below keeps every count a
        /// single digit in the concatenated ComboId.
        /// </summary>
        public const int MaxCombo = 5;

        // ----------------------------------------------------- saisons et météos ---

        public static readonly string[] Seasons = { "Printemps", "Été", "Automne", "Hiver", "Halloween" };
        /// <summary>
        /// Keys 110 to 114 are the Halloween weather ids. The values feed the "Météos d'Halloween"
        /// statistic, and h_weathers uses a goal of 5, the number of entries.
        /// </summary>
        public static readonly Dictionary<int, string> HalloweenWeathers = new Dictionary<int, string> {
            { 110, "Nuit des citrouilles" }, { 111, "Brume spectrale" }, { 112, "Orage maudit" },
            { 113, "Pluie de cendres" }, { 114, "Orage rouge" } };

        /// <summary>
        /// Display order for the weather statistic's full list. m_weather's goal of 6 equals its
        /// length. The names must match the values of WeatherNames so that set entries line up.
        /// </summary>
        public static readonly string[] Weathers = { "Clair", "Nuageux", "Pluie", "Orage", "Brouillard", "Neige" };
        /// <summary>
        /// Maps numeric weather ids to names, and the numbering differs from the order of Weathers:
        /// 5 is cloudy. The game.wkill_w2/w3/w4 keys read in Mixes line up with this table as
        /// storm, fog and snow.
        /// </summary>
        public static readonly Dictionary<int, string> WeatherNames = new Dictionary<int, string> {
            { 0, "Clair" }, { 5, "Nuageux" }, { 1, "Pluie" }, { 2, "Orage" }, { 3, "Brouillard" }, { 4, "Neige" } };

        // --------------------------------------------------------------- rôles ---

        public static readonly string[] NativeRoles = { "Villager", "Wolf", "Hunter", "Alchemist" };
        /// <summary>
        /// Internal role names, including those from mod roles, mapped to French labels. Roles
        /// missing from the table are shown under their raw key by RoleName.
        /// </summary>
        static readonly Dictionary<string, string> RoleNames = new Dictionary<string, string> {
            { "Villager", "Villageois" }, { "Wolf", "Lycan" }, { "Hunter", "Chasseur" },
            { "Alchemist", "Alchimiste" }, { "Alpha", "Alpha" }, { "BigWolf", "Grand Méchant Loup" },
            { "Rat", "Rat" }, { "Maire", "Maire" }, { "Chef", "Cuistot" }, { "LittleGirl", "Petite Fille" },
            { "Snake", "Serpent" }, { "Judge", "Juge" }, { "Merchant", "Marchand" },
            { "Saboteur", "Saboteur" }, { "Carpenter", "Charpentier" }, { "Hermit", "Ermite" },
            { "Porcupines", "Porc-épic" }, { "Knight", "Chevalier" }, { "Necromancer", "Nécromancien" },
            { "Beast", "La Bête" } };
        /// <summary>
        /// Falls back to the input itself, so an unknown key such as "Foo" is displayed as "Foo". A
        /// null role would make the Dictionary lookup throw.
        /// </summary>
        public static string RoleName(string role) { string n; return RoleNames.TryGetValue(role, out n) ? n : role; }

        /// <summary>
        /// Treats a mod role as installed when ExtendedRoles.TryGetDisplay succeeds.
        /// RoleAchievements uses this as the Visible predicate of mod role entries.
        /// </summary>
        static bool RoleInstalled(LycansMods.Shared.ExtendedRole role) {
            // These locals exist only to satisfy the out parameters of TryGetDisplay. Their values
            // are discarded.
            string n; Color c; bool d; Func<bool> s; Func<string> f;
            return LycansMods.Shared.ExtendedRoles.TryGetDisplay(role, out n, out c, out d, out s, out f);
        }

        // --------------------------------------------------------------- objets ---

        public static readonly string[] NativeItems = { "Balle", "Clé", "Cadenas", "Potion", "Fumigène", "Longue-vue", "Piège" };
        /// <summary>
        /// Maps component type names to the same French labels listed in NativeItems. The collector
        /// set is compared against those labels.
        /// </summary>
        static readonly Dictionary<string, string> ItemNames = new Dictionary<string, string> {
            { "BulletItem", "Balle" }, { "KeyItem", "Clé" }, { "LockItem", "Cadenas" }, { "Potion", "Potion" },
            { "SmokeItem", "Fumigène" }, { "SpyglassItem", "Longue-vue" }, { "TrapItem", "Piège" } };

        /// <summary>
        /// Only ids 1 and 2 have names. Any other id becomes "Carte " plus the number, for example
        /// 3 → "Carte 3". The "Cartes jouées" statistic lists exactly the two named strings.
        /// </summary>
        public static string MapName(int map) {
            if (map == 2) return "Le Château";
            if (map == 1) return "Le Village";
            return "Carte " + map;
        }

        /// <summary>
        /// A known type is translated. Otherwise a trailing "Item" is removed, so "CandleItem" →
        /// "Candle", and any other string is returned as is. The type "Item" alone yields an empty
        /// string.
        /// </summary>
        public static string ItemName(string type) { string n; return ItemNames.TryGetValue(type, out n) ? n : (type.EndsWith("Item") ? type.Substring(0, type.Length - 4) : type); }

        // Nom d'un loot d'après son mesh (ou, à défaut, son objet). On retire les suffixes d'instanciation
        // ("(Clone)", "Instance") puis la numérotation ("Bush_045" → "Bush", "Bush (2)" → "Bush").
        public static string LootName(Loot loot) {
            // Starts from the shared mesh name when there is one, because the mesh name can differ
            // from the GameObject name.
            string raw = null;
            // Any exception while reading the collider or mesh is swallowed, and raw stays null.
            // The != null tests use Unity's overloaded equality, which also treats destroyed
            // objects as null.
            try { raw = loot._meshCollider != null && loot._meshCollider.sharedMesh != null ? loot._meshCollider.sharedMesh.name : null; } catch { }
            // Falls back to the GameObject name when there is no mesh or its name is empty.
            if (string.IsNullOrEmpty(raw)) raw = loot.gameObject.name;
            // Removes instantiation markers first, so that the digit rules below see the real end
            // of the name: "Bush_045(Clone)" → "Bush_045".
            string s = raw.Replace("(Clone)", "").Replace(" Instance", "");
            // Removes a trailing parenthesised index such as " (2)". This has to run first because
            // the next pattern cannot match a name that ends in ")". Traced: "Tree_3 (1)" →
            // "Tree_3" here, then "Tree" below.
            s = Regex.Replace(s, @"\s*\(\d+\)$", "");
            // Removes trailing digits together with any underscores, spaces or dots before them:
            // "Bush_045" → "Bush", "Rock.001" → "Rock". Digits that are part of the base name are
            // removed too, as in "Crate2" → "Crate".
            s = Regex.Replace(s, @"[_\s.]*\d+$", "");
            // Remaining underscores become spaces: "Big_Rock" → "Big Rock".
            s = s.Replace('_', ' ').Trim();
            // A name made only of digits or suffixes ends up empty and is reported as "Loot".
            return s.Length > 0 ? s : "Loot";
        }

        /// <summary>
        /// Holds the sorted distinct loot names per map id. Entries are only added, and nothing in
        /// this class removes or refreshes them.
        /// </summary>
        static readonly Dictionary<int, string[]> LootCache = new Dictionary<int, string[]>();
        /// <summary>
        /// Feeds the gourmet goals and the loot statistics, so it can be called often. After the
        /// first non-empty scan, each map's answer comes from the cache.
        /// </summary>
        public static string[] LootTypes(int map) {
            string[] hit;
            // A cached map returns the same array instance on every call.
            if (LootCache.TryGetValue(map, out hit)) return hit;
            // FindObjectsOfType only returns active objects in loaded scenes, so loots of a map
            // that is not loaded, or that are inactive, are not counted. Names are de-duplicated
            // and sorted alphabetically.
            var names = UnityEngine.Object.FindObjectsOfType<Loot>()
                .Where(l => l != null && l.GetMapID() == map).Select(LootName).Distinct().OrderBy(n => n).ToArray();
            // An empty result is not cached, so a map scanned before it loads is scanned again
            // next time. Until then, gourmet goals built on this are 0.
            if (names.Length > 0) LootCache[map] = names; // ne rien retenir des cartes pas encore chargées
            return names;
        }

        // Le nom du chapeau est celui de son prefab sans numérotation, suivi de son index.
        public static string HatName(PlayerController p, int index) {
            // Rejects a null player, a missing hat container and an out-of-range index. Any of
            // these counts as wearing no hat.
            if (p == null || p.hats == null || index < 0 || index >= p.hats.transform.childCount) return NoHat;
            // Each child of the hats container is one hat slot, and the index is the child's
            // position.
            Transform h = p.hats.transform.GetChild(index);
            // A slot with no renderer anywhere below it, inactive children included, is treated as
            // no hat. Several empty slots therefore collapse into the one NoHat key.
            if (h.GetComponentsInChildren<Renderer>(true).Length == 0) return NoHat;
            // Removes "(Clone)", any trailing digits with their separators, and underscores. For
            // example "TopHat_02(Clone)" at index 3 becomes "TopHat".
            string n = Regex.Replace(h.name.Replace("(Clone)", ""), @"[_\s]*\d+$", "").Replace('_', ' ').Trim();
            // The index is appended so that slots whose prefab names reduce to the same base stay
            // distinct: the example above gives "TopHat #3". An empty base becomes "Chapeau #3".
            return (n.Length > 0 ? n : "Chapeau") + " #" + index;
        }

        /// <summary>
        /// Lists every distinct hat key of the local player, NoHat first. The hat achievements and
        /// hat statistics use its length as their goal or full list.
        /// </summary>
        public static string[] HatKeys() {
            PlayerController p = PlayerController.Local;
            // Without a local player this returns an empty array, so HatCount and the hat goals
            // built on it are 0.
            if (p == null || p.hats == null) return new string[0];
            var keys = new List<string> { NoHat };
            // Contains keeps duplicates out, mainly the NoHat returned by every slot without a
            // renderer.
            for (int i = 0; i < p.hats.transform.childCount; i++) { string k = HatName(p, i); if (!keys.Contains(k)) keys.Add(k); }
            return keys.ToArray();
        }

        /// <summary>
        /// Builds the full key list on every call, so its cost grows with the number of hat slots.
        /// </summary>
        public static int HatCount() { return HatKeys().Length; }

        /// <summary>
        /// p.HatIndex is read before HatName runs, so a null player throws here. The catch turns
        /// that, or any other exception, into NoHat.
        /// </summary>
        public static string CurrentHat(PlayerController p) { try { return HatName(p, p.HatIndex); } catch { return NoHat; } }

        /// <summary>
        /// Removes a trailing "Effect" from a type name, for example "SpeedEffect" → "Speed". The
        /// result is the key used by EffectKind, EffectName and the game.hkill_fx_/wkill_fx_
        /// counters.
        /// </summary>
        public static string EffectKey(string type) { return type.EndsWith("Effect") ? type.Substring(0, type.Length - 6) : type; }
        /// <summary>
        /// Effect keys counted as positive in cocktails and in the "Effets subis" bars.
        /// </summary>
        static readonly HashSet<string> Positive = new HashSet<string> { "Audition", "NightVision", "Invisibility", "Speed", "Satiated", "Levitation", "SecondeChance", "Guerison" };
        /// <summary>
        /// Effect keys counted as negative. A key in neither set is neutral.
        /// </summary>
        static readonly HashSet<string> Negative = new HashSet<string> { "Flatulence", "Glowing", "Paranoia", "Lenteur", "Aveuglement", "Ivresse", "Silence", "Somnambule", "FaimDeLoup", "Maladresse", "PatientZero", "Atchoum", "Maladie", "Echolocation", "Possession" };
        /// <summary>
        /// Returns 1 for positive, -1 for negative and 0 for everything else. EffectNames keys such
        /// as "Giant" or "Teleportation", and any unknown key, count as neutral.
        /// </summary>
        public static int EffectKind(string key) { return Positive.Contains(key) ? 1 : (Negative.Contains(key) ? -1 : 0); }
        /// <summary>
        /// French labels for effect keys. EffectName shows keys missing from this table unchanged.
        /// </summary>
        static readonly Dictionary<string, string> EffectNames = new Dictionary<string, string> {
            { "Audition", "Ouïe fine" }, { "NightVision", "Vision nocturne" }, { "Invisibility", "Invisibilité" },
            { "Speed", "Vitesse" }, { "Satiated", "Satiété" }, { "Flatulence", "Flatulence" },
            { "Glowing", "Lumineux" }, { "Paranoia", "Paranoïa" }, { "Giant", "Géant" },
            { "Teleportation", "Téléportation" }, { "Levitation", "Lévitation" }, { "SecondeChance", "Seconde chance" },
            { "Guerison", "Guérison" }, { "Lenteur", "Lenteur" }, { "Aveuglement", "Aveuglement" }, { "Ivresse", "Ivresse" },
            { "Silence", "Silence" }, { "Somnambule", "Somnambule" }, { "FaimDeLoup", "Faim de loup" }, { "Maladresse", "Maladresse" },
            { "PatientZero", "Patient zéro" }, { "Atchoum", "Atchoum" }, { "Cameleon", "Caméléon" }, { "Echo", "Écho" }, { "Lilipucien", "Lilipucien" },
            { "Verite", "Vérité" }, { "Echange", "Échange" }, { "VoixAutre", "Voix d'un autre" }, { "Brume", "Brume" },
            { "FioleMaudite", "Fiole maudite" }, { "Echolocation", "Écholocation" }, { "Possession", "Possession" } };
        /// <summary>
        /// Unknown keys are displayed as the raw key.
        /// </summary>
        public static string EffectName(string key) { string n; return EffectNames.TryGetValue(key, out n) ? n : key; }

        // Identifiant du succès d'un cocktail (effets positifs/négatifs/neutres simultanés)
        public static string ComboId(int positive, int negative, int neutral) { return "combo_" + positive + negative + neutral; }

        // ---------------------------------------------------------- constructeurs ---

        static Def A(string id, string category, string icon, Rarity r, string name, string desc) {
            // Sets only the identity and display fields, with no counter, goal, set or condition.
            return new Def { Id = id, Category = category, Icon = icon, Rarity = r, Name = name, Description = desc };
        }
        /// <summary>
        /// Same fields as A, but the entry is marked Hidden and carries a hint.
        /// </summary>
        static Def Secret(string id, string category, string icon, Rarity r, string name, string desc, string hint) {
            return new Def { Id = id, Category = category, Icon = icon, Rarity = r, Name = name, Description = desc, Hidden = true, Hint = hint };
        }
        /// <summary>
        /// Tiered entry tied to a lifetime counter. The tiers are given in ascending order, and the
        /// {n} in descriptions is left unfilled here.
        /// </summary>
        static Def C(string id, string category, string icon, Rarity r, string name, string desc, string counter, params long[] tiers) {
            return new Def { Id = id, Category = category, Icon = icon, Rarity = r, Name = name, Description = desc, Counter = counter, Tiers = tiers };
        }
        /// <summary>
        /// Mod entry: it sets Mod instead of Category. GameCounter (g), Set, Counter and Goal are
        /// optional, and with all defaults only display fields are set, as in m_storm.
        /// </summary>
        static Def M(string id, string mod, string icon, Rarity r, string name, string desc, string g = null, string set = null, string counter = null, long goal = 0) {
            return new Def { Id = id, Mod = mod, Icon = icon, Rarity = r, Name = name, Description = desc, GameCounter = g, Set = set, Counter = counter, Goal = goal };
        }
        /// <summary>
        /// Tiered counterpart of M, tied to a mod id rather than a category.
        /// </summary>
        static Def MC(string id, string mod, string icon, Rarity r, string name, string desc, string counter, params long[] tiers) {
            return new Def { Id = id, Mod = mod, Icon = icon, Rarity = r, Name = name, Description = desc, Counter = counter, Tiers = tiers };
        }

        // ------------------------------------------------------------- succès ---

        static void Achievements() {
            // In this section, entries with GameCounter read a "game."-prefixed per-game value.
            // Entries with Counter or Set use lifetime profile data, and entries with Condition
            // use a predicate.
            Registry.Add(A("first_game", "Premiers pas", "✦", Rarity.Common, "Bienvenue au village", "Terminer votre première partie."));
            Registry.Add(A("first_night", "Premiers pas", "☾", Rarity.Common, "Première nuit", "Survivre à une nuit entière."));
            Registry.Add(A("first_win", "Premiers pas", "⚑", Rarity.Common, "Baptême du sang", "Remporter une partie, quel que soit votre camp."));
            Registry.Add(A("first_loss", "Premiers pas", "✗", Rarity.Common, "Défaite amère", "Perdre une partie. Ça arrive aux meilleurs."));
            Registry.Add(A("map_village", "Premiers pas", "⌂", Rarity.Common, "Le Village", "Terminer une partie sur le Village (carte 1)."));
            Registry.Add(A("map_castle", "Premiers pas", "♜", Rarity.Common, "Le Château", "Terminer une partie sur le Château (carte 2)."));
            // Goal 4 equals the length of NativeRoles, and the set name "native_roles" is distinct
            // from the roles_played set used by c_roles.
            Registry.Add(new Def { Id = "all_roles", Category = "Premiers pas", Icon = "♟", Rarity = Rarity.Rare, Name = "Touche-à-tout", Description = "Jouer chacun des quatre rôles du jeu.", Set = "native_roles", Goal = 4 });
            Registry.Add(A("win_alive", "Victoires", "♥", Rarity.Common, "Toujours debout", "Gagner une partie en étant encore en vie."));
            Registry.Add(A("posthumous", "Victoires", "✝", Rarity.Rare, "Victoire posthume", "Gagner une partie en étant mort."));
            Registry.Add(A("full_barn", "Victoires", "❀", Rarity.Rare, "Grenier plein", "Faire gagner le village par les points de récolte."));
            Registry.Add(A("last_villager", "Victoires", "♜", Rarity.Legendary, "Dernier debout", "Gagner en étant le seul villageois encore en vie."));
            Registry.Add(A("lone_wolf", "Victoires", "☾", Rarity.Epic, "Loup solitaire", "Gagner en lycan en étant le dernier loup en vie (à deux loups ou plus)."));
            Registry.Add(A("perfect_pack", "Victoires", "⛬", Rarity.Epic, "Meute intacte", "Gagner en lycan sans qu'aucun loup ne tombe (à deux loups ou plus)."));
            Registry.Add(A("br_win", "Victoires", "⚔", Rarity.Epic, "Dernier survivant", "Gagner une partie en Battle Royale."));
            Registry.Add(A("first_blood", "Lycan", "☠", Rarity.Common, "Premier festin", "Dévorer votre premier villageois."));
            // Reads the per-game best night, not a running total, so the three kills must fall in
            // one night.
            Registry.Add(new Def { Id = "red_night", Category = "Lycan", Icon = "✺", Rarity = Rarity.Legendary, Name = "Nuit écarlate", Description = "Dévorer trois villageois au cours d'une même nuit.", GameCounter = "game.best_night_kills", Goal = 3 });
            // Unlike red_night, this reads the game's total kill count, so five kills spread over
            // several nights qualify.
            Registry.Add(new Def { Id = "carnage", Category = "Lycan", Icon = "✹", Rarity = Rarity.Epic, Name = "Carnage", Description = "Dévorer cinq villageois dans une même partie.", GameCounter = "game.kills", Goal = 5 });
            Registry.Add(A("ladder_kill", "Lycan", "☰", Rarity.Rare, "Proie suspendue", "Dévorer un joueur pendant qu'il grimpe à une échelle."));
            Registry.Add(A("hunt_the_hunter", "Lycan", "⌖", Rarity.Epic, "Le chasseur chassé", "Dévorer le Chasseur."));
            Registry.Add(A("no_more_potions", "Lycan", "⚗", Rarity.Rare, "Plus de potions", "Dévorer l'Alchimiste."));
            Registry.Add(A("thick_skin", "Lycan", "⛨", Rarity.Rare, "Peau dure", "Encaisser une balle sous forme de loup et survivre."));
            Registry.Add(A("one_bullet", "Chasseur", "⌖", Rarity.Rare, "Une balle, un loup", "En Chasseur, abattre un lycan."));
            // Needs two lycans shot within one game, because game.lycans_shot is the per-game
            // count.
            Registry.Add(new Def { Id = "double_shot", Category = "Chasseur", Icon = "⁂", Rarity = Rarity.Legendary, Name = "Doublé", Description = "En Chasseur, abattre deux lycans dans la même partie.", GameCounter = "game.lycans_shot", Goal = 2 });
            Registry.Add(A("silver_bullet", "Chasseur", "✧", Rarity.Epic, "Balle d'argent", "En Chasseur, abattre un lycan transformé."));
            Registry.Add(new Def { Id = "sharpshooter", Category = "Chasseur", Icon = "◎", Rarity = Rarity.Rare, Name = "Œil de lynx", Description = "Toucher trois fois une cible dans une même partie.", GameCounter = "game.hits", Goal = 3 });
            Registry.Add(A("innocent", "Vote", "⚖", Rarity.Common, "Innocent condamné", "Être éliminé au vote sans être un lycan."));
            Registry.Add(A("good_nose", "Vote", "☙", Rarity.Rare, "Bon flair", "Voter contre un lycan qui est éliminé."));
            Registry.Add(A("miscarriage", "Vote", "⚠", Rarity.Common, "Erreur judiciaire", "Voter contre un innocent qui est éliminé."));
            Registry.Add(new Def { Id = "pure_gold", Category = "Village", Icon = "✪", Rarity = Rarity.Rare, Name = "Or pur", Description = "Ramasser trois loots dorés dans une même partie.", GameCounter = "game.gold_loots", Goal = 3 });
            // Requires all four per-game rarity counters to be non-zero. Their keys are declared
            // through Registry.Known in RegisterAll.
            Registry.Add(new Def { Id = "rainbow", Category = "Village", Icon = "◐", Rarity = Rarity.Rare, Name = "Arc-en-ciel", Description = "Ramasser un loot de chaque rareté (vert, bleu, rose, doré) dans une même partie.",
                Condition = () => G("game.loot_r0") > 0 && G("game.loot_r1") > 0 && G("game.loot_r2") > 0 && G("game.loot_r3") > 0 });
            Registry.Add(new Def { Id = "big_appetite", Category = "Village", Icon = "❧", Rarity = Rarity.Common, Name = "Gros appétit", Description = "Manger dix loots dans une même partie.", GameCounter = "game.food", Goal = 10 });
            // The goal is in the counter's raw unit. With Divisor 1000 and Unit " km", the goal of
            // 2000 matches the "2 km" in the description.
            Registry.Add(new Def { Id = "marathon", Category = "Village", Icon = "⌁", Rarity = Rarity.Rare, Name = "Marathon", Description = "Parcourir 2 km dans une même partie.", GameCounter = "game.distance", Goal = 2000, Divisor = 1000, Unit = " km" });
            // GoalFn is evaluated on demand from LootTypes, so the goal follows whatever Village
            // loots are in the loaded scene and is 0 while none are found.
            Registry.Add(new Def { Id = "gourmet_1", Category = "Village", Icon = "♨", Rarity = Rarity.Epic, Name = "Gourmet du Village", Description = "Ramasser au moins une fois chaque loot du Village.", Set = "loot_1", GoalFn = () => LootTypes(1).Length });
            Registry.Add(new Def { Id = "gourmet_2", Category = "Village", Icon = "♨", Rarity = Rarity.Epic, Name = "Gourmet du Château", Description = "Ramasser au moins une fois chaque loot du Château.", Set = "loot_2", GoalFn = () => LootTypes(2).Length });
            Registry.Add(new Def { Id = "hurry_traveler", Category = "Village", Icon = "◌", Rarity = Rarity.Rare, Name = "Voyageur pressé", Description = "Prendre cinq portails dans une même partie.", GameCounter = "game.portals", Goal = 5 });
            Registry.Add(new Def { Id = "battering_ram", Category = "Village", Icon = "⚒", Rarity = Rarity.Rare, Name = "Bélier", Description = "Donner dix coups de pied dans des portes dans une même partie.", GameCounter = "game.kicks", Goal = 10 });
            // The goal is HatCount, re-read on each evaluation, and it includes the NoHat entry as
            // the description says.
            Registry.Add(new Def { Id = "mad_hatter", Category = "Chapeaux", Icon = "♕", Rarity = Rarity.Rare, Name = "Chapelier fou", Description = "Essayer chacun des chapeaux (sans chapeau compris).", Set = "hats_worn", GoalFn = () => HatCount() });
            Registry.Add(new Def { Id = "fashion_show", Category = "Chapeaux", Icon = "♔", Rarity = Rarity.Epic, Name = "Défilé de mode", Description = "Terminer au moins une partie avec chacun des chapeaux (sans chapeau compris).", Set = "hats_played", GoalFn = () => HatCount() });
            // Hidden entry. It shares its goal function with the other hat entries but tracks the
            // hats_lost set.
            Registry.Add(new Def { Id = "cursed_hats", Category = "Chapeaux", Icon = "♚", Rarity = Rarity.Epic, Name = "Couvre-chefs maudits", Description = "Perdre au moins une partie avec chacun des chapeaux (sans chapeau compris).", Set = "hats_lost", GoalFn = () => HatCount(), Hidden = true, Hint = "Ce n'est peut-être pas la faute du chapeau." });
            Registry.Add(new Def { Id = "lucky_hats", Category = "Chapeaux", Icon = "♛", Rarity = Rarity.Legendary, Name = "Porte-bonheur", Description = "Gagner au moins une partie avec chacun des chapeaux (sans chapeau compris).", Set = "hats_won", GoalFn = () => HatCount(), Hidden = true, Hint = "Et si la chance se portait sur la tête ?" });
            // Goal is 7, the length of NativeItems. The condition also checks that every label is
            // in the item_types set. Entries must therefore be stored as the French labels that
            // ItemName produces, such as "Balle", not as type names.
            Registry.Add(new Def { Id = "collector", Category = "Objets", Icon = "✚", Rarity = Rarity.Epic, Name = "Collectionneur", Description = "Prendre en main chaque objet du jeu (balle, clé, cadenas, potion, fumigène, longue-vue, piège).", Set = "item_types", Goal = NativeItems.Length,
                Condition = () => NativeItems.All(i => Registry.Profile.SetOf("item_types").Contains(i)) });
            // This and the next four use a lifetime profile counter with goal 1, so a single use
            // unlocks them.
            Registry.Add(new Def { Id = "under_lock", Category = "Objets", Icon = "⚿", Rarity = Rarity.Common, Name = "Sous clé", Description = "Poser un cadenas sur une porte.", Counter = "use_lock", Goal = 1 });
            Registry.Add(new Def { Id = "skeleton_key", Category = "Objets", Icon = "⚷", Rarity = Rarity.Common, Name = "Passe-partout", Description = "Ouvrir une porte avec une clé.", Counter = "use_key", Goal = 1 });
            Registry.Add(new Def { Id = "lookout", Category = "Objets", Icon = "◉", Rarity = Rarity.Common, Name = "Guetteur", Description = "Utiliser une longue-vue.", Counter = "use_spyglass", Goal = 1 });
            Registry.Add(new Def { Id = "smoke_screen", Category = "Objets", Icon = "☁", Rarity = Rarity.Common, Name = "Écran de fumée", Description = "Lancer un fumigène.", Counter = "use_smoke", Goal = 1 });
            Registry.Add(new Def { Id = "poacher", Category = "Objets", Icon = "⊗", Rarity = Rarity.Rare, Name = "Braconnier", Description = "Attraper un joueur dans votre piège.", Counter = "trap_catches", Goal = 1 });
            Registry.Add(new Def { Id = "wolf_trap", Category = "Objets", Icon = "⊛", Rarity = Rarity.Epic, Name = "Piège à loup", Description = "Attraper un lycan dans votre piège.", Counter = "trap_wolves", Goal = 1 });
            // dawn and night_owl read the same game.nights counter, with goals 5 and 8.
            Registry.Add(new Def { Id = "dawn", Category = "Nuits", Icon = "☀", Rarity = Rarity.Rare, Name = "Jusqu'à l'aube", Description = "Survivre à cinq nuits dans une même partie.", GameCounter = "game.nights", Goal = 5 });
            Registry.Add(new Def { Id = "night_owl", Category = "Nuits", Icon = "☽", Rarity = Rarity.Epic, Name = "Noctambule", Description = "Survivre à huit nuits dans une même partie.", GameCounter = "game.nights", Goal = 8 });
            Registry.Add(new Def { Id = "guinea_pig", Category = "Potions", Icon = "⚗", Rarity = Rarity.Common, Name = "Cobaye", Description = "Boire votre première potion.", Counter = "potions_drunk", Goal = 1 });
            // The same potions_tasted set also drives the c_palate tiers (5, 10, 20) in
            // Challenges.
            Registry.Add(new Def { Id = "taster", Category = "Potions", Icon = "⚱", Rarity = Rarity.Epic, Name = "Goûteur", Description = "Goûter dix effets de potion différents.", Set = "potions_tasted", Goal = 10 });
        }

        // Rôles du jeu (jouer / gagner), puis ceux des mods, visibles seulement si le rôle est installé.
        static void RoleAchievements() {
            // Each row holds the role key, the name of the "play" entry, the name of the "win"
            // entry, and the icon.
            var natives = new[] {
                new[] { "Villager", "Simple villageois", "Force tranquille", "⌂" },
                new[] { "Wolf", "Sang de loup", "Festin de la meute", "☾" },
                new[] { "Hunter", "Le doigt sur la gâchette", "Le village vous doit tout", "⌖" },
                new[] { "Alchemist", "Apprenti alchimiste", "Grand œuvre", "⚗" } };
            // Produces the ids play_Villager, win_Villager and so on. grand_slam in Mixes checks
            // exactly these win_ ids in Profile.Unlocked.
            foreach (string[] row in natives) {
                Registry.Add(A("play_" + row[0], "Rôles du jeu", row[3], Rarity.Common, row[1], "Jouer " + RoleName(row[0]) + " une fois."));
                Registry.Add(A("win_" + row[0], "Rôles du jeu", row[3], Rarity.Rare, row[2], "Gagner une partie en " + RoleName(row[0]) + "."));
            }
            // Walks every value of ExtendedRole, so a role added to that enum gets play_ and win_
            // entries automatically.
            foreach (LycansMods.Shared.ExtendedRole role in System.Enum.GetValues(typeof(LycansMods.Shared.ExtendedRole))) {
                string key = role.ToString();
                // Skips None and the four native roles, which the loop above already registered
                // under the same ids.
                if (role == LycansMods.Shared.ExtendedRole.None || NativeRoles.Contains(key)) continue;
                // Copied into a per-iteration local so that each Visible closure keeps its own
                // role.
                LycansMods.Shared.ExtendedRole captured = role;
                // Visible hides the entry unless TryGetDisplay finds the role. The name falls back
                // to the enum name when RoleNames has no label for it.
                Registry.Add(new Def { Id = "play_" + key, Category = "Rôles des mods", Icon = "♟", Rarity = Rarity.Common, Name = RoleName(key),
                    Description = "Jouer " + RoleName(key) + " une fois.", Visible = () => RoleInstalled(captured) });
                Registry.Add(new Def { Id = "win_" + key, Category = "Rôles des mods", Icon = "♛", Rarity = Rarity.Rare, Name = RoleName(key) + " victorieux",
                    Description = "Gagner une partie en " + RoleName(key) + ".", Visible = () => RoleInstalled(captured) });
            }
        }

        // Un succès par combinaison exacte d'effets positifs, négatifs et neutres, de 1 à MaxCombo effets.
        static void Cocktails() {
            // Enumerates every split of a total of 1 to MaxCombo effects into positive, negative
            // and neutral counts, from all-positive down to all-neutral.
            for (int total = 1; total <= MaxCombo; total++)
                for (int pos = total; pos >= 0; pos--)
                    for (int neg = total - pos; neg >= 0; neg--) {
                        // The neutral count takes whatever remains, so pos + neg + neu always
                        // equals total.
                        int neu = total - pos - neg;
                        // Rarity by total: 1 or 2 effects are Common, 3 Rare, 4 Epic and 5
                        // Legendary.
                        Rarity r = total <= 2 ? Rarity.Common : total == 3 ? Rarity.Rare : total == 4 ? Rarity.Epic : Rarity.Legendary;
                        // Pure positive gets ✚, pure negative ✖, pure neutral ◆, and any mix ⚗.
                        string icon = pos > 0 && neg == 0 && neu == 0 ? "✚" : neg > 0 && pos == 0 && neu == 0 ? "✖" : neu > 0 && pos == 0 && neg == 0 ? "◆" : "⚗";
                        // The id comes from ComboId, for example pos 2, neg 1, neu 0 →
                        // "combo_210". The category is grouped by total, such as "Cocktails · 3
                        // effets".
                        Registry.Add(new Def { Id = ComboId(pos, neg, neu), Category = total == 1 ? "Cocktails · 1 effet" : "Cocktails · " + total + " effets",
                            Icon = icon, Rarity = r, Name = ComboName(pos, neg, neu), Description = "Avoir en même temps " + ComboText(pos, neg, neu) + "." });
                    }
        }

        /// <summary>
        /// Single effects get fixed names. Pure combos are named by kind, with a special name at 5.
        /// A five-effect mix with all three kinds is a "Grand cocktail", and anything else is a
        /// "Mélange".
        /// </summary>
        static string ComboName(int p, int n, int u) {
            int total = p + n + u;
            // With a total of 1 exactly one count is 1, so checking p, then n, covers all three
            // cases.
            if (total == 1) return p == 1 ? "Bienfait" : (n == 1 ? "Maléfice" : "Étrangeté");
            if (p == total) return total == 5 ? "Béni des dieux" : "Pluie de bienfaits ×" + total;
            if (n == total) return total == 5 ? "Maudit jusqu'à l'os" : "Accablé ×" + total;
            if (u == total) return total == 5 ? "Pure folie" : "Bizarreries ×" + total;
            // For example (2,2,1) → "Grand cocktail 2·2·1". (3,2,0) totals 5 but has no neutral
            // effect, so it falls through to "Mélange 3·2·0".
            if (total == 5 && p > 0 && n > 0 && u > 0) return "Grand cocktail " + p + "·" + n + "·" + u;
            return "Mélange " + p + "·" + n + "·" + u;
        }

        /// <summary>
        /// Builds the French sentence for a combo. Cocktails always passes at least one non-zero
        /// count, so parts is never empty.
        /// </summary>
        static string ComboText(int p, int n, int u) {
            var parts = new List<string>();
            if (p > 0) parts.Add(p + " effet" + (p > 1 ? "s" : "") + " positif" + (p > 1 ? "s" : ""));
            if (n > 0) parts.Add(n + " effet" + (n > 1 ? "s" : "") + " négatif" + (n > 1 ? "s" : ""));
            if (u > 0) parts.Add(u + " effet" + (u > 1 ? "s" : "") + " neutre" + (u > 1 ? "s" : ""));
            // Two or three parts are joined with commas and a final "et". For example (2,0,1) → "2
            // effets positifs et 1 effet neutre".
            string text = parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " et " + parts.Last();
            return text + " (exactement)";
        }

        // --------------------------------------------------------------- secrets ---

        static void Secrets() {
            // Every entry here is built with Secret, so all of them are hidden and carry a hint.
            Registry.Add(Secret("s_paranoid_sniper", "Secrets", "✠", Rarity.Legendary, "Paranoïa de précision", "En Chasseur, abattre les deux loups sous l'effet de Paranoïa, en ne tirant que deux balles dans la partie.", "Deux loups, deux balles… et la peur au ventre."));
            Registry.Add(Secret("blunder", "Secrets", "✗", Rarity.Common, "Bavure", "En Chasseur, abattre un villageois innocent.", "Une balle, une seule. Mais pas la bonne cible."));
            Registry.Add(Secret("s_starved", "Secrets", "☹", Rarity.Common, "Mort de faim", "Mourir de faim.", "Pensez à manger."));
            Registry.Add(Secret("s_first_victim", "Secrets", "⚰", Rarity.Common, "Première victime", "Mourir pendant la première nuit.", "La première nuit est toujours la plus dure."));
            Registry.Add(Secret("s_ladder_victim", "Secrets", "☰", Rarity.Common, "Coincé", "Vous faire dévorer sur une échelle.", "Mauvais endroit pour s'arrêter."));
            Registry.Add(Secret("s_wolf_trapped", "Secrets", "⊗", Rarity.Rare, "Loup en cage", "Vous faire prendre dans un piège en étant lycan.", "Même les loups se font prendre."));
            Registry.Add(Secret("s_silent", "Secrets", "✉", Rarity.Epic, "Muet comme une tombe", "Gagner une partie sans prononcer un mot.", "Le silence est d'or."));
            Registry.Add(Secret("s_lazy", "Secrets", "☕", Rarity.Rare, "Bras croisés", "Gagner dans le camp du village sans ramasser un seul loot.", "Les autres travailleront pour vous."));
            Registry.Add(Secret("s_sheep", "Secrets", "♈", Rarity.Epic, "L'agneau", "Gagner en lycan sans jamais vous transformer.", "Pas besoin de crocs pour gagner."));
            Registry.Add(Secret("s_pacifist", "Secrets", "☮", Rarity.Rare, "Pacifiste", "Gagner en Chasseur sans tirer une seule balle.", "Le fusil est resté chargé."));
        }

        // ------------------------------------------------------------- défis ---

        static void Challenges() {
            // Tiers ascend and each description keeps an {n} placeholder. c_veteran has four tiers
            // and most others have three.
            Registry.Add(C("c_veteran", "Général", "✠", Rarity.Rare, "Vétéran", "Jouer {n} parties.", "games_played", 10, 100, 500, 1000));
            Registry.Add(C("c_winner", "Général", "♛", Rarity.Epic, "Vainqueur", "Remporter {n} parties.", "games_won", 5, 50, 250));
            Registry.Add(C("c_streak", "Général", "➶", Rarity.Epic, "Série noire", "Gagner {n} parties d'affilée.", "best_win_streak", 3, 5, 10));
            Registry.Add(C("c_survivor", "Général", "☀", Rarity.Rare, "Survivant", "Survivre à {n} nuits.", "nights_survived", 10, 100, 500));
            // The tiers are in metres, so with Divisor 1000 they correspond to 10, 100 and 500 km.
            Registry.Add(new Def { Id = "c_walker", Category = "Général", Icon = "⌁", Rarity = Rarity.Common, Name = "Arpenteur", Description = "Parcourir {n}.",
                Counter = "distance_m", Tiers = new long[] { 10000, 100000, 500000 }, Unit = " km", Divisor = 1000 });
            // The tiers are in seconds, so with Divisor 60 they read as 10, 60 and 300 minutes.
            Registry.Add(new Def { Id = "c_talker", Category = "Général", Icon = "❝", Rarity = Rarity.Common, Name = "Bavard", Description = "Parler pendant {n}.",
                Counter = "talk_seconds", Tiers = new long[] { 600, 3600, 18000 }, Unit = " min", Divisor = 60 });
            // Created with no counter because C has no set parameter. The set is attached on the
            // next line.
            Registry.Add(C("c_roles", "Général", "♟", Rarity.Epic, "Mille visages", "Jouer {n} rôles différents (mods compris).", null, 5, 10, 15));
            // Must follow the Add above, since it looks up the entry just registered by its id.
            Registry.ById["c_roles"].Set = "roles_played";
            Registry.Add(C("c_graveyard", "Général", "⚰", Rarity.Common, "Habitué du cimetière", "Mourir {n} fois.", "deaths", 10, 50, 200));
            Registry.Add(C("c_harvester", "Village", "❀", Rarity.Common, "Récolteur", "Accumuler {n} points de récolte.", "harvest_points", 100, 1000, 10000));
            Registry.Add(C("c_scavenger", "Village", "✿", Rarity.Common, "Glaneur", "Ramasser {n} loots.", "loots_picked", 100, 1000, 5000));
            Registry.Add(C("c_gold", "Village", "✪", Rarity.Rare, "Orpailleur", "Ramasser {n} loots dorés.", "gold_loots", 10, 50, 200));
            Registry.Add(C("c_glutton", "Village", "❧", Rarity.Common, "Gourmand", "Manger {n} loots.", "food_eaten", 50, 250, 1000));
            Registry.Add(C("c_climber", "Village", "☰", Rarity.Common, "Grimpeur", "Grimper {n} fois à une échelle.", "ladders_climbed", 25, 100, 500));
            Registry.Add(C("c_traveler", "Village", "◌", Rarity.Rare, "Voyageur", "Prendre {n} portails.", "portals_taken", 10, 50, 200));
            Registry.Add(C("c_doorman", "Village", "⌂", Rarity.Common, "Portier", "Ouvrir ou fermer {n} portes.", "doors_used", 50, 250, 1000));
            Registry.Add(C("c_ram", "Village", "⚒", Rarity.Common, "Enfonceur", "Donner {n} coups de pied dans des portes.", "doors_kicked", 25, 100, 500));
            Registry.Add(C("c_items", "Village", "✚", Rarity.Common, "Bricoleur", "Utiliser {n} objets.", "items_used", 10, 50, 200));
            Registry.Add(C("c_trapper", "Village", "⊗", Rarity.Rare, "Trappeur", "Attraper {n} joueurs dans vos pièges.", "trap_catches", 5, 25, 100));
            Registry.Add(C("c_voter", "Vote", "⚖", Rarity.Common, "Citoyen", "Voter {n} fois.", "votes_cast", 25, 100, 500));
            Registry.Add(C("c_sleuth", "Vote", "☙", Rarity.Epic, "Fin limier", "Voter {n} fois contre un lycan éliminé.", "votes_right", 5, 25, 100));
            Registry.Add(C("c_hunter", "Combat", "☾", Rarity.Rare, "Chasseur de la nuit", "Dévorer {n} joueurs en lycan.", "kills_lycan", 10, 50, 200));
            Registry.Add(C("c_shapeshifter", "Combat", "☽", Rarity.Common, "Métamorphe", "Vous transformer {n} fois.", "transforms", 25, 100, 500));
            Registry.Add(C("c_trigger", "Combat", "⁍", Rarity.Common, "Gâchette facile", "Tirer {n} balles.", "shots_fired", 10, 100, 500));
            Registry.Add(C("c_marksman", "Combat", "⌖", Rarity.Epic, "Fine gâchette", "Abattre {n} lycans au fusil.", "lycans_shot", 5, 25, 100));
            Registry.Add(C("c_alchemist", "Potions", "⚗", Rarity.Common, "Alchimiste", "Boire {n} potions.", "potions_drunk", 25, 100, 500));
            // Like c_roles, this is tracked through a set assigned just after it is added.
            Registry.Add(C("c_palate", "Potions", "⚱", Rarity.Rare, "Palais raffiné", "Goûter {n} effets différents.", null, 5, 10, 20));
            // Attaches the same potions_tasted set that the taster achievement uses.
            Registry.ById["c_palate"].Set = "potions_tasted";
        }

        // --------------------------------------------------------------- mods ---

        static void ModAchievements() {
            // Each AddMod registers a mod id, display name, icon and GUID. The entries below refer
            // to the mod through the id in their Mod field, not through the GUID.
            AddMod("mod_saboteur", "Saboteur", "⚠", "lycans.saboteur");
            AddMod("mod_barricade", "Barricades", "⚒", "lycans.barricade");
            AddMod("mod_merchant", "Marchand", "⚖", "lycans.merchant");
            AddMod("mod_judge", "Juge", "⚒", "lycans.judge");
            AddMod("mod_chests", "Coffres", "▣", "lycans.chests");
            AddMod("mod_mimic", "Mimic", "☠", "lycans.mimic");
            AddMod("mod_weather", "Météo", "☂", "lycans.weather");
            AddMod("mod_seasons", "Saisons", "❄", "lycans.seasons");
            AddMod("mod_moon", "Lune", "●", "lycans.moon");
            AddMod("mod_blood_moon", "Lune de sang", "◉", "lycans.blood-moon");
            AddMod("mod_halloween", "Halloween", "☠", "lycans.halloween");
            AddMod("mod_bats", "Chauves-souris", "☾", "lycans.bats");
            AddMod("mod_necromancer", "Nécromancien", "✠", "lycans.necromancer");
            AddMod("mod_spectres", "Spectres", "◌", "lycans.spectres");
            AddMod("mod_item_candle", "Bougie maudite", "♨", "lycans.item.candle");
            AddMod("mod_wild_hunt", "Chasse sauvage", "♞", "lycans.wild-hunt");
            // Hidden one-shot entry counted on the profile. It belongs to mod_wild_hunt, as does
            // h_ferry further down: entries do not need to sit next to their mod.
            Registry.Add(new Def { Id = "h_trampled", Mod = "mod_wild_hunt", Icon = "♞", Rarity = Rarity.Common, Name = "Piétiné", Description = "Vous faire renverser par la Chasse sauvage.", Counter = "hunt_trampled", Goal = 1, Hidden = true, Hint = "Quand le cor sonne, mieux vaut un toit." });
            AddMod("mod_demon_car", "Ka Maudite", "🚗", "lycans.demon-car");
            // The k_ entries all belong to mod_demon_car, each tied to its own lifetime counter
            // with goal 1. The two about being the victim are hidden.
            Registry.Add(new Def { Id = "k_hit", Mod = "mod_demon_car", Icon = "🚗", Rarity = Rarity.Common, Name = "Délit de fuite", Description = "Te faire renverser par la Ka Maudite.", Counter = "ka_hit", Goal = 1, Hidden = true, Hint = "Méfie-toi des phares dans la nuit." });
            Registry.Add(new Def { Id = "k_devoured", Mod = "mod_demon_car", Icon = "🦷", Rarity = Rarity.Rare, Name = "Plein d'essence", Description = "Te faire dévorer par la Ka Maudite.", Counter = "ka_devoured", Goal = 1, Hidden = true, Hint = "À terre, ne reste pas sur sa route." });
            Registry.Add(new Def { Id = "k_stall", Mod = "mod_demon_car", Icon = "🔧", Rarity = Rarity.Epic, Name = "Contrôle technique", Description = "Faire caler la Ka Maudite au fusil.", Counter = "ka_stalled", Goal = 1 });
            Registry.Add(new Def { Id = "k_driver", Mod = "mod_demon_car", Icon = "☠", Rarity = Rarity.Rare, Name = "Permis de tuer", Description = "Prendre le volant de la Ka Maudite une fois mort.", Counter = "ka_driven", Goal = 1 });
            Registry.Add(new Def { Id = "k_roadkill", Mod = "mod_demon_car", Icon = "🏁", Rarity = Rarity.Epic, Name = "Chauffard d'outre-tombe", Description = "Dévorer un vivant au volant de la Ka Maudite.", Counter = "ka_driver_kills", Goal = 1 });
            AddMod("mod_revenants", "Revenants", "☠", "lycans.revenants");
            // Goal 5 on a lifetime counter, so the five touches can span several games.
            Registry.Add(new Def { Id = "r_haunter", Mod = "mod_revenants", Icon = "☠", Rarity = Rarity.Rare, Name = "Ça glace le sang", Description = "Frôler 5 vivants en revenant.", Counter = "revenant_touches", Goal = 5 });
            Registry.Add(new Def { Id = "r_poltergeist", Mod = "mod_revenants", Icon = "🚪", Rarity = Rarity.Common, Name = "Esprit frappeur", Description = "Faire grincer 3 portes en revenant.", Counter = "revenant_doors", Goal = 3 });
            Registry.Add(new Def { Id = "r_haunted", Mod = "mod_revenants", Icon = "❄", Rarity = Rarity.Common, Name = "Un frisson dans le dos", Description = "Être frôlé par un revenant.", Counter = "revenant_touched", Goal = 1, Hidden = true, Hint = "Les morts ne dorment pas toujours." });
            Registry.Add(new Def { Id = "h_ferry", Mod = "mod_wild_hunt", Icon = "⚓", Rarity = Rarity.Epic, Name = "Le prix du passage", Description = "Monter dans la barque du passeur pour chasser la Chasse sauvage.", Counter = "hunt_ferry", Goal = 1, Hidden = true, Hint = "Au bout du ponton, quelqu'un attend." });
            // Tiers start at 1, so the first candle lit reaches the first tier.
            Registry.Add(MC("c_candles", "mod_item_candle", "♨", Rarity.Rare, "Porte-lumière", "Allumer {n} bougies maudites.", "candles_lit", 1, 10, 50));
            // Positional arguments: null GameCounter, null Set, then the lifetime counter and a
            // goal of 1.
            Registry.Add(M("c_lantern", "mod_item_candle", "☼", Rarity.Rare, "Lanterne maudite", "Maudire une lanterne avec une bougie.", null, null, "lanterns_cursed", 1));
            Registry.Add(new Def { Id = "s_possessed", Mod = "mod_spectres", Icon = "◌", Rarity = Rarity.Common, Name = "Possédé", Description = "Traverser un spectre.", Counter = "spectre_hits", Goal = 1, Hidden = true, Hint = "Certaines brumes ont des yeux." });
            // s_possessed and s_haunted share spectre_hits: one hidden step at 1, then tiers at 5,
            // 25 and 100.
            Registry.Add(MC("s_haunted", "mod_spectres", "☁", Rarity.Rare, "Hanté", "Traverser {n} spectres.", "spectre_hits", 5, 25, 100));
            Registry.Add(M("n_slayer", "mod_necromancer", "⚔", Rarity.Legendary, "Tueur de Bête", "Porter le coup fatal à la Bête du Nécromancien.", null, null, "beasts_slain", 1));
            Registry.Add(MC("n_damage", "mod_necromancer", "✹", Rarity.Rare, "Briseur de monstres", "Infliger {n} dégâts à la Bête.", "beast_damage", 200, 1000, 5000));
            Registry.Add(MC("n_beast", "mod_necromancer", "☠", Rarity.Epic, "Abomination", "Dévorer {n} joueurs en étant la Bête.", "beast_kills", 3, 15, 50));
            Registry.Add(MC("n_knife", "mod_necromancer", "➶", Rarity.Rare, "Lame volante", "Toucher {n} joueurs avec le couteau lancé.", "knife_hits", 3, 15, 50));
            // Tracks a set with a goal of 5, the number of entries in HalloweenWeathers.
            Registry.Add(M("h_weathers", "mod_halloween", "☠", Rarity.Legendary, "Nuits d'épouvante", "Vivre les cinq météos d'Halloween.", null, "halloween_weather_seen", null, 5));
            Registry.Add(M("h_shoo", "mod_bats", "✋", Rarity.Common, "Ouste !", "Chasser une nuée de chauves-souris.", null, null, "bats_shooed", 1));
            // h_shoo and h_shoo_tiers both count bats_shooed, first at 1 and then at 10, 50 and
            // 200.
            Registry.Add(MC("h_shoo_tiers", "mod_bats", "☾", Rarity.Rare, "Épouvantail", "Chasser {n} nuées de chauves-souris.", "bats_shooed", 10, 50, 200));
            Registry.Add(M("h_calm", "mod_bats", "✠", Rarity.Epic, "Exorciste", "Calmer une nuée en berserk.", null, null, "berserk_stopped", 1));
            Registry.Add(M("h_season", "mod_halloween", "♨", Rarity.Rare, "Joyeux Halloween", "Terminer une partie pendant la saison Halloween.", null, null, "halloween_games", 1));
            // Uses a per-game counter, so three portals must break in the same game.
            Registry.Add(M("m_saboteur", "mod_saboteur", "⚠", Rarity.Epic, "Grand saboteur", "Mettre trois portails hors service dans une même partie.", "game.portals_broken", null, null, 3));
            Registry.Add(MC("m_demolisher", "mod_saboteur", "⚒", Rarity.Rare, "Démolisseur", "Abîmer {n} portails.", "portals_damaged", 10, 50, 150));
            Registry.Add(MC("m_sab_traps", "mod_saboteur", "⚙", Rarity.Common, "Poseur de pièges", "Piéger {n} portails.", "sab_traps", 5, 25, 100));
            Registry.Add(M("m_smother", "mod_saboteur", "♨", Rarity.Rare, "Feu éteint", "Étouffer un feu de camp.", null, null, "fires_smothered", 1));
            // Its counter fires_relit is also declared through Registry.Known in RegisterAll.
            Registry.Add(M("m_relight", "mod_saboteur", "☀", Rarity.Common, "Gardien du feu", "Raviver un feu de camp étouffé.", null, null, "fires_relit", 1));
            Registry.Add(M("m_carpenter", "mod_barricade", "⚒", Rarity.Rare, "Charpentier", "Poser vingt barricades.", null, null, "barricades_placed", 20));
            Registry.Add(M("m_repair", "mod_barricade", "✚", Rarity.Rare, "Réparateur", "Réparer un portail avec des planches.", null, null, "portals_repaired", 1));
            Registry.Add(MC("m_breaker", "mod_barricade", "✹", Rarity.Common, "Briseur", "Briser {n} barricades.", "barricades_broken", 5, 25, 100));
            // Per-game purchase count with goal 3, while m_client below counts lifetime
            // shop_purchases.
            Registry.Add(M("m_merchant", "mod_merchant", "⚖", Rarity.Rare, "Marchand avisé", "Acheter trois objets au marché dans une même partie.", "game.purchases", null, null, 3));
            Registry.Add(MC("m_client", "mod_merchant", "◈", Rarity.Common, "Client fidèle", "Acheter {n} objets au marché.", "shop_purchases", 10, 50, 200));
            // Hidden entry counted on shop_taxes, which RegisterAll also declares through
            // Registry.Known.
            Registry.Add(new Def { Id = "m_miser", Mod = "mod_merchant", Icon = "¤", Rarity = Rarity.Common, Name = "Radin", Description = "Fermer le marché sans rien acheter (et payer la taxe).", Counter = "shop_taxes", Goal = 1, Hidden = true, Hint = "Regarder sans acheter, ça se paie." });
            Registry.Add(M("hammer", "mod_judge", "⚒", Rarity.Rare, "Le marteau a parlé", "En Juge, annuler un vote du village.", null, null, "votes_cancelled", 1));
            // hammer unlocks at the first cancelled vote, and this entry reuses votes_cancelled
            // with tiers 5, 25 and 100.
            Registry.Add(MC("m_peace", "mod_judge", "⚖", Rarity.Epic, "Juge de paix", "Annuler {n} votes.", "votes_cancelled", 5, 25, 100));
            Registry.Add(MC("c_looter", "mod_chests", "▣", Rarity.Common, "Pilleur", "Ouvrir {n} coffres.", "chests_opened", 20, 100, 500));
            Registry.Add(M("m_chest_trap", "mod_chests", "☁", Rarity.Rare, "Cadeau piégé", "Piéger un coffre avec un fumigène.", null, null, "chests_trapped", 1));
            Registry.Add(new Def { Id = "m_chest_blown", Mod = "mod_chests", Icon = "✹", Rarity = Rarity.Common, Name = "Surprise !", Description = "Ouvrir un coffre piégé.", Counter = "chests_blown", Goal = 1, Hidden = true, Hint = "Certains coffres font boum." });
            Registry.Add(new Def { Id = "m_bitten", Mod = "mod_mimic", Icon = "☠", Rarity = Rarity.Common, Name = "Mordu", Description = "Vous faire mordre par un Mimic.", Counter = "mimic_bites", Goal = 1, Hidden = true, Hint = "Certains coffres ont des dents." });
            Registry.Add(new Def { Id = "m_eaten", Mod = "mod_mimic", Icon = "☠", Rarity = Rarity.Legendary, Name = "Dévoré par un coffre", Description = "Mourir de la morsure d'un Mimic.", Counter = "mimic_deaths", Goal = 1, Hidden = true, Hint = "Il avait vraiment faim." });
            // Goal 6 equals the length of Weathers. The weather_seen set is also the "Météos
            // vécues" statistic.
            Registry.Add(M("m_weather", "mod_weather", "☂", Rarity.Epic, "Tous les temps", "Vivre les six météos.", null, "weather_seen", null, 6));
            // This and the following M entries with no counter, set or goal carry only display
            // fields.
            Registry.Add(M("m_storm", "mod_weather", "⚡", Rarity.Rare, "Sous l'orage", "Survivre à une nuit d'orage."));
            Registry.Add(M("m_snow_night", "mod_weather", "❅", Rarity.Rare, "Nuit blanche", "Survivre à une nuit de neige."));
            Registry.Add(M("m_fog_night", "mod_weather", "☁", Rarity.Rare, "Dans la brume", "Survivre à une nuit de brouillard."));
            // Take(4) keeps the first four names of Seasons and leaves out Halloween. All four
            // must be present in the seasons_played set.
            Registry.Add(new Def { Id = "m_seasons", Mod = "mod_seasons", Icon = "❄", Rarity = Rarity.Rare, Name = "Quatre saisons", Description = "Jouer les quatre saisons.",
                Condition = () => Seasons.Take(4).All(x => Registry.Profile.SetOf("seasons_played").Contains(x)) });
            // A streak counter with goal 3.
            Registry.Add(M("m_winter", "mod_seasons", "❅", Rarity.Legendary, "Hiver éternel", "Gagner trois parties d'hiver d'affilée.", null, null, "winter_streak", 3));
            Registry.Add(M("in_the_dark", "mod_moon", "●", Rarity.Epic, "Dans le noir", "Survivre à une nuit de nouvelle lune."));
            Registry.Add(M("m_full_moon", "mod_moon", "○", Rarity.Rare, "Pleine lune", "Survivre à une nuit de pleine lune."));
            Registry.Add(M("blood_moon", "mod_blood_moon", "◉", Rarity.Epic, "Pleine lune de sang", "Survivre à une nuit de lune de sang."));
        }

        // ---------------------------------------------------------- statistiques ---

        // Décrit toutes les statistiques et les badges de victoire de la carte Profil.
        static void Statistics() {
            // Général
            AddStat("Général", "games_played", "Parties jouées", "number");
            // Plain counters use AddStat. Derived values use StatDef.Compute, which receives a
            // getter for counters.
            AddStat("Général", "games_won", "Victoires", "number");
            AddStat("Général", "games_lost", "Défaites", "number");
            // The double cast avoids integer division, and Math.Max keeps the divisor at least 1.
            // For example 7 wins in 20 games → 0.35, and 0 games → 0.
            Registry.AddStat(new StatDef { Group = "Général", Label = "Taux de victoire", Format = "percent",
                Compute = g => (double)g("games_won") / Math.Max(1, g("games_played")) });
            AddStat("Général", "playtime", "Temps de jeu", "duration");
            AddStat("Général", "longest_game", "Plus longue partie", "duration");
            AddStat("Général", "best_win_streak", "Meilleure série", "number");
            AddStat("Général", "nights_survived", "Nuits survécues", "number");
            // Average game length, for example 3600 s over 12 games → 300 s. With no games it
            // divides by 1 and shows the raw playtime, which is then 0 or whatever has built up.
            Registry.AddStat(new StatDef { Group = "Général", Label = "Durée moyenne", Format = "duration",
                Compute = g => (double)g("playtime") / Math.Max(1, g("games_played")) });
            // Shows the renown counter, which UpdateMeta writes from Registry.Renown.
            Registry.AddStat(new StatDef { Group = "Général", Label = "Renommée", Key = "renown" });
            // Picks the ExtendedRole with the highest role_ counter. The comparison is strict, so
            // on a tie the value listed first in the enum wins. Roles with 0 games never qualify,
            // and with no games at all it shows "—".
            Registry.AddStat(new StatDef { Group = "Général", Label = "Rôle favori", Text = () => {
                string best = null; long bv = 0;
                foreach (LycansMods.Shared.ExtendedRole r in System.Enum.GetValues(typeof(LycansMods.Shared.ExtendedRole)))
                { long v = Registry.Profile.Get("role_" + r); if (v > bv) { bv = v; best = r.ToString(); } }
                return best != null ? RoleName(best) : "—"; } });
            // Bars are given as label/key pairs, here lifetime wins on map 1 and map 2.
            AddBarsStat("Général", "Victoires par carte", "Le Village", "wins_map_1", "Le Château", "wins_map_2");
            // Four bars comparing win counters by side or win type.
            AddBarsStat("Général", "Victoires par camp", "Village", "wins_village", "Lycans", "wins_lycans",
                "Par la récolte", "wins_harvest", "Battle Royale", "wins_br");
            // Rôles
            AddBarsStat("Rôles", "Parties par rôle", "Villageois", "role_Villager", "Lycan", "role_Wolf", "Chasseur", "role_Hunter", "Alchimiste", "role_Alchemist");
            // Only the four native roles get bars. Mod roles appear through the roles_played set
            // below.
            AddBarsStat("Rôles", "Victoires par rôle", "Villageois", "wins_role_Villager", "Lycan", "wins_role_Wolf", "Chasseur", "wins_role_Hunter", "Alchimiste", "wins_role_Alchemist");
            // A set statistic with no full list, so only the collected entries can be shown.
            Registry.AddStat(new StatDef { Group = "Rôles", Label = "Rôles joués (mods compris)", SetKey = "roles_played" });
            // Combat
            AddStat("Combat", "kills_lycan", "Joueurs dévorés", "number");
            AddStat("Combat", "deaths", "Morts", "number");
            AddStat("Combat", "deaths_vote", "Éliminé au vote", "number");
            AddStat("Combat", "deaths_starve", "Mort de faim", "number");
            AddStat("Combat", "shots_fired", "Balles tirées", "number");
            AddStat("Combat", "shots_hit", "Balles au but", "number");
            // Hits over shots, with the divisor kept at least 1. For example 6 hits in 15 shots →
            // 0.4.
            Registry.AddStat(new StatDef { Group = "Combat", Label = "Précision", Format = "percent", Compute = g => (double)g("shots_hit") / Math.Max(1, g("shots_fired")) });
            AddStat("Combat", "lycans_shot", "Lycans abattus", "number");
            AddStat("Combat", "villagers_shot", "Bavures", "number");
            AddStat("Combat", "kills_ladder", "Proies sur échelle", "number");
            AddStat("Combat", "transforms", "Transformations", "number");
            AddStat("Combat", "locks_shot", "Cadenas détruits", "number");
            // Uses kills_total, a counter that no other statistic in this method displays, divided
            // by deaths with a minimum divisor of 1.
            Registry.AddStat(new StatDef { Group = "Combat", Label = "Ratio meurtres / morts", Format = "ratio", Compute = g => (double)g("kills_total") / Math.Max(1, g("deaths")) });
            // Village
            AddStat("Village", "harvest_points", "Points récoltés", "number");
            AddStat("Village", "loots_picked", "Loots ramassés", "number");
            AddStat("Village", "food_eaten", "Loots mangés", "number");
            AddStat("Village", "gold_loots", "Loots dorés", "number");
            // Lifetime rarity counters loot_r0 to loot_r3. Their per-game counterparts
            // game.loot_r0 to game.loot_r3 drive the rainbow condition.
            AddBarsStat("Village", "Loots par rareté", "Verts", "loot_r0", "Bleus", "loot_r1", "Roses", "loot_r2", "Dorés", "loot_r3");
            AddStat("Village", "doors_used", "Portes ouvertes", "number");
            AddStat("Village", "doors_kicked", "Coups de pied", "number");
            AddStat("Village", "ladders_climbed", "Échelles grimpées", "number");
            AddStat("Village", "portals_taken", "Portails pris", "number");
            AddStat("Village", "items_used", "Objets utilisés", "number");
            AddStat("Village", "trap_catches", "Joueurs piégés", "number");
            AddStat("Village", "trapped", "Pris au piège", "number");
            AddStat("Village", "trap_assists", "Complicités de piège", "number");
            // The full list is NativeItems, the same French labels that the collector condition
            // checks.
            Registry.AddStat(new StatDef { Group = "Village", Label = "Objets pris en main", SetKey = "item_types", All = NativeItems });
            // AllFn defers the list to LootTypes, so it follows the loaded scene and stays empty
            // until the map's loots are found.
            Registry.AddStat(new StatDef { Group = "Village", Label = "Loots du Village", SetKey = "loot_1", AllFn = () => LootTypes(1) });
            Registry.AddStat(new StatDef { Group = "Village", Label = "Loots du Château", SetKey = "loot_2", AllFn = () => LootTypes(2) });
            // Vote & Alchimie
            AddStat("Vote", "votes_cast", "Votes", "number");
            AddStat("Vote", "votes_skipped", "Abstentions", "number");
            AddStat("Vote", "votes_right", "Bons votes", "number");
            AddStat("Vote", "votes_wrong", "Erreurs judiciaires", "number");
            AddStat("Potions", "potions_drunk", "Potions bues", "number");
            AddStat("Potions", "max_effects", "Effets en même temps (record)", "number");
            AddBarsStat("Potions", "Effets subis", "Positifs", "effects_positive", "Négatifs", "effects_negative", "Neutres", "effects_neutral");
            Registry.AddStat(new StatDef { Group = "Potions", Label = "Effets goûtés", SetKey = "potions_tasted" });
            // Divers
            AddStat("Divers", "talk_seconds", "Temps de parole", "duration");
            AddStat("Chapeaux", "hats_changed", "Changements de chapeau", "number");
            // The method group HatKeys is passed as AllFn, so the hat list is rebuilt from the
            // local player each time it is evaluated.
            Registry.AddStat(new StatDef { Group = "Chapeaux", Label = "Chapeaux essayés", SetKey = "hats_worn", AllFn = HatKeys });
            Registry.AddStat(new StatDef { Group = "Chapeaux", Label = "Parties terminées avec", SetKey = "hats_played", AllFn = HatKeys });
            Registry.AddStat(new StatDef { Group = "Chapeaux", Label = "Victoires avec", SetKey = "hats_won", AllFn = HatKeys });
            Registry.AddStat(new StatDef { Group = "Chapeaux", Label = "Défaites avec", SetKey = "hats_lost", AllFn = HatKeys });
            // Exploration
            AddStat("Exploration", "distance_m", "Distance parcourue", "distance");
            // These two strings must match what MapName returns for maps 1 and 2 for the set
            // entries to line up.
            Registry.AddStat(new StatDef { Group = "Exploration", Label = "Cartes jouées", SetKey = "maps_played", All = new[] { "Le Village", "Le Château" } });
            Registry.AddStat(new StatDef { Group = "Exploration", Label = "Météos vécues", SetKey = "weather_seen", All = Weathers });
            Registry.AddStat(new StatDef { Group = "Exploration", Label = "Saisons jouées", SetKey = "seasons_played", All = Seasons });
            // The Halloween names are copied into an array once, at registration.
            Registry.AddStat(new StatDef { Group = "Exploration", Label = "Météos d'Halloween", SetKey = "halloween_weather_seen", All = HalloweenWeathers.Values.ToArray() });
        }

        /// <summary>
        /// Shorthand for reading a per-game value through Registry.GameValue.
        /// </summary>
        static long G(string key) { return Registry.GameValue(key); }
        /// <summary>
        /// Counts as a win only when the value is exactly 1.
        /// </summary>
        static bool Won { get { return G("game.won") == 1; } }
        /// <summary>
        /// Counts as alive only when the value is exactly 1.
        /// </summary>
        static bool Alive { get { return G("game.alive") == 1; } }
        /// <summary>
        /// Tests the per-game flag game.role_&lt;role&gt;, for example game.role_Hunter.
        /// </summary>
        static bool Is(string role) { return G("game.role_" + role) == 1; }

        // need : GUID d'un plugin sans lequel le succès reste masqué.
        static Def X(string id, string category, string icon, Rarity r, string name, string desc,
                Func<bool> condition, string mod = null, bool hidden = false, string hint = null, string need = null) {
            // Builds a condition-based entry. With need set, Visible checks BepInEx's
            // Chainloader.PluginInfos for that plugin GUID on each evaluation. Without it, Visible
            // stays null. The cast gives both branches of the conditional the same delegate type.
            return new Def { Id = id, Category = category, Icon = icon, Rarity = r, Name = name, Description = desc,
                Condition = condition, Mod = mod, Hidden = hidden, Hint = hint,
                Visible = need == null ? (Func<bool>)null : () => Chainloader.PluginInfos.ContainsKey(need) };
        }

        static void Mixes() {
            // Declares per-game and lifetime keys that the conditions below read, such as
            // game.use_lock, game.trap_assists_bad and game.mimic_bites, plus trap_assists for the
            // c_assists tiers.
            foreach (string k in new[] { "game.trapped", "game.trap_catches", "game.trap_wolves", "game.use_smoke",
                    "game.use_spyglass", "game.use_trap", "game.use_lock", "game.use_key", "game.trap_assists",
                    "game.trap_assists_bad", "game.trap_and_kill", "trap_assists", "trap_assists_bad", "game.fires_smothered",
                    "game.portals_repaired", "game.barricades_placed", "game.chests_opened", "game.mimic_bites",
                    "game.votes_cancelled" }) Registry.Known(k);
            // —— Chasse
            Registry.Add(X("locksmith", "Exploits", "⚿", Rarity.Rare, "Serrurier", "En Chasseur, détruire un cadenas en tirant dessus.", () => G("game.locks_shot_hunter") > 0));
            // A per-game count of 3, any role, unlike locksmith, which uses a hunter-specific
            // counter.
            Registry.Add(X("burglary", "Exploits", "⚒", Rarity.Epic, "Effraction", "Détruire trois cadenas au fusil dans une même partie.", () => G("game.locks_shot") >= 3));
            Registry.Add(X("lock_and_key", "Exploits", "⚷", Rarity.Common, "Clé et cadenas", "Poser un cadenas et ouvrir une porte avec une clé dans la même partie.", () => G("game.use_lock") > 0 && G("game.use_key") > 0));
            Registry.Add(X("spy_and_smoke", "Exploits", "☁", Rarity.Rare, "Espion", "Utiliser une longue-vue, un fumigène et un piège dans la même partie.", () => G("game.use_spyglass") > 0 && G("game.use_smoke") > 0 && G("game.use_trap") > 0));
            Registry.Add(X("tourist", "Exploits", "✈", Rarity.Rare, "Touriste", "Dans une même partie : prendre un portail, grimper à une échelle, ouvrir une porte et ramasser un loot doré.", () => G("game.portals") > 0 && G("game.ladders") > 0 && G("game.doors") > 0 && G("game.gold_loots") > 0));
            Registry.Add(X("all_terrain", "Exploits", "⌁", Rarity.Epic, "Tout-terrain", "Parcourir 3 km dans une même partie.", () => G("game.distance") >= 3000));
            Registry.Add(X("cold_blood", "Exploits · Chasse", "❄", Rarity.Rare, "Sang-froid", "Abattre un lycan sous l'effet de Paranoïa.", () => G("game.paranoia_kills") > 0));
            // Also takes a need GUID, so the entry stays hidden unless that potion plugin is
            // loaded. tipsy_shot, drunk_wolf and tiny_wolf use the same pattern.
            Registry.Add(X("blind_shot", "Exploits · Chasse", "◌", Rarity.Legendary, "Tir à l'aveugle", "Abattre un lycan sous l'effet d'Aveuglement.", () => G("game.hkill_fx_Aveuglement") > 0, null, false, null, "lycans.potion.aveuglement"));
            Registry.Add(X("night_eye", "Exploits · Chasse", "◉", Rarity.Epic, "Œil de nuit", "Abattre un lycan sous Vision nocturne.", () => G("game.hkill_fx_NightVision") > 0));
            Registry.Add(X("tipsy_shot", "Exploits · Chasse", "♨", Rarity.Epic, "Tireur éméché", "Abattre un lycan sous l'effet d'Ivresse.", () => G("game.hkill_fx_Ivresse") > 0, null, false, null, "lycans.potion.ivresse"));
            Registry.Add(X("ghost_shot", "Exploits · Chasse", "◇", Rarity.Epic, "Tireur fantôme", "Abattre un lycan en étant invisible.", () => G("game.hkill_fx_Invisibility") > 0));
            Registry.Add(X("perched_shot", "Exploits · Chasse", "☰", Rarity.Epic, "Tireur perché", "Abattre un lycan depuis une échelle.", () => G("game.hkill_from_ladder") > 0));
            Registry.Add(X("night_shot", "Exploits · Chasse", "☾", Rarity.Rare, "Chasse nocturne", "Abattre un lycan en pleine nuit.", () => G("game.hkill_night") > 0));
            Registry.Add(X("first_shot", "Exploits · Chasse", "➹", Rarity.Epic, "Du premier coup", "Abattre un lycan avec votre toute première balle de la partie.", () => G("game.first_shot_kill") > 0));
            // All four checks run against the same game: a win, the Hunter role, at least two
            // lycans shot and zero villagers shot.
            Registry.Add(X("clean_hunt", "Exploits · Chasse", "✠", Rarity.Legendary, "Chasse propre", "En Chasseur, gagner avec deux lycans abattus et aucune bavure.", () => Won && Is("Hunter") && G("game.lycans_shot") >= 2 && G("game.villagers_shot") == 0));
            Registry.Add(X("silent_hunter", "Exploits · Chasse", "✉", Rarity.Epic, "Chasseur silencieux", "Abattre deux lycans sans prononcer un mot de la partie.", () => G("game.lycans_shot") >= 2 && G("game.talk") == 0));
            // Misses are derived as shots minus hits, for example 7 shots and 2 hits → 5, which
            // unlocks it. The entry is hidden with a hint.
            Registry.Add(X("stray_bullets", "Exploits · Chasse", "⁍", Rarity.Common, "Balles perdues", "Rater cinq balles dans une même partie.", () => G("game.shots") - G("game.hits") >= 5, null, true, "Il faudrait peut-être viser."));
            // —— Meute
            Registry.Add(X("invisible_wolf", "Exploits · Meute", "◇", Rarity.Epic, "Prédateur invisible", "Dévorer un joueur en étant invisible.", () => G("game.wkill_fx_Invisibility") > 0));
            Registry.Add(X("giant_feast", "Exploits · Meute", "▲", Rarity.Rare, "Festin de géant", "Dévorer un joueur sous l'effet Géant.", () => G("game.wkill_fx_Giant") > 0));
            Registry.Add(X("drunk_wolf", "Exploits · Meute", "♨", Rarity.Rare, "Loup ivre", "Dévorer un joueur sous l'effet d'Ivresse.", () => G("game.wkill_fx_Ivresse") > 0, null, false, null, "lycans.potion.ivresse"));
            Registry.Add(X("lightning_wolf", "Exploits · Meute", "⚡", Rarity.Rare, "Éclair", "Dévorer un joueur sous l'effet de Vitesse.", () => G("game.wkill_fx_Speed") > 0));
            Registry.Add(X("tiny_wolf", "Exploits · Meute", "▾", Rarity.Epic, "Petit mais costaud", "Dévorer un joueur sous l'effet Lilipucien.", () => G("game.wkill_fx_Lilipucien") > 0, null, false, null, "lycans.potion.lilipucien"));
            // Reads the highest number of effects active during any of the player's kills in the
            // game.
            Registry.Add(X("cocktail_kill", "Exploits · Meute", "⚗", Rarity.Epic, "Cocktail meurtrier", "Dévorer un joueur avec trois effets actifs sur vous.", () => G("game.wkill_max_fx") >= 3));
            Registry.Add(X("easy_prey", "Exploits · Meute", "⊗", Rarity.Rare, "Proie facile", "Dévorer un joueur pris dans un piège.", () => G("game.wkill_trapped") > 0));
            Registry.Add(X("ladder_wolf", "Exploits · Meute", "☰", Rarity.Epic, "Loup grimpeur", "Dévorer un joueur en étant vous-même sur une échelle.", () => G("game.wkill_from_ladder") > 0));
            Registry.Add(X("decapitation", "Exploits · Meute", "☠", Rarity.Legendary, "Décapitation", "Dévorer le Chasseur et l'Alchimiste dans la même partie.", () => G("game.kill_hunter") > 0 && G("game.kill_alchemist") > 0));
            Registry.Add(X("broad_daylight", "Exploits · Meute", "☀", Rarity.Rare, "En plein jour", "Dévorer un joueur en plein jour.", () => G("game.wkill_day") > 0));
            // The mod argument groups the entry under mod_weather. The wkill_w keys follow
            // WeatherNames: 2 storm, 3 fog, 4 snow.
            Registry.Add(X("storm_hunt", "Exploits · Meute", "⚡", Rarity.Rare, "Chasse sous l'orage", "Dévorer un joueur pendant l'orage.", () => G("game.wkill_w2") > 0, "mod_weather"));
            Registry.Add(X("snow_tracks", "Exploits · Meute", "❅", Rarity.Rare, "Traces dans la neige", "Dévorer un joueur sous la neige.", () => G("game.wkill_w4") > 0, "mod_weather"));
            Registry.Add(X("fog_hunt", "Exploits · Meute", "☁", Rarity.Rare, "Tapi dans la brume", "Dévorer un joueur dans le brouillard.", () => G("game.wkill_w3") > 0, "mod_weather"));
            Registry.Add(X("blood_feast", "Exploits · Meute", "◉", Rarity.Epic, "Festin de sang", "Dévorer deux joueurs pendant une nuit de lune de sang.", () => G("game.blood_feast") > 0, "mod_blood_moon"));
            // Needs a win, a wolf-side flag of exactly 1, and at least one trapping in the same
            // game.
            Registry.Add(X("caged_winner", "Exploits · Meute", "⊗", Rarity.Epic, "Évadé", "Vous faire prendre dans un piège en lycan… et gagner quand même.", () => Won && G("game.wolf_side") == 1 && G("game.trapped") > 0, null, true, "Une cage n'arrête pas la meute."));
            // —— Pièges
            Registry.Add(X("teamwork", "Exploits · Pièges", "⊕", Rarity.Epic, "Travail d'équipe", "Un lycan pris dans votre piège est tué.", () => G("game.trap_assists") > 0));
            Registry.Add(X("one_man_army", "Exploits · Pièges", "⊛", Rarity.Legendary, "Seul contre tous", "Attraper un joueur dans votre piège, puis l'achever vous-même.", () => G("game.trap_and_kill") > 0));
            Registry.Add(X("double_trap", "Exploits · Pièges", "⊗", Rarity.Epic, "Collet double", "Attraper deux lycans dans vos pièges dans la même partie.", () => G("game.trap_wolves") >= 2));
            Registry.Add(X("trap_and_shoot", "Exploits · Pièges", "⌖", Rarity.Epic, "Piège et fusil", "En Chasseur, abattre un lycan pris dans un piège.", () => G("game.hkill_trapped") > 0));
            Registry.Add(X("bad_trap", "Exploits · Pièges", "✗", Rarity.Common, "Dommage collatéral", "Un innocent pris dans votre piège est tué.", () => G("game.trap_assists_bad") > 0, null, true, "Le piège ne choisit pas sa proie."));
            // —— Partie
            Registry.Add(X("speedrun", "Exploits · Partie", "⏱", Rarity.Rare, "Éclair de génie", "Gagner une partie en moins de huit minutes.", () => Won && G("game.duration") > 0 && G("game.duration") < 480));
            // 1800 s is thirty minutes, and winning is not required.
            Registry.Add(X("endless_night", "Exploits · Partie", "☽", Rarity.Rare, "Nuit sans fin", "Terminer une partie de plus de trente minutes.", () => G("game.duration") >= 1800));
            // Needs a win, being alive, the village side (wolf_side 0) and hunger under 10
            // percent.
            Registry.Add(X("on_fumes", "Exploits · Partie", "♥", Rarity.Rare, "Sur les rotules", "Gagner vivant dans le camp du village avec moins de 10 % d'endurance.", () => Won && Alive && G("game.wolf_side") == 0 && G("game.hunger_pct") < 10));
            // Uses 98 rather than 100 as the threshold for "full". A win is not required.
            Registry.Add(X("well_fed", "Exploits · Partie", "❧", Rarity.Common, "Ventre plein", "Terminer une partie vivant avec l'endurance au maximum.", () => Alive && G("game.wolf_side") == 0 && G("game.hunger_pct") >= 98));
            Registry.Add(X("justice", "Exploits · Partie", "⚖", Rarity.Epic, "Justicier", "Voter contre deux lycans éliminés dans la même partie.", () => G("game.votes_right") >= 2));
            Registry.Add(X("mob_court", "Exploits · Partie", "⚠", Rarity.Common, "Tribunal populaire", "Voter contre deux innocents éliminés dans la même partie.", () => G("game.votes_wrong") >= 2, null, true, "La foule a toujours raison… non ?"));
            Registry.Add(X("mad_alchemist", "Exploits · Partie", "⚗", Rarity.Epic, "Alchimiste fou", "En Alchimiste, avoir trois effets actifs en même temps.", () => Is("Alchemist") && G("game.max_effects") >= 3));
            Registry.Add(X("overdose", "Exploits · Partie", "☠", Rarity.Common, "Overdose", "Mourir avec trois effets actifs sur vous.", () => G("game.death_effects") >= 3, null, true, "Avec modération."));
            // Ten or more players in the game.
            Registry.Add(X("full_house", "Exploits · Partie", "⚑", Rarity.Common, "Salle comble", "Terminer une partie à dix joueurs.", () => G("game.players") >= 10));
            // The > 0 check stops a game with a player count of 0 from counting as four or fewer.
            Registry.Add(X("duel", "Exploits · Partie", "⚔", Rarity.Rare, "Petit comité", "Gagner une partie à quatre joueurs ou moins.", () => Won && G("game.players") > 0 && G("game.players") <= 4));
            // Every counter must be non-zero in the same game, while playing Wolf.
            Registry.Add(X("everything_wolf", "Exploits · Partie", "✺", Rarity.Epic, "Tout est permis", "En lycan, dans une même partie : dévorer, vous transformer, enfoncer une porte, grimper à une échelle et prendre un portail.",
                () => Is("Wolf") && G("game.kills") > 0 && G("game.transforms") > 0 && G("game.kicks") > 0 && G("game.ladders") > 0 && G("game.portals") > 0));
            // Reads lifetime profile counters rather than per-game values, so the two wins can
            // come from different games.
            Registry.Add(X("both_crowns", "Exploits · Partie", "♛", Rarity.Rare, "Deux couronnes", "Gagner au moins une partie sur chacune des deux cartes.", () => Registry.Profile.Get("wins_map_1") > 0 && Registry.Profile.Get("wins_map_2") > 0));
            // Checks that win_Villager, win_Wolf, win_Hunter and win_Alchemist, the ids built in
            // RoleAchievements, are all in Profile.Unlocked.
            Registry.Add(X("grand_slam", "Exploits · Partie", "✪", Rarity.Legendary, "Grand chelem", "Gagner avec chacun des quatre rôles du jeu.",
                () => NativeRoles.All(r => Registry.Profile.Unlocked.ContainsKey("win_" + r))));
            // —— Mods
            Registry.Add(X("night_saboteur", "Saboteur", "⚠", Rarity.Epic, "Saboteur accompli", "Mettre un portail hors service et étouffer un feu dans la même partie.", () => G("game.portals_broken") > 0 && G("game.fires_smothered") > 0, "mod_saboteur"));
            Registry.Add(X("builder", "Barricades", "⚒", Rarity.Rare, "Bâtisseur", "Poser trois barricades et réparer un portail dans la même partie.", () => G("game.barricades_placed") >= 3 && G("game.portals_repaired") > 0, "mod_barricade"));
            Registry.Add(X("treasure_hunter", "Coffres", "▣", Rarity.Rare, "Chasseur de trésors", "Ouvrir cinq coffres dans une même partie.", () => G("game.chests_opened") >= 5, "mod_chests"));
            Registry.Add(X("bitten_winner", "Mimic", "☠", Rarity.Rare, "Même pas mal", "Vous faire mordre par un Mimic… et gagner la partie.", () => Won && G("game.mimic_bites") > 0, "mod_mimic"));
            // The village harvest win is read from game.harvest_win, which must be exactly 1.
            Registry.Add(X("investor", "Marchand", "◈", Rarity.Epic, "Investisseur", "Acheter au marché puis faire gagner le village par la récolte.", () => G("game.purchases") > 0 && G("game.harvest_win") == 1, "mod_merchant"));
            Registry.Add(X("blind_justice", "Juge", "⚖", Rarity.Rare, "Justice aveugle", "Annuler un vote et gagner la partie.", () => Won && G("game.votes_cancelled") > 0, "mod_judge"));
            // —— Paliers
            Registry.Add(C("c_locks", "Combat", "⚿", Rarity.Rare, "Briseur de cadenas", "Détruire {n} cadenas au fusil.", "locks_shot", 5, 25, 100));
            Registry.Add(C("c_assists", "Village", "⊕", Rarity.Epic, "Complice", "{n} lycans pris dans vos pièges sont tués.", "trap_assists", 3, 10, 50));
            // Its counter renown is not incremented here. UpdateMeta copies it from
            // Registry.Renown.
            Registry.Add(C("c_renown", "Progression", "✦", Rarity.Legendary, "Renommée", "Atteindre {n} points de renommée.", "renown", 250, 1000, 2500, 5000));
            // The tiers are whole percentages that UpdateMeta computes into completion_pct.
            Registry.Add(new Def { Id = "c_completion", Category = "Progression", Icon = "✪", Rarity = Rarity.Legendary, Name = "Grimoire complet", Description = "Compléter {n} du grimoire.",
                Counter = "completion_pct", Tiers = new long[] { 25, 50, 75, 100 }, Unit = " %" });
        }

        /// <summary>
        /// Writes the two derived counters that c_renown and c_completion read. Their tiers only
        /// reflect the latest totals after this runs.
        /// </summary>
        public static void UpdateMeta() {
            // Overwrites the counter with the registry's current renown rather than adding to it.
            Registry.Profile.Counters["renown"] = Registry.Renown;
            int u, t; Registry.Totals(out u, out t);
            // Integer percentage, rounded down: 37 unlocked of 200 → 3700 / 200 = 18. With no
            // definitions counted it stays 0. The 100L makes the product a long.
            Registry.Profile.Counters["completion_pct"] = t > 0 ? u * 100L / t : 0;
        }

        /// <summary>
        /// Wraps the parameters in a ModInfo. The id is what entries put in their Mod field.
        /// </summary>
        internal static void AddMod(string id, string name, string icon, string guid) { Registry.AddMod(new ModInfo { Id = id, Name = name, Icon = icon, Guid = guid }); }
        /// <summary>
        /// Format defaults to "number". The other formats used here are "duration" and "distance",
        /// plus "percent" and "ratio" for computed statistics.
        /// </summary>
        internal static void AddStat(string group, string key, string label, string format = "number") {
            Registry.AddStat(new StatDef { Group = group, Key = key, Label = label, Format = format });
        }
        // ("libellé", "clé", "libellé", "clé", …) : une barre horizontale à comparer.
        internal static void AddBarsStat(string group, string label, params string[] pairs) {
            // Each bar is a two-element array of label then counter key.
            var bars = new List<string[]>();
            // Walks the arguments in pairs. An odd last argument has no partner and is ignored:
            // five arguments give two bars.
            for (int i = 0; i + 1 < pairs.Length; i += 2) bars.Add(new[] { pairs[i], pairs[i + 1] });
            // A bar statistic carries only its group, label and bars, with no single key or
            // format.
            Registry.AddStat(new StatDef { Group = group, Label = label, Bars = bars.ToArray() });
        }
    }
}
