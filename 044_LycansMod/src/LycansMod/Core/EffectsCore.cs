using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core;

/// <summary>
/// Système d'effets de potions du mod.
///
/// Les effets déclarés via CustomEffects reçoivent chacun un préfab réseau et sont ajoutés
/// à la table des effets du jeu. Ce système choisit les effets des potions de l'alchimiste,
/// déclenche les effets du mod quand une potion est bue et affiche les gouttes à l'alchimiste.
/// </summary>
internal static class EffectsCore
{
    // Préfabs créés par le mod (un par effet).
    private static readonly Dictionary<string, GameObject> Prefabs = [];
    private static readonly Dictionary<string, NetworkPrefabId> PrefabIds = [];

    // Potions déjà consommées, pour ne pas déclencher deux fois le même effet.
    private static readonly HashSet<uint> ProcessedPotions = [];

    public static void Install()
    {
        // Les préfabs et la table des effets doivent exister avant le chargement réseau.
        On.GameManager.Spawned += (orig, self) =>
        {
            orig(self);
            RegisterPrefabs();
            RebuildEffectTable();
        };
        // The original generator is never called; this hook fully replaces it.
        On.GameManager.GenerateEffects += (orig, self) => GenerateEffects(self);
        On.Potion.ItemTriggered += OnPotionTriggered;

        On.GameManager.Rpc_AlchemistEffects += OnAlchemistEffects;
        On.PlayerController.Update += OnPlayerUpdated;
        On.GameManager.GiveAlchemistPotions += (orig, self) =>
        {
            // 1. Une potion positive figure parmi les effets : le jeu pose ses potions.
            if (self._potionEffects != null && self._potionEffects.Any(e => e != null && e.GetEffectType() == Effect.EffectType.Positive))
            {
                orig(self);
                return;
            }

            // 2. Sinon, l'alchimiste ne devrait jamais se retrouver sans potion : il reçoit
            //    alors une potion positive « native » (une des potions du jeu).
            GiveNativePositivePotions(self);
        };

        // Chaque nouvelle partie repart d'une base propre.
        GameStateRules.OnRoundStartServer(1, "mod_core (effets)", () => ProcessedPotions.Clear());

        // Les gouttes de la partie précédente sont oubliées quand on quitte le lobby,
        // avant que la partie ne demarre. On le fait côté joueur.
        GameStateRules.BeforeEnter(GameState.EGameState.Play, -1, "mod_core (affichage potions)", ctx =>
        {
            // Only the player side entering Play from the Lobby clears the stored list. Other
            // transitions into Play keep it.
            if (!ctx.IsPlayer || ctx.From != GameState.EGameState.Pregame)
            {
                return;
            }

            LastAlchemistEffectIds = null;
            AlchemistEffectsDisplayed = false;
            ProcessedPotions.Clear();
        });

        // Fin de partie : les gouttes de l'alchimiste repassent à gris, pour la prochaine partie.
        GameStateRules.AfterEnter(GameState.EGameState.End, 1001, "mod_core (nettoyage potions)", ctx =>
        {
            // The reset happens on every side, before the player-only check.
            LastAlchemistEffectIds = null;
            AlchemistEffectsDisplayed = false;

            if (!ctx.IsPlayer)
            {
                return;
            }

            // On cache les gouttes de l'alchimiste pour la fin de partie : a la prochaine
            // partie, elles reviendront avec les effets de la partie en cours, quand l'alchimiste
            // y aura droit.
            if (GameManager.Instance?.gameUI != null)
            {
                // Chaque joueur remet ses potions a gris en fin de partie.
                GameManager.Instance.gameUI.ShowAlchemistEffects(false);
            }
        });

        // Les autres mods y accèdent via CustomEffects (EffectsCore est internal).
        CustomEffects.PublishApply((key, player, duration) => Spawn(key, player, duration));
    }

    /// <summary>
    /// Dernière liste des effets de potions reçue du serveur, conservée pour pouvoir l'afficher
    /// au moment où le joueur redevient alchimiste.
    /// </summary>
    private static int[] LastAlchemistEffectIds;

    /// <summary>
    /// Vrai une fois les effets affichés à l'écran : on ne les réaffiche pas.
    /// </summary>
    private static bool AlchemistEffectsDisplayed;

    /// <summary>
    /// Retient les effets de potions de la partie reçus du serveur, puis tente de les afficher
    /// pour l'alchimiste.
    /// </summary>
    private static void OnAlchemistEffects(On.GameManager.orig_Rpc_AlchemistEffects orig, NetworkRunner runner, int[] effectIds)
    {
        orig(runner, effectIds);
        LastAlchemistEffectIds = effectIds;
        // A new list clears the flag, so it is displayed even if an earlier list already was.
        AlchemistEffectsDisplayed = false;
        TryShowAlchemistEffects();
    }

    private static void OnPlayerUpdated(On.PlayerController.orig_Update orig, PlayerController self)
    {
        orig(self);
        // Update runs for every controller; only the local one drives the display.
        if (self == PlayerController.Local)
        {
            TryShowAlchemistEffects();
        }
    }

    /// <summary>
    /// Affiche les effets de potions dès l'instant où le joueur est alchimiste, même si le
    /// serveur les a envoyés pendant que le joueur était simple villageois. Hook posé sur
    /// PlayerController.Update : il tourne chez chacun des joueurs, la commande d'affichage
    /// (ShowAlchemistEffects) restant locale à chacun.
    /// </summary>
    private static void TryShowAlchemistEffects()
    {
        var player = PlayerController.Local;
        // Display waits until the local player is an alchemist by base or extended role. The flag
        // stops the UI from being refilled every frame.
        if (AlchemistEffectsDisplayed
            || player == null
            || LastAlchemistEffectIds == null
            || (player.Role != PlayerController.PlayerRole.Alchemist && ExtendedRoles.Get(player) != ExtendedRole.Alchemist))
        {
            return;
        }

        var translateKeys = new List<string>();
        foreach (var id in LastAlchemistEffectIds)
        {
            var effect = EffectManager.GetEffect(id);
            if (effect != null)
            {
                translateKeys.Add(effect.GetTranslateKey());
            }
        }

        // If no id resolves to an effect, the flag stays false and the attempt repeats on the next
        // Update.
        if (translateKeys.Count > 0)
        {
            // Même enchaînement que le jeu : on remplit les gouttes puis on les affiche.
            GameManager.Instance.gameUI.UpdateAlchemistEffects(translateKeys);
            GameManager.Instance.gameUI.ShowAlchemistEffects(true);
            AlchemistEffectsDisplayed = true;
        }
    }

    /// <summary>
    /// Dernier recours : aucune potion positive parmi les effets de la partie.
    /// Chaque alchimiste sans objet reçoit alors une potion positive « native » : une des
    /// potions du jeu, tirée au sort. Hook : GameManager.GiveAlchemistPotions.
    /// </summary>
    private static void GiveNativePositivePotions(GameManager self)
    {
        // Mod effects are excluded, so this fallback only draws from the game's own positive
        // effects.
        var nativePositives = EffectManager.GetEffects().Where(e => e != null && e.GetEffectType() == Effect.EffectType.Positive && !TryGetDefinition(e.GetType(), out _, out _)).ToList();
        if (nativePositives.Count == 0)
        {
            Log.Warning("[Effects] Aucune potion positive dans le jeu : pas de potion pour l'alchimiste.");
            return;
        }

        var potionCount = self._potionEffects?.Count ?? 0;
        // The colour follows the number of potions already chosen. It falls back to 0 when that
        // number runs past the colour table.
        var colorIndex = potionCount < Potion.PotionColors.Length ? potionCount : 0;
        // Only living players whose base role is Alchemist and who hold no item receive a potion.
        var alchemists = PlayerRegistry.Where(p => p != null && !p.IsDead && p.Role == PlayerController.PlayerRole.Alchemist && p.Item == null).ToList();
        foreach (var player in alchemists)
        {
            // Random.Range with int bounds excludes the upper bound, so the index stays inside the
            // list.
            var effect = nativePositives[UnityEngine.Random.Range(0, nativePositives.Count)];
            var index = EffectManager.GetEffectIndex(effect);
            var potion = self.Runner.Spawn(self.potionPrefab, Vector3.zero, Quaternion.identity, null, (_, obj) =>
                obj.GetComponent<Potion>().Init(colorIndex, index));
            potion.Rpc_ClaimItem(player.Ref);
            Log.Info($"[Effects] Aucune potion positive dans la partie : l'alchimiste {player.Index} reçoit « {effect.GetType().Name} » (potions du jeu).");
        }
    }

    /// <summary>Enregistre les préfabs des effets du mod auprès du réseau.</summary>
    private static void RegisterPrefabs()
    {
        foreach (var entry in CustomEffects.Definitions())
        {
            var key = entry.Key;
            var def = entry.Value;
            // This runs on every Spawned and every GenerateEffects, so keys that already have a
            // prefab are skipped.
            if (Prefabs.ContainsKey(key))
            {
                continue; // déjà enregistré
            }

            var obj = new GameObject(key);
            obj.AddComponent<NetworkObject>();
            obj.AddComponent((Type)def[0]);
            // The template stays inactive and survives scene loads. Each spawned copy is activated
            // in Spawn.
            obj.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(obj);

            var networkObject = obj.GetComponent<NetworkObject>();
            networkObject.NetworkedBehaviours = obj.GetComponents<NetworkBehaviour>();
            // The GUID is derived from the effect key, so every peer that registers the same key
            // gets the same prefab identity. A random GUID would not match across machines.
            networkObject.NetworkGuid = new NetworkObjectGuid(ToGuid("lycans.effect." + key).ToString());

            NetworkPrefabSourceStatic prefabSource = new()
            {
                PrefabReference = networkObject
            };

            // TryAdd : le préfab peut déjà être présent dans la table.
            if (!NetworkProjectConfig.Global.PrefabTable.TryAdd(networkObject.NetworkGuid, prefabSource, out var prefabId))
            {
                Log.Error($"[Effects] Préfab déjà présent dans la table Fusion : {key}");
                continue;
            }

            Prefabs[key] = obj;
            PrefabIds[key] = prefabId;
            Log.Info($"[Effects] Effet « {key} » enregistré.");
        }
    }

    /// <summary>
    /// Reconstruit la table des effets du jeu en y ajoutant ceux du mod.
    /// EffectManager.GetEffect indexe cette table : sans nos préfabs, les potions
    /// seraient générées avec un index invalide.
    /// </summary>
    private static void RebuildEffectTable()
    {
        var manager = EffectManager._instance;
        if (manager == null || manager.effects == null)
        {
            Log.Warning("[Effects] Table des effets du jeu pas prête.");
            return;
        }

        // On garde les effets du jeu, moins d'éventuels doublons de nos types.
        var customTypes = new HashSet<Type>(CustomEffects.Definitions().Values.Select(v => (Type)v[0]));
        // Mod types are dropped and appended again from the prefabs, so repeated rebuilds never
        // duplicate them. Game effects keep their relative order.
        var effects = manager.effects.Where(e => e != null && !customTypes.Contains(e.GetType())).ToList();
        foreach (var entry in CustomEffects.Definitions())
        {
            if (Prefabs.TryGetValue(entry.Key, out var prefab))
            {
                // Mod effects come after all game effects, so their indices start at the number of
                // game effects kept.
                effects.Add((Effect)prefab.GetComponent((Type)entry.Value[0]));
            }
        }

        // The new array replaces the old one in one assignment.
        manager.effects = effects.ToArray();
    }

    /// <summary>
    /// Trouve la définition d'un effet du mod à partir du type instancié.
    /// </summary>
    private static bool TryGetDefinition(Type type, out string key, out object[] def)
    {
        foreach (var entry in CustomEffects.Definitions())
        {
            if ((Type)entry.Value[0] == type)
            {
                key = entry.Key;
                def = entry.Value;
                return true;
            }
        }

        key = null;
        def = null;
        return false;
    }

    /// <summary>
    /// Choisit les effets des potions de l'alchimiste : les effets actifs du mod d'abord,
    /// complétés par les effets du jeu pour rester dans la même limite.
    ///
    /// Contrairement au jeu, on ne bloque JAMAIS sur « aucun effet négatif trouvé » :
    /// la potion négative n'est ajoutée que s'il reste de la place.
    /// </summary>
    private static void GenerateEffects(GameManager self)
    {
        // Registration and rebuild run again here in case the table was not ready at Spawned. Both
        // skip what already exists.
        RegisterPrefabs();
        RebuildEffectTable();

        if (EffectManager._instance == null || EffectManager._instance.effects == null)
        {
            Log.Warning("[Effects] GenerateEffects : table des effets pas prête.");
            return;
        }

        // Effets du mod actifs d'un côté, effets du jeu de l'autre ; les effets du mod
        // inactifs sont écartés.
        var all = EffectManager.GetEffects().Where(e => e != null).ToList();
        var activeModEffects = new List<Effect>();
        var game = new List<Effect>();
        foreach (var e in all)
        {
            if (!TryGetDefinition(e.GetType(), out _, out var def))
            {
                game.Add(e); // effet du jeu
            }
            else if (((Func<bool>)def[1])())
            {
                activeModEffects.Add(e); // effet actif du mod
            }
        }

        // Les autres mods peuvent filtrer les effets du jeu avant le tirage.
        HookPipeline.RunBefore("GameManager.GenerateEffects", PotionRules.NewData(game)); // snapshot AVANT consommation

        // A negative PotionsCount is clamped to 0, which ends in the empty branch below.
        int limit = Math.Max(0, self.PotionsCount);
        // Active mod effects fill the limit first. With a limit of 3 and five active mod effects,
        // three are drawn and no game effect is added.
        var chosen = activeModEffects.OrderBy(_ => Guid.NewGuid()).Take(limit).ToList();

        // Une potion positive du jeu si la limite le permet.
        var guaranteedPositive = game.FirstOrDefault(e => e.GetEffectType() == Effect.EffectType.Positive);
        if (guaranteedPositive != null && chosen.Count < limit)
        {
            chosen.Add(guaranteedPositive);
            game.Remove(guaranteedPositive);
        }

        // Puis une potion négative du jeu, seulement s'il reste de la place.
        if (chosen.Count < limit)
        {
            // Every effect type ranked above Positive counts as negative here.
            var guaranteedNegative = game.FirstOrDefault(e => e.GetEffectType() > Effect.EffectType.Positive);
            if (guaranteedNegative != null)
            {
                chosen.Add(guaranteedNegative);
                game.Remove(guaranteedNegative);
            }
        }

        // Pioche aléatoire dans le reste des effets du jeu.
        int fill = Math.Min(limit - chosen.Count, game.Count);
        if (fill > 0)
        {
            chosen.AddRange(Helpers.Collections.CollectionsUtil.Grab(game, fill));
        }

        // Distinct drops an effect that was added twice. Shuffling afterwards hides that the
        // guaranteed positive and negative potions were added in a fixed order.
        chosen = chosen.Distinct().OrderBy(_ => Guid.NewGuid()).ToList();

        if (chosen.Count == 0)
        {
            // Limite à 0 : aucune potion pour personne. On ne pioche pas.
            self._potionEffects.Clear();
            Log.Info($"[Effects] Aucune potion sélectionnée (limite GameManager.PotionsCount={limit}).");
            return;
        }

        // Ce qui atterrit dans les potions de l'alchimiste, toutes sources confondues.
        Log.Info($"[Effects] Potions sélectionnées (limite={limit}) : " +
                 string.Join(", ", chosen.ConvertAll(e => $"{e.GetTranslateKey()} ({e.GetType().Name})")));

        // Indices refer to the rebuilt table. They only match EffectManager.GetEffect on peers
        // that rebuilt the table with the same definitions in the same order.
        int[] indices = [.. chosen.Select(EffectManager.GetEffectIndex)];
        self._potionEffects.Clear();
        self._potionEffects.AddRange(chosen);

        // Les potions sont remises, puis les gouttes envoyées à tous les joueurs.
        self.GiveAlchemistPotions();
        GameManager.Rpc_AlchemistEffects(self.Runner, indices);
    }

    /// <summary>
    /// Le cœur de tout : on attrape les effets de nos potions au lieu de laisser
    /// le jeu les traiter comme des effets classiques.
    /// </summary>
    private static void OnPotionTriggered(On.Potion.orig_ItemTriggered orig, Potion self)
    {
        var effects = EffectManager._instance != null ? EffectManager._instance.effects : null;
        var idx = self != null ? self.EffectIndex : -1;
        if (effects == null || idx < 0 || idx >= effects.Length || effects[idx] == null)
        {
            // Index invalide (potion liée à un effet absent) : on ignore plutôt que de
            // laisser le jeu crasher dans EffectManager.GetEffect.
            Log.Warning($"[Effects] Potion avec un index d'effet invalide ({idx}) : ignorée.");
            return;
        }

        if (!TryGetDefinition(effects[idx].GetType(), out var key, out var def))
        {
            // Potion du jeu : comportement d'origine.
            orig(self);
            return;
        }

        // An id of 0 means there is no network object. Such potions bypass the duplicate check and
        // can trigger more than once.
        var id = self != null && self.Object != null ? self.Object.Id.Raw : 0u;
        // HashSet.Add returns false when the id is already present, so a second trigger for the
        // same network object stops here.
        if (id != 0 && !ProcessedPotions.Add(id))
        {
            return; // déjà consommée
        }

        var player = PlayerRegistry.GetPlayer(self.Owner);
        if (player == null)
        {
            return;
        }

        var isServer = self.Runner != null && self.Runner.IsServer;

        // Gorgée : l'action propre à l'effet, appelée côté serveur comme côté client.
        var onDrink = (Action<PlayerController, bool>)def[3];
        // A failing drink action is logged and swallowed, so the timed effect below is still
        // spawned.
        try
        {
            onDrink?.Invoke(player, isServer);
        }
        catch (Exception ex)
        {
            Log.Error($"[Effects] Gorgée « {key} » en erreur : {ex}");
        }

        // The drink action above runs on every peer, but only the state authority spawns the
        // effect object, so a single instance exists per drink.
        if (self.Object == null || !self.Object.HasStateAuthority)
        {
            return;
        }

        var duration = ((Func<float>)def[2])();
        Spawn(key, player, duration);
        Log.Info($"[Effects] « {key} » bu par le joueur {player.Index} ({duration} s).");
    }

    /// <summary>
    /// Fait apparaître notre effet sur le joueur, côté serveur.
    /// </summary>
    private static void Spawn(string key, PlayerController player, float duration)
    {
        var runner = GameManager.Instance?.Runner;
        // Clients, players who are missing and keys without a registered prefab all return without
        // spawning.
        if (runner == null || !runner.IsServer || player == null || !PrefabIds.TryGetValue(key, out var prefabId)
            || !CustomEffects.Definitions().TryGetValue(key, out var def))
        {
            return;
        }

        var type = (Type)def[0];
        var target = player.Ref;
        runner.Spawn(prefabId, Vector3.zero, Quaternion.identity, null, (r, obj) =>
        {
            obj.gameObject.SetActive(true);
            var effect = (Effect)obj.GetComponent(type);
            // The duration is set before Init, so Init sees the value from the definition.
            effect.duration = duration;
            effect.Init(target);
        });
    }

    /// <summary>GUID stable pour le préfab, à partir d'une valeur de texte.</summary>
    private static Guid ToGuid(string value)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        // MD5 always yields 16 bytes, which is the size the Guid constructor requires. The same
        // text therefore always gives the same Guid.
        return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
    }
}
