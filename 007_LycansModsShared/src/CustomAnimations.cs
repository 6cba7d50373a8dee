using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Animations jouées sur un joueur, vues de tous : Lycans Core fait la requête à l'hôte, la
    /// rediffusion et le jeu des poses (<see cref="PublishImplementation"/>). Une animation est une
    /// suite de poses (des clips) avec, au besoin, une pose gardée en boucle jusqu'à
    /// <see cref="Stop"/>. Les modèles de skin des mods reçoivent les mêmes poses
    /// (<see cref="RegisterExtraAnimator"/>).
    /// </summary>
    public static class CustomAnimations
    {
        // id → [AnimationClip[] poses, index de la pose gardée (-1 : aucune)]
        private const string DefinitionsKey = "lycans.mods.animations.definitions";
        // clé → Func<PlayerController, Animator>
        private const string AnimatorsKey = "lycans.mods.animations.animators";
        // [jouer, arrêter, en cours]
        private const string ImplementationKey = "lycans.mods.animations.implementation";

        public static void Play(PlayerController player, string id)
        {
            object[] implementation = AppDomain.CurrentDomain.GetData(ImplementationKey) as object[];
            if (player == null || implementation == null) return;
            ((Action<PlayerController, string>)implementation[0])(player, id);
        }

        /// <summary>Pendant la pose gardée, passe aux poses de fin ; sinon arrête l'animation.</summary>
        public static void Stop(PlayerController player)
        {
            object[] implementation = AppDomain.CurrentDomain.GetData(ImplementationKey) as object[];
            if (player == null || implementation == null) return;
            ((Action<PlayerController>)implementation[1])(player);
        }

        /// <summary>Publié par Lycans Core.</summary>
        public static void PublishImplementation(Action<PlayerController, string> play, Action<PlayerController> stop,
            Func<PlayerController, bool> isPlaying)
        {
            AppDomain.CurrentDomain.SetData(ImplementationKey, new object[] { play, stop, isPlaying });
        }

        /// <summary>Un autre modèle du joueur (un skin) qui reçoit les poses ; null : rien pour ce joueur.</summary>
        public static void RegisterExtraAnimator(string key, Func<PlayerController, Animator> animator)
        {
            Animators()[key] = animator;
        }

        public static Dictionary<string, Func<PlayerController, Animator>> Animators()
        {
            Dictionary<string, Func<PlayerController, Animator>> table =
                AppDomain.CurrentDomain.GetData(AnimatorsKey) as Dictionary<string, Func<PlayerController, Animator>>;
            if (table == null)
            {
                table = new Dictionary<string, Func<PlayerController, Animator>>();
                AppDomain.CurrentDomain.SetData(AnimatorsKey, table);
            }
            return table;
        }

        /// <summary>
        /// Les animations connues. « punching » (un coup, joué une fois) et « praying » (gardée
        /// jusqu'à Stop) viennent de l'art de Lycans Core, absent d'ici : leurs poses sont des clips
        /// vides.
        /// </summary>
        public static Dictionary<string, object[]> Definitions()
        {
            Dictionary<string, object[]> table = AppDomain.CurrentDomain.GetData(DefinitionsKey) as Dictionary<string, object[]>;
            if (table == null)
            {
                table = new Dictionary<string, object[]>
                {
                    ["punching"] = new object[] { new[] { new AnimationClip { name = "punching" } }, -1 },
                    ["praying"] = new object[] { new[] { new AnimationClip { name = "praying" } }, 0 }
                };
                AppDomain.CurrentDomain.SetData(DefinitionsKey, table);
            }
            return table;
        }
    }
}
