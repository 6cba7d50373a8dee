/*
 * Wraps Loot.Rpc_Collect so mods can cancel a pickup or change the score and hunger it grants. On
 * the state authority it builds data and runs the before-hook. It then writes the chosen values
 * through the loot's private setters, calls the game's method, and puts the old values back so the
 * loot keeps its own. After that it checks Available to see whether the game really collected,
 * keeps the team score at zero or above, and runs the after-hook. Calls without state authority,
 * and cases the game rejects early, go straight to orig.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Récolte d'un loot : points d'extension avant et après la récolte.
    /// Data["score"] et Data["hunger"] remplacent les valeurs appliquées
    /// pendant Rpc_Collect.
    /// </summary>
    internal static class LootCore
    {
        /// <summary>
        /// Setters privés, résolus une seule fois.
        /// </summary>
        private static System.Action<Loot, int> PrivateSetter(string property)
        {
            // The property may be public or not, and the setter may be non-public. The static
            // fields below call this once each.
            MethodInfo setter = typeof(Loot)
                .GetProperty(
                    property,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetSetMethod(nonPublic: true);

            // A missing setter throws here instead of failing later when a loot is collected.
            if (setter == null)
            {
                throw new MissingMethodException(
                    "Loot." + property + " : setter introuvable (le jeu a changé ?)");
            }

            // An open instance delegate: the first argument is the Loot whose property is set.
            return (System.Action<Loot, int>)
                Delegate.CreateDelegate(typeof(System.Action<Loot, int>), setter);
        }

        private static readonly System.Action<Loot, int> SetScoreValue = PrivateSetter("ScoreValue");
        private static readonly System.Action<Loot, int> SetHungerValue = PrivateSetter("HungerValue");

        public static void Install()
        {
            // Appliqué sur l'hôte (autorité d'état).
            On.Loot.Rpc_Collect += OnRpcCollect;
        }

        private static void OnRpcCollect(On.Loot.orig_Rpc_Collect orig, Loot self, PlayerRef actor)
        {
            // Sans autorité d'état, le jeu garde son comportement.
            if (self.Object == null || self.Object.HasStateAuthority == false)
            {
                orig(self, actor);
                return;
            }

            PlayerController player = PlayerRegistry.GetPlayer(actor);
            GameManager game = GameManager.Instance;
            if (self.Available == false || player == null || game == null)
            {
                // Le jeu traite ces cas tôt : rien à autoriser ici.
                orig(self, actor);
                return;
            }

            IDictionary<string, object> data = LootRules.NewData(player, self);

            // Les mods peuvent annuler ou compléter la règle avant la récolte.
            if (HookPipeline.RunBefore("Loot.Rpc_Collect", data))
            {
                // orig is skipped, so the instance's InvokeRpc flag is cleared here.
                self.InvokeRpc = false;
                Log.Info("[Loot] Ramassage annulé par une étape (joueur "
                    + player.Index + ").");
                return;
            }

            // The hooks may have changed these. They must hold boxed ints, or the casts throw.
            int scoreValue = (int)data["score"];
            int hungerValue = (int)data["hunger"];

            // Valeurs appliquées le temps de la récolte, puis restaurées.
            int previousScore = self.ScoreValue;
            int previousHunger = self.HungerValue;

            SetScoreValue(self, scoreValue);
            SetHungerValue(self, hungerValue);

            try
            {
                // The finally block restores the loot's values even if the game's method throws.
                orig(self, actor);
            }
            finally
            {
                SetScoreValue(self, previousScore);
                SetHungerValue(self, previousHunger);
            }

            // Si le jeu n'a pas récolté le loot, rien de ce qui suit ne
            // s'applique.
            if (self.Available)
            {
                // Still available means the game did not collect it: no clamp, no log and no
                // after-hook.
                return;
            }

            // Le score d'équipe ne descend pas sous zéro.
            if (game.Score < 0)
            {
                // Example: a team score of 3 and a loot worth -5 gives -2, which is raised to 0.
                game.Score = 0;
            }

            // Logged only when a mod changed one of the values.
            if (scoreValue != previousScore || hungerValue != previousHunger)
            {
                Log.Info("[Loot] Joueur " + player.Index + " : "
                    + previousScore + " -> " + scoreValue + " point(s), "
                    + "faim " + previousHunger + " -> " + hungerValue
                    + ", score d'équipe = " + game.Score);
            }

            HookPipeline.RunAfter("Loot.Rpc_Collect", data);
        }
    }
}
