/*
 * Tests the swap potion. Drinker starts a fresh round, places Bruno 1 m in front of the local
 * player and gives that player the effect. Aim reads the prompt his camera's ray cast produces on
 * a target. Interacting picks a partner, and curing ends the effect, at which point drinker and
 * partner trade places. A hook registered once records whether a rule cancelled the press, which
 * shows whether the game's own interaction was skipped.
 */
using System.Linq;
using BepInEx.Configuration;
using LycansMod.EchangePotion;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class EchangeTests
    {
        /// <summary>
        /// Static because xUnit builds a new instance per test; _watching keeps the hook from being
        /// registered again by every constructor.
        /// </summary>
        private static bool _handled, _watching;

        public EchangeTests()
        {
            Game.Start();
            // Whether the last press was taken by a rule (and the game's own interaction skipped), as Lycans Core reads it.
            if (!_watching) HookPipeline.Register(InteractRules.Method, 1000, "tests.echange", HookPhase.After, data => _handled = HookPipeline.IsCancelled(data));
            _watching = true;
        }

        private static ConfigEntry<T> Setting<T>(string key) => Game.Config<T>(Plugin.Guid, "Général", key);

        /// <summary>A fresh round; the local player drinks Swap and has Bruno 1 m in front of him.</summary>
        private static PlayerController Drinker()
        {
            Game.Cure();
            Game.Round();
            PlayerController me = Game.Player("1");
            // transform.forward has unit length, so Bruno stands exactly 1 m ahead.
            Game.Player("Bruno").transform.position = me.transform.position + me.transform.forward;
            Game.Drink("1", "EchangeEffect");
            return me;
        }

        /// <summary>The prompt the local player gets aiming at that player (his camera's ray cast).</summary>
        private static string Aim(string target)
        {
            PlayerController me = Game.Player("1"), aimed = Game.Player(target);
            // The reach passed is the exact distance to the target, so the ray just reaches him.
            me.UpdateRayCast(aimed.gameObject, Vector3.Distance(me.transform.position, aimed.transform.position));
            return GameManager.Instance.gameUI.Interaction;
        }

        [Fact]
        public void DefinesTheEffectWithItsTexts()
        {
            // Defaults: inactive, with a 10 s delay.
            Assert.Equal((false, 10), (Setting<bool>("Active").Value, Setting<int>("DureeSecondes").Value));
            // Single() requires the panel to list exactly one field, the delay, bounded 1 to 120.
            Assert.Equal("Délai avant l'échange (s) 1-120", ModConfigRegistry.Sections.Single(s => s.ModName == Plugin.Name).Fields.Select(f => f.Label + " " + f.Min + "-" + f.Max).Single());
            Assert.Equal(new[] { "Swap", "Swap with this player", "Swap partner ✔" }, new[] { "DUCK_EFFECT_ECHANGE", "ECHANGE_UI_CHOOSE", "ECHANGE_UI_CHOSEN" }.Select(Translations.Get));
            Assert.False(Game.Drawn("EchangeEffect"));
            Setting<bool>("Active").Value = true;
            try { Assert.True(Game.Drawn("EchangeEffect")); }
            finally { Setting<bool>("Active").Value = false; }
        }

        [Fact]
        public void AimingAtALivingPlayerOffersTheSwap()
        {
            Game.Cure();
            Game.Round();
            Game.Player("Bruno").transform.position = Game.Player("1").transform.position + Game.Player("1").transform.forward;
            // Without the potion, aiming at Bruno offers no swap.
            Assert.NotEqual("ECHANGE_UI_CHOOSE", Aim("Bruno"));
            Drinker();
            Assert.Equal("ECHANGE_UI_CHOOSE", Aim("Bruno"));
            GameUI ui = GameManager.Instance.gameUI;
            Assert.Equal((new Color(0.3f, 0.75f, 0.7f), Managers.InputActionName.Interact), (ui.InteractionColor, ui.InteractionAction));
            Game.Player("Bruno").transform.position += Vector3.forward * 5f;
            // Once Bruno has moved 5 m, the offer is gone.
            Assert.NotEqual("ECHANGE_UI_CHOOSE", Aim("Bruno"));
            Game.Cure();
        }

        [Fact]
        public void InteractingChoosesThePartnerANewChoiceReplacingIt()
        {
            Drinker();
            Game.Run("interact 1 Bruno");
            Assert.True(_handled);   // the game's own interaction was skipped
            Assert.Equal("ECHANGE_UI_CHOSEN", Aim("Bruno"));
            Game.Player("Chloé").transform.position = Game.Player("Bruno").transform.position;
            Game.Run("interact 1 Chloé");
            // The later choice takes over: Chloé shows as chosen and Bruno is offered again.
            Assert.Equal(("ECHANGE_UI_CHOSEN", "ECHANGE_UI_CHOOSE"), (Aim("Chloé"), Aim("Bruno")));
            Game.Cure();
        }

        [Fact]
        public void AtTheEndTheDrinkerAndHisPartnerTradePlaces()
        {
            PlayerController me = Drinker(), bruno = Game.Player("Bruno");
            Game.Run("interact 1 Bruno");
            bruno.transform.position += Vector3.right * 7f;
            // Moving him 7 m and marking him as climbing shows that the swap uses his current
            // place and clears the climb.
            bruno.IsClimbing = true;
            Vector3 mine = me.transform.position, his = bruno.transform.position;
            // The mark and the list of existing sounds are taken before Cure, so both checks see
            // only what the swap produced.
            int mark = Game.Mark;
            var before = AudioManager.Instance.transform.Cast<Transform>().ToList();
            Game.Cure();
            Assert.Equal((his, mine, false), (me.transform.position, bruno.transform.position, bruno.IsClimbing));
            Assert.True(Game.Logged(mark, "[Echange] Alice échange sa place avec Bruno."));
            // Except(before) keeps only sound objects added during Cure; the two TELEPORT_START
            // sounds start at the old places, the drinker's first.
            Assert.Equal(new[] { mine, his }, AudioManager.Instance.transform.Cast<Transform>().Except(before).Where(t => t.name == "TELEPORT_START").Select(t => t.position));

            // The choice went with the swap: without one, a random living player is taken.
            CustomEffects.Apply("EchangeEffect", me, 10f);
            // One frame lets the reapplied effect take hold before the prompt is read.
            Game.Run("frames 1");
            bruno.transform.position = me.transform.position + me.transform.forward;
            // Still offered, not shown as chosen: the choice did not survive the swap.
            Assert.Equal("ECHANGE_UI_CHOOSE", Aim("Bruno"));
            mark = Game.Mark;
            Game.Cure();
            // Only the prefix is checked, because the partner is then picked at random.
            Assert.True(Game.Logged(mark, "[Echange] Alice échange sa place avec "));
        }

        [Fact]
        public void ChoicesAreForgottenInThePregame()
        {
            Drinker();
            Game.Run("interact 1 Bruno");
            Assert.Equal("ECHANGE_UI_CHOSEN", Aim("Bruno"));
            // Going through Pregame and back to Play forgets the choice, so Bruno is offered
            // again.
            Game.Run("state Pregame", "state Play");
            Game.Player("Bruno").transform.position = Game.Player("1").transform.position + Game.Player("1").transform.forward;
            Assert.Equal("ECHANGE_UI_CHOOSE", Aim("Bruno"));
            Game.Cure();
        }
    }
}
