/*
 * Tests the Little Girl role. At round start one plain villager gets the extended role, or no one
 * if no villager is left. She becomes invisible once when night falls and visible again at dawn,
 * but dawn only removes invisibility the plug-in granted. Spectating her shows her role name in
 * the chosen language. MorningRound starts a round at 8 h with no hunters or alchemists, so every
 * non-wolf is a villager.
 */
using System.Linq;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class LittleGirlTests
    {
        public LittleGirlTests() => Game.Start();

        /// <summary>
        /// SingleOrDefault returns null when no player holds the role and throws if two do.
        /// </summary>
        private static PlayerController Girl => LycansGame.Players.SingleOrDefault(p => ExtendedRoles.Get(p) == ExtendedRole.LittleGirl);

        /// <summary>A round that starts in the morning, with only one wolf besides villagers (room for every villager role).</summary>
        private static void MorningRound()
        {
            Game.Run("state Pregame");
            GameManager.LightingManager.TimeOfDay = 8f;
            // The counts are 0 only for the round start and are restored to 1 in finally.
            GameManager.Instance.HuntersCount = GameManager.Instance.AlchemistsCount = 0;
            try { Game.Run("frames 1", "state Play"); }
            finally { GameManager.Instance.HuntersCount = GameManager.Instance.AlchemistsCount = 1; }
        }

        private static void Clock(float hour)
        {
            GameManager.LightingManager.TimeOfDay = hour;
            // A frame after setting the hour lets the plug-in see the change.
            Game.Run("frames 1");
        }

        [Fact]
        public void RoundStartMakesOneVillagerTheLittleGirl()
        {
            int mark = Game.Mark;
            MorningRound();
            Assert.Equal(PlayerController.PlayerRole.Villager, Girl.Role);
            Assert.True(Game.Logged(mark, "[LittleGirl] Petite Fille : " + Girl.PlayerData.Username + " (index " + Girl.Index + ")."));

            mark = Game.Mark;
            // Six wolves leave no villager to choose, so Girl finds no one.
            GameManager.Instance.WolvesCount = 6;
            try { Game.Round(); } finally { GameManager.Instance.WolvesCount = 1; }
            Assert.Null(Girl);
            Assert.True(Game.Logged(mark, "[LittleGirl] Aucun villageois disponible pour devenir Petite Fille."));
        }

        [Fact]
        public void InvisibleOnceAtNightfallAndVisibleAtDawn()
        {
            MorningRound();
            PlayerController girl = Girl;
            int mark = Game.Mark;
            // Two clock steps into the night must grant invisibility only once, as the single log
            // line shows.
            Clock(20f);
            Clock(23f);
            Assert.True(girl.PlayerEffectManager.Invisible);
            Assert.Single(Game.Since(mark), l => l.Contains("[LittleGirl] Invisible pour la nuit : joueur " + girl.Index + "."));

            Clock(7f);
            Assert.False(girl.PlayerEffectManager.Invisible);
        }

        [Fact]
        public void DayAfterNoGrantLeavesInvisibilityAlone()
        {
            MorningRound();
            PlayerController girl = Girl;
            var active = Game.Config<bool>("lycans.littlegirl", "Général", "Active");
            active.Value = false;
            // With the plug-in off at nightfall no invisibility is granted, so dawn must not
            // remove one given by something else.
            try { Clock(20f); } finally { active.Value = true; }
            girl.PlayerEffectManager.Invisible = true; // a potion of invisibility
            Clock(7f);
            Assert.True(girl.PlayerEffectManager.Invisible);
            // Reset so the player is not left invisible for later tests.
            girl.PlayerEffectManager.Invisible = false;
        }

        [Fact]
        public void ShowsTheRoleInTheChosenLanguage()
        {
            MorningRound();
            Game.Run("spectate " + Girl.PlayerData.Username);
            Assert.Equal(Girl.PlayerData.Username + " (" + Translations.Text("Petite Fille", "Little Girl", "Kleines Mädchen", "Niña", "Küçük Kız", "Bambina") + ")",
                GameManager.Instance.gameUI.spectatedUsername.text);
        }
    }
}
