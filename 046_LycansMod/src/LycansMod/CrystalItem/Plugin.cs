/*
 * A BepInEx plugin that sets up the crystal item when it loads. It binds its settings, adds a
 * localized prompt, and registers the mod with the shared registry and config panel. It then
 * defines the item and adds a targeting rule that points a crystal holder's interaction at a
 * closed portal. TargetPortal is the lookup that CrystalItem uses both to decide whether the item
 * can be used and to open the portal. Enabled and OpenSeconds read the entries bound in Awake.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using Managers;
using UnityEngine;
using Log = LycansMods.Shared.Log;

namespace LycansMod.CrystalItem
{
    /// <summary>Réplique du cristal du modPack, activé comme dans l'ancien mod.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.item.crystal";
        public const string Name = "Lycans Crystal Item";
        public const string Version = "1.0.3";
        public const string Status = "stable";

        // Priorité du cristal parmi les règles de cible (cf. ObjectTargetRules).
        private const int TargetPriority = 20;

        /// <summary>
        /// These static entries are bound once in Awake. CrystalItem reads them through Enabled and
        /// OpenSeconds.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _openSeconds;

        public static bool Enabled { get { return _enabled.Value; } }
        public static float OpenSeconds { get { return _openSeconds.Value; } }

        void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, Awake returns before any binding or registration, so neither
            // the item nor the targeting rule is defined.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
            // The open duration defaults to 3 seconds; in the config panel, AddFloat below is
            // given bounds of 1 and 30.
            _openSeconds = Config.Bind("Général", "OuvertureSecondes", 3f,
                "Durée d'ouverture du portail.");

            // Libellé localisé de l'interaction avec le portail.
            Translations.Add("UI_CALRINEX_ACTIVATE_PORTAL", "Activer le portail", "Activate portal", "Portal aktivieren", "Activar el portal", "Portalı etkinleştir", "Attiva il portale");

            ModRegistry.Register(Guid, "item:crystal");

            // The getter and setter lambdas read and write the BepInEx entries directly, so
            // changes made in the panel reach Enabled and OpenSeconds right away.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("items", "Un cristal qui peut ouvrir le portail.")
                .Wiki("<b>Nouvel objet</b>\n" +
                      "Le <b>Cristal</b> se ramasse comme un objet. En visant un portail inactif : "
                      + "« Activer le portail ».\n" +
                      "• Le portail s'ouvre pendant une courte durée (réglable).\n" +
                      "• Le cristal est consommé.")
                .AddFloat("Ouverture du portail (s)", () => _openSeconds.Value, v => _openSeconds.Value = v, 1f, 30f);
            ModConfigPanel.EnsureInstalled();

            // Objet : sprite du mod + prefab map_prefab_crystal_05.
            CustomItems.Define("CrystalItem", typeof(CrystalItem),
                () => ModAssets.FirstPrefab(typeof(Plugin).Assembly, "map_prefab_crystal_05.model"),
                0.5f, () => _enabled.Value);
            // The display info reuses the same embedded icon as CrystalItem.Spawned, with a French
            // name and an English name.
            CustomItems.DefineInfo("CrystalItem",
                () => ModAssets.Icon(typeof(Plugin).Assembly, "crystal_05_icon.png"), "Cristal", "Crystal");

            // Sans le cristal, la cible habituelle du portail reste intacte.
            ObjectTargetRules.Offer(TargetPriority, Name, ctx =>
            {
                // The rule declines when the mod is off, when the player's held item is not a
                // crystal, or when nothing is targeted.
                if (!_enabled.Value || !(ctx.Player.Item is CrystalItem) || ctx.Target == null)
                    return false;
                // GetComponentInParent also matches a hit on a portal's child collider. Portals
                // that are already active are left alone.
                Portal portal = ctx.Target.GetComponentInParent<Portal>();
                if (portal == null || portal.Active) return false;
                // The target is moved to the portal's root object, and the prompt key added above
                // is shown with the Interact action.
                ctx.Target = portal.gameObject;
                GameManager.Instance.gameUI.UpdateInteraction("UI_CALRINEX_ACTIVATE_PORTAL",
                        Color.white, InputActionName.Interact);
                return true;
            });

            Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
        }

        /// <summary>
        /// Portail visé par le joueur : cible courante, sinon le portail le plus proche à portée.
        /// </summary>
        public static Portal TargetPortal(PlayerController player)
        {
            // A missing player yields null, so CanUseItem returns false.
            if (player == null) return null;
            GameObject target = player._targetObject;
            Portal direct = target != null ? target.GetComponentInParent<Portal>() : null;
            // Direct aim takes precedence: if the aimed-at portal is already active, the method
            // returns null and does not fall back to searching nearby.
            if (direct != null)
                return direct.Active ? null : direct;
            Portal best = null;
            // The search starts from PortalReach, so only portals within 3 units qualify. For
            // example, inactive portals at 2.5 and 1.0 units give the one at 1.0; because the test
            // uses <=, a later portal at the same distance replaces an earlier one.
            float bestDistance = PortalReach;
            foreach (Portal portal in FindObjectsOfType<Portal>())
            {
                float distance = Vector3.Distance(portal.transform.position, player.transform.position);
                if (!portal.Active && distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = portal;
                }
            }
            return best;
        }

        /// <summary>
        /// This is the search radius used when no portal is aimed at directly.
        /// </summary>
        private const float PortalReach = 3f;
    }
}
