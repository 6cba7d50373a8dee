/*
 * Exercises the roles system inside a simulated game, checking the primary (extended) and
 * secondary roles stored per player slot. xUnit builds a new instance for each test, so the
 * constructor restarts the game every time. The static constructor runs once and keeps its
 * registrations for the whole class: three round-start callbacks and three secondaries. All of
 * them stay inert until a test sets _step or _secondaries. Every test that sets one of these
 * clears it again in a finally block, so a failing assertion cannot leak behaviour into other
 * tests.
 */
using System;
using System.Linq;
using LycansMods.Shared;
using Xunit;

namespace LycansMods.Tests
{
    public class RolesTests
    {
        // Steps a role plug-in could add between the native draw and the Roles checks; off unless a test turns them on.
        private static Action<int> _step;
        /// <summary>
        /// This is the condition given with each of the three registered secondaries. Only the test
        /// that expects Carpenter, Hermit and Judge to be handed out sets it to true.
        /// </summary>
        private static bool _secondaries;

        static RolesTests()
        {
            // The callbacks bracket the Roles code's own round-start work. Priority 5 runs before
            // the trimming of extra native roles, and 11 runs after those roles are copied to
            // extended roles. The wolf-role checks still correct whatever 200 sets. Each lambda
            // captures its own loop value, so _step learns which priority fired.
            foreach (int priority in new[] { 5, 11, 200 })
                GameStateRules.OnRoundStartServer(priority, "tests (roles)", () => _step?.Invoke(priority));
            // Carpenter is registered for the village camp, Hermit for the wolves and Judge for
            // both. RoundStartHandsOutSecondariesPerCamp checks that each one lands in its camp.
            ExtendedRoles.RegisterSecondary(ExtendedRole.Carpenter, ExtendedRoles.SecondaryCamp.Village, () => _secondaries);
            ExtendedRoles.RegisterSecondary(ExtendedRole.Hermit, ExtendedRoles.SecondaryCamp.Wolves, () => _secondaries);
            ExtendedRoles.RegisterSecondary(ExtendedRole.Judge, ExtendedRoles.SecondaryCamp.All, () => _secondaries);
            // Judge gets a translation key and colour here, so the HUD test can expect its
            // translated name after the role separator.
            ExtendedRoles.RegisterDisplay(ExtendedRole.Judge, "ROLE_JUDGE", UnityEngine.Color.blue);
            // Both languages are added, and the assertions read Translations.Get instead of
            // hard-coding either string, so they pass whichever language is active.
            Translations.Add("ROLE_JUDGE", "Juge", "Judge");
        }

        public RolesTests() => Game.Start();

        private static PlayerController[] Players => LycansGame.Players.ToArray();

        /// <summary>
        /// Reads the object array stored in AppDomain data under "lycans.mods.roles.secondary" and
        /// calls its second element as an (index, role) setter, passing the role as its int value.
        /// The casts throw if that entry is missing or has another shape.
        /// </summary>
        private static void SetSecondary(int index, ExtendedRole role)
            => ((Action<int, int>)((object[])AppDomain.CurrentDomain.GetData("lycans.mods.roles.secondary"))[1])(index, (int)role);

        [Fact]
        public void StoresRolesPerSlot()
        {
            Game.Round();
            ExtendedRoles.Set(Players[1].Index, ExtendedRole.Maire);
            // Slot 1 already holds Maire. The assertions below expect its Judge secondary to be
            // refused while slot 2 keeps its Judge.
            SetSecondary(Players[1].Index, ExtendedRole.Judge);
            SetSecondary(Players[2].Index, ExtendedRole.Judge);

            Assert.Equal(ExtendedRole.Maire, ExtendedRoles.Get(Players[1]));
            Assert.Equal(ExtendedRole.Villager, ExtendedRoles.GetSecondary(Players[1]));
            Assert.Equal(ExtendedRole.Judge, ExtendedRoles.GetSecondary(Players[2]));
            // Get also accepts a raw slot index, and slot 12 is expected to give None rather than
            // throw.
            Assert.Equal(ExtendedRole.None, ExtendedRoles.Get(12));

            // Logged only searches log lines written after this mark, so older messages cannot
            // satisfy the assertion.
            int mark = Game.Mark;
            LycansGame.Runner.AsClient = true;
            // While AsClient is true, Set must do nothing but log the refusal. The finally
            // restores host mode so later tests do not run as a client.
            try { ExtendedRoles.Set(Players[1].Index, ExtendedRole.Rat); } finally { LycansGame.Runner.AsClient = false; }
            Assert.True(Game.Logged(mark, "ignoré : appelé hors hôte."));
            Assert.Equal(ExtendedRole.Maire, ExtendedRoles.Get(Players[1]));
        }

        [Fact]
        public void RoundStartTrimsNativeRolesThenCopiesThem()
        {
            string[] native = null, extended = null;
            _step = priority =>
            {
                // This makes one villager a second wolf, one more than WolvesCount allows (the
                // next test resets it to 1). The trimming must turn the extra wolf back into a
                // villager.
                if (priority == 5) Players.First(p => p.Role == PlayerController.PlayerRole.Villager).Role = PlayerController.PlayerRole.Wolf;
                // Snapshots taken at priority 11 let the final assertion check that each extended
                // role name equals the native role name at that moment.
                if (priority == 11) { native = Players.Select(p => p.Role.ToString()).ToArray(); extended = Players.Select(p => ExtendedRoles.Get(p).ToString()).ToArray(); }
            };
            int mark = Game.Mark;
            try { Game.Round(); } finally { _step = null; }

            Assert.Single(Players, p => p.Role == PlayerController.PlayerRole.Wolf);
            Assert.True(Game.Logged(mark, "Les rôles en trop repassent villageois."));
            Assert.True(Game.Logged(mark, "[Roles] Début de manche : rôles étendus remis aux rôles natifs."));
            Assert.Equal(native, extended);
        }

        [Fact]
        public void RoundStartValidatesWolfRoles()
        {
            // Two wolves are needed so that both can be made Alpha; the finally puts the count
            // back to 1.
            GameManager.Instance.WolvesCount = 2;
            _step = priority =>
            {
                if (priority != 200) return;
                PlayerController[] wolves = Players.Where(p => p.Role == PlayerController.PlayerRole.Wolf).ToArray();
                // Two Alphas go onto the two wolves, and wolf-side roles go onto a hunter and a
                // villager. Afterwards the first wolf must keep Alpha and the second must drop to
                // plain Wolf. Whatever happens to BigWolf and Snake, no non-wolf may remain in the
                // wolf team.
                ExtendedRoles.Set(wolves[0].Index, ExtendedRole.Alpha);
                ExtendedRoles.Set(wolves[1].Index, ExtendedRole.Alpha);
                ExtendedRoles.Set(Players.First(p => p.Role == PlayerController.PlayerRole.Hunter).Index, ExtendedRole.BigWolf);
                ExtendedRoles.Set(Players.First(p => p.Role == PlayerController.PlayerRole.Villager).Index, ExtendedRole.Snake);
            };
            try { Game.Round(); } finally { _step = null; GameManager.Instance.WolvesCount = 1; }

            Assert.Equal(new[] { ExtendedRole.Alpha, ExtendedRole.Wolf },
                Players.Where(p => p.Role == PlayerController.PlayerRole.Wolf).Select(ExtendedRoles.Get));
            Assert.DoesNotContain(Players.Where(p => p.Role != PlayerController.PlayerRole.Wolf), ExtendedRoles.IsWolfTeam);
        }

        [Fact]
        public void RoundStartHandsOutSecondariesPerCamp()
        {
            var village = Game.Config<int>("lycans.roles", "Rôles secondaires", "NombreVillage");
            village.Value = 6; // every village role on offer (other plug-ins may add some)
            _secondaries = true;
            try { Game.Round(); } finally { _secondaries = false; village.Value = 1; }

            // Single requires exactly one Carpenter, and that player must not count as wolf team.
            PlayerController carpenter = Players.Single(p => ExtendedRoles.GetSecondary(p) == ExtendedRole.Carpenter);
            Assert.False(ExtendedRoles.IsWolfTeam(carpenter));
            Assert.Contains(Players, p => ExtendedRoles.GetSecondary(p) == ExtendedRole.Judge);
            // With one wolf in the round, exactly one player is wolf team. Its secondary must be a
            // wolf-camp role: Hermit, or the Saboteur, which is also accepted here.
            PlayerController wolf = Players.Single(ExtendedRoles.IsWolfTeam);
            Assert.Contains(ExtendedRoles.GetSecondary(wolf), new[] { ExtendedRole.Hermit, ExtendedRole.Saboteur });

            var enabled = Game.Config<bool>("lycans.roles", "Rôles secondaires", "Actifs");
            // With the "Actifs" setting off, no secondary may be handed out even though
            // _secondaries is true, so everyone keeps Villager.
            enabled.Value = false;
            _secondaries = true;
            try { Game.Round(); } finally { _secondaries = false; enabled.Value = true; }
            Assert.All(Players, p => Assert.Equal(ExtendedRole.Villager, ExtendedRoles.GetSecondary(p)));
        }

        [Fact]
        public void RoundEndClearsEveryRole()
        {
            Game.Round();
            SetSecondary(0, ExtendedRole.Judge);
            // Ending the round must clear both layers. None is the cleared primary, and Villager
            // is the cleared secondary, even for a slot just given Judge.
            Game.Run("state End");

            Assert.All(Players, p => Assert.Equal(ExtendedRole.None, ExtendedRoles.Get(p)));
            Assert.All(Players, p => Assert.Equal(ExtendedRole.Villager, ExtendedRoles.GetSecondary(p)));
        }

        [Fact]
        public void ShowsRoleAndSecondaryOnTheHudAndToSpectators()
        {
            Game.Round();
            PlayerController local = Players[0], other = Players[1];
            ExtendedRoles.Set(local.Index, ExtendedRole.Villager); // not another plug-in's role drawn this round
            SetSecondary(local.Index, ExtendedRole.Judge);
            // One frame lets the HUD refresh. roleText then joins the role name and the translated
            // secondary with " · ".
            Game.Run("frames 1");
            Assert.Equal("Villager · " + Translations.Get("ROLE_JUDGE"), GameManager.Instance.gameUI.roleText.text);

            // The game's own role name, from its "UI Text" table, before the secondary.
            ExtendedRoles.Set(other.Index, ExtendedRole.Wolf);
            SetSecondary(other.Index, ExtendedRole.Judge);
            Game.Run("spectate " + other.PlayerData.Username);
            // The spectator label reads "name (role · secondary)", and its colour follows the Wolf
            // primary.
            Assert.StartsWith(other.PlayerData.Username + " (Wolf · " + Translations.Get("ROLE_JUDGE") + ")", GameManager.Instance.gameUI.spectatedUsername.text);
            Assert.Equal(GameUI.WolfColor, GameManager.Instance.gameUI.spectatedUsername.color);
        }

        [Fact]
        public void RegistersConfigAndNativeRolePages()
        {
            // The plug-in must register one section with three fields in the "roles" chapter. It
            // must also register info pages for the four native roles in exactly this order.
            ModConfigSection section = ModConfigRegistry.Sections.Single(s => s.ModName == "Lycans Rôles secondaires");
            Assert.Equal(3, section.Fields.Count);
            Assert.Equal("roles", section.ChapterId);
            Assert.Equal(new[] { "Villager", "Wolf", "Hunter", "Alchemist" },
                ModConfigRegistry.Sections.Where(s => s.IsInfo && s.Group == "native").Select(s => s.RoleKey));
        }
    }
}
