/*
 * Rewrites the role labels the game shows. It registers display entries for the four native roles.
 * It then hooks the local player's per-frame update and the spectated-name refresh. Each hook lets
 * the game write its own text first and then overwrites it with the extended role, any secondary
 * role and, where allowed, the names of wolf-team mates. Role and display lookups go through
 * ExtendedRoles, and player lists come from PlayerRegistry.
 */
using System;
using UnityEngine;
using UnityEngine.Localization.Settings;
using LycansMods.Shared;

namespace LycansMod.Roles
{
    internal static class RoleDisplay
    {
        public static void Install()
        {
            // The native roles reuse the game's localization keys and colours. This makes their
            // extended labels match the built-in look.
            ExtendedRoles.RegisterDisplay(ExtendedRole.Villager, "ROLE_VILLAGER", GameUI.VillagerColor);
            // Only the wolf entry shows teammates, and only while the game's ShowAlly flag is set.
            ExtendedRoles.RegisterDisplay(ExtendedRole.Wolf, "ROLE_WOLF", GameUI.WolfColor, true, () => ((bool)GameManager.Instance.ShowAlly));
            ExtendedRoles.RegisterDisplay(ExtendedRole.Hunter, "ROLE_HUNTER", GameUI.HunterColor);
            ExtendedRoles.RegisterDisplay(ExtendedRole.Alchemist, "ROLE_ALCHEMIST", GameUI.AlchemistColor);

            // Runs after the original Update so the custom text overwrites whatever the game wrote
            // this frame.
            On.PlayerController.Update += delegate(On.PlayerController.orig_Update orig, PlayerController self)
            {
                orig(self);
                // Only the local player's controller rewrites the role text. Update calls for
                // other players pass straight through.
                if (self != null && self == PlayerController.Local) UpdateLocalRoleText(self);
            };
            On.GameUI.UpdateSpectatedUsername += delegate(On.GameUI.orig_UpdateSpectatedUsername orig, GameUI self, string username, PlayerController.PlayerRole playerRole)
            {
                orig(self, username, playerRole);
                UpdateSpectated(self, username);
            };
        }

        /// <summary>
        /// Only these four count as roles the game labels itself. Alpha, Rat and the other extended
        /// roles fall outside, even those numbered below None.
        /// </summary>
        static bool IsGameRole(ExtendedRole role)
        {
            return role == ExtendedRole.Villager || role == ExtendedRole.Wolf || role == ExtendedRole.Hunter || role == ExtendedRole.Alchemist;
        }

        static void UpdateLocalRoleText(PlayerController self)
        {
            var gameManager = GameManager.Instance;
            if (gameManager?.gameUI == null) return;
            // Before the game starts, the action prompt is hidden and no role text is written.
            if (GameManager.State.Current == GameState.EGameState.Pregame)
            {
                gameManager.gameUI.HideAction();
                return;
            }
            var role = ExtendedRoles.Get(self);
            var secondaryName = SecondaryName(self);
            string entry; Color color; System.Func<bool> showAlly; bool showMates; System.Func<string> privateText;
            // A role with no registered display entry leaves the game's text as it is.
            if (!ExtendedRoles.TryGetDisplay(role, out entry, out color, out showMates, out showAlly, out privateText)) return;
            // A plain native role with no secondary keeps the game's own text untouched.
            if (IsGameRole(role) && secondaryName == null) return;
            var text = LocalizationSettings.StringDatabase.GetLocalizedString("UI Text", entry);
            // Example: a Wolf with the Saboteur secondary reads as the wolf label, then " · ",
            // then the saboteur label.
            if (secondaryName != null) text += " · " + secondaryName;
            // Teammates appear only when the entry's showAlly predicate returns true. For the wolf
            // entry, that follows the game's ShowAlly flag. Mates returns empty off the wolf team,
            // and empty adds no brackets.
            if (showAlly != null && showAlly())
            {
                var mates = Mates(self);
                if (mates.Length > 0) text += " [" + mates + "]";
            }
            gameManager.gameUI.roleText.color = color;
            gameManager.gameUI.roleText.text = text;
        }

        static void UpdateSpectated(GameUI ui, string username)
        {
            // Nothing is rewritten while extended roles are unavailable, so the game's spectated
            // text stays.
            if (!ExtendedRoles.IsAvailable) return;
            var player = FindByUsername(username);
            if (player == null) return;
            string entry; Color color; bool showMates; System.Func<string> privateText; System.Func<bool> showAlly;
            if (!ExtendedRoles.TryGetDisplay(ExtendedRoles.Get(player), out entry, out color, out showMates, out showAlly, out privateText)) return;
            var text = LocalizationSettings.StringDatabase.GetLocalizedString("UI Text", entry);
            var secondaryName = SecondaryName(player);
            if (secondaryName != null) text += " · " + secondaryName;
            // Private text from the role's display entry takes priority over the teammates list.
            var extra = privateText != null ? privateText() : (showMates ? Mates(player) : "");
            ui.spectatedUsername.color = color;
            // Example: "Bob (Wolf · Saboteur) [Ann, Cid]"; the bracket part is left out when extra
            // is empty.
            ui.spectatedUsername.text = string.IsNullOrEmpty(extra) ? username + " (" + text + ")" : username + " (" + text + ") [" + extra + "]";
        }

        static string SecondaryName(PlayerController player)
        {
            var secondary = ExtendedRoles.GetSecondary(player);
            string entry; Color color; bool showMates; System.Func<bool> showAlly; System.Func<string> privateText;
            // A Villager or None secondary counts as having no secondary, so nothing is appended.
            if (secondary == ExtendedRole.Villager || secondary == ExtendedRole.None) return null;
            if (!ExtendedRoles.TryGetDisplay(secondary, out entry, out color, out showMates, out showAlly, out privateText)) return null;
            return LocalizationSettings.StringDatabase.GetLocalizedString("UI Text", entry);
        }

        /// <summary>
        /// Comma-separated names of the other wolf-team players; empty when self is not on the wolf
        /// team.
        /// </summary>
        static string Mates(PlayerController self)
        {
            if (!ExtendedRoles.IsWolfTeam(self)) return "";
            var mates = new System.Text.StringBuilder();
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                // Null entries and self are skipped, so a lone wolf gets an empty string.
                if (p == null || p == self || !ExtendedRoles.IsWolfTeam(p)) return;
                if (mates.Length > 0) mates.Append(", ");
                // The separator is added only after the first name, giving "Ann, Cid" with no
                // trailing comma.
                mates.Append(p.PlayerData.Username.ToString());
            });
            return mates.ToString();
        }

        /// <summary>
        /// The first match wins, so duplicate usernames resolve to whichever player PlayerRegistry
        /// yields first.
        /// </summary>
        static PlayerController FindByUsername(string username)
        {
            PlayerController found = null;
            PlayerRegistry.ForEach(delegate(PlayerController p)
            {
                // ForEach cannot stop early, so the null check on found keeps the first match and
                // ignores later ones.
                if (found == null && p != null && p.PlayerData.Username.ToString() == username) found = p;
            });
            return found;
        }
    }
}
