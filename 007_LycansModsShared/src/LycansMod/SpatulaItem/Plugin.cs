/*
 * Defines a single-use networked item and the BepInEx plugin that configures and registers it.
 * When the state authority triggers the item, picked-up Loot near the owner can become available
 * again, subject to a hunger threshold and a percentage roll, and LootHooks refills nearby chests
 * with the same radius and chance. Awake binds the config entries that the item reads through
 * static properties, so it has to run before any item is used.
 */
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

// Nouvel objet : la Louche (Spatula). Utilisée, elle fait réapparaître des
// butins déjà ramassés autour du joueur et remplit les coffres proches.
namespace LycansMod.SpatulaItem
{
    [NetworkBehaviourWeaved(5)]
    public sealed class SpatulaItem : Item
    {
        /// <summary>
        /// Settings are applied after base.Spawned. One charge combined with destroyWhenEmpty means
        /// a single use consumes the item, and only the state authority writes the networked
        /// ItemQuantity.
        /// </summary>
        public override void Spawned()
        {
            base.Spawned();
            // Usage unique, sans délai ni animation.
            initialQuantity = 1;
            triggerDelay = 0f;
            resetDelay = 0f;
            animationDuration = 0f;
            destroyWhenEmpty = true;

            itemCollider = GetComponentInChildren<Collider>();
            sprite = ModAssets.Icon(typeof(Plugin).Assembly, "prop_spatula_06.png");
            if (HasStateAuthority)
            {
                ItemQuantity = 1;
            }
        }

        /// <summary>
        /// This check runs on the local machine. It needs the plugin enabled, the local game state
        /// in Play and a registered owner, and no aiming.
        /// </summary>
        public override bool CanUseItem()
        {
            // Pas de visée : utilisable pendant la phase de chasse.
            return Plugin.Enabled
                && GameManager.LocalGameState == GameState.EGameState.Play
                && PlayerRegistry.GetPlayer(Owner) != null;
        }

        /// <summary>
        /// The effect runs only where this peer holds state authority over the item; other peers
        /// return at the guard.
        /// </summary>
        public override void ItemTriggered()
        {
            PlayerController owner = PlayerRegistry.GetPlayer(Owner);
            if (!Plugin.Enabled || owner == null || !HasStateAuthority)
                return;

            // Butins déjà ramassés qui reviennent autour du joueur.
            int revived = 0;
            // Comparing squared distances avoids a square root. With the default radius of 8 m,
            // loot counts when its squared distance is at most 64.
            float radiusSq = Plugin.Radius * Plugin.Radius;
            // The true argument makes the scan include inactive Loot objects as well.
            foreach (Loot loot in UnityEngine.Object.FindObjectsOfType<Loot>(true))
            {
                if (loot == null || loot.Object == null)
                {
                    continue;
                }
                // Available vaut true TANT QUE le butin est encore sur la carte :
                // c'est l'inverse de « ramassé ». On ne fait réapparaître que ceux
                // qui sont vraiment partis, et seulement là où on a l'autorité.
                if (!loot.Object.HasStateAuthority || loot.Available)
                {
                    continue;
                }
                // Loot exactly at the radius still counts, because only a strictly greater squared
                // distance is skipped.
                if ((loot.transform.position - owner.transform.position).sqrMagnitude > radiusSq)
                {
                    continue;
                }
                // Random.Range(0, 100) yields 0 to 99, so with ChancePercent 30 the roll passes
                // for 30 of the 100 values. A setting of 0 never passes and 100 always does.
                if (loot.HungerValue < Plugin.MinHunger || Random.Range(0, 100) >= Plugin.ChancePercent)
                {
                    continue;
                }
                loot.Available = true;
                revived++;
            }

            // Et les coffres proches.
            int chests = LootHooks.RefillChestsNear(owner.transform.position, Plugin.Radius, Plugin.ChancePercent);

            // The chest part is appended only when at least one chest was refilled. For example, 2
            // loot and 0 chests logs just the loot count and the owner index.
            Log.Info("[Spatula] " + revived + " butin(s) réapparu(s) autour du joueur " + owner.Index
                     + (chests > 0 ? ", " + chests + " dans les coffres" : "") + ".");
        }

        public override void ItemCollected()
        {
            // Objet jetable : ramené à l'origine et masqué.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// These callbacks are left empty; Spawned sets every delay and the animation duration to
        /// zero.
        /// </summary>
        public override void ItemCancelled()
        {
        }

        public override void AnimationStarted()
        {
        }

        public override void AnimationCancelled()
        {
        }

        public override void AnimationEnded()
        {
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.item.spatula";
        public const string Name = "Lycans Spatula Item";
        public const string Version = "1.0.3";
        public const string Status = "stable";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<int> _chance;
        private static ConfigEntry<int> _minHunger;

        public static bool Enabled
        {
            get { return _enabled.Value; }
        }

        public static float Radius
        {
            get { return _radius.Value; }
        }

        /// <summary>
        /// The value is clamped to 0–100, so a config value of 150 behaves as 100 in the roll.
        /// </summary>
        public static int ChancePercent
        {
            get { return Mathf.Clamp(_chance.Value, 0, 100); }
        }

        public static int MinHunger
        {
            get { return _minHunger.Value; }
        }

        /// <summary>
        /// Nothing is bound or registered when DevMode.Guard returns false, and the config entries
        /// then stay null.
        /// </summary>
        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }
            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
            _radius = Config.Bind("Général", "Rayon", 8f, "Rayon (m) autour du joueur.");
            _chance = Config.Bind("Général", "ChancePourcent", 30, "Chance qu'un butin ramassé réapparaisse.");
            _minHunger = Config.Bind("Général", "NourritureMin", 0, "Seuls les butins qui nourrissent au moins autant.");

            ModRegistry.Register(Guid, "item:spatula");
            // The panel exposes only the enabled toggle, the radius (1–30) and the chance (0–100);
            // the hunger threshold is bound above but not shown here.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                // La Louche a son chapitre et sa page de wiki, comme un rôle.
                .Chapter("items", "Une louche, que le Chef peut recevoir à chaque manche.")
                .Wiki(
                        "<b>Nouvel objet</b>\n" +
                        "La <b>Louche</b> : utilisée, elle peut faire <b>réapparaître des butins déjà ramassés</b> " +
                        "autour du joueur (rayon et chance réglables), et <b>remplir les coffres</b> proches.\n" +
                        "Le Chef en reçoit une à chaque manche.")
                .AddFloat("Rayon (m)", () => _radius.Value, v => _radius.Value = v, 1f, 30f)
                .AddInt("Chance (%)", () => _chance.Value, v => _chance.Value = v, 0, 100);
            ModConfigPanel.EnsureInstalled();

            // The last delegate ties the item definition to the live enabled setting. The prefab
            // and icon are passed as delegates rather than loaded here.
            CustomItems.Define("SpatulaItem", typeof(SpatulaItem),
                () => ModAssets.FirstPrefab(typeof(Plugin).Assembly, "prop_spatula_06.model"),
                1f,
                () => _enabled.Value);
            CustomItems.DefineInfo("SpatulaItem",
                () => ModAssets.Icon(typeof(Plugin).Assembly, "prop_spatula_06.png"),
                "Louche", "Ladle");
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }
    }
}
