/*
 * Tests the proposal council: a proposal is submitted into a slot, the host opens a vote on it or
 * rejects it, players vote, and closing the vote counts them and applies an accepted value. A
 * round start empties the slots. Every test runs in the one shared game session that Game starts.
 * Each test reads the slot state through ModProposalState.Instance and searches the log lines
 * written since a Game.Mark. Some tests call the router's RPCs directly with a different
 * RpcInfo.Source, to check that the author or voter has to be the sender.
 */
using System.Linq;
using Fusion;
using LycansMod.Council;
using LycansMods.Shared;
using UnityEngine;
using Xunit;

namespace LycansMods.Tests
{
    public class CouncilTests
    {
        /// <summary>
        /// Mod name and field label as a player would pick them; the state stores only their hashes
        /// from ModProposals.Hash.
        /// </summary>
        private const string Spatula = "Lycans Spatula Item", Chance = "Chance (%)";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test, but
        /// Game.Start acts only the first time. Going back to Pregame is needed because Submit is
        /// refused once the game is launched.
        /// </summary>
        public CouncilTests()
        {
            Game.Start();
            Game.Round(); // the round start empties the slots left open
            Game.Run("state Pregame");
        }

        private static ModProposalState State => ModProposalState.Instance;
        /// <summary>
        /// The local player's id, used as the bit index in the vote masks (1 &lt;&lt; Me).
        /// </summary>
        private static int Me => Game.Player("1").Ref.PlayerId;
        /// <summary>
        /// Casts a vote on slot 0 in that player's name by calling the router's RPC directly.
        /// </summary>
        private static void From(string player, bool voteFor) => ModProposalRouter.Rpc_CastVote(LycansGame.Runner, 0, Game.Player(player).Ref, voteFor);

        [Fact]
        public void SubmitTakesTheFirstFreeSlotBeforeTheGameOnly()
        {
            // Logged only searches the lines written after this mark, so log lines from earlier
            // tests can't satisfy the asserts.
            int mark = Game.Mark;
            ModProposals.Submit(Spatula, Chance, 30, 50);
            // Slot 0 holds the hashes, the old value 30 and the new value 50 as floats, and the
            // local player as author, while it waits for the host.
            Assert.Equal((ProposalStatus.PendingHost, ModProposals.Hash(Spatula), ModProposals.Hash(Chance), 30f, 50f, Me),
                (State.GetStatus(0), State.GetModHash(0), State.GetFieldHash(0), State.GetOldValueRaw(0), State.GetNewValueRaw(0), State.GetAuthorPlayerId(0)));
            Assert.True(Game.Logged(mark, "[ModProposalRouter] Proposition reçue, créneau 0 (auteur=" + Me + ")."));
            // Author is player 1 but the sender is Bruno, so the router drops it and slot 0 stays
            // the only entry.
            ModProposalRouter.Rpc_SubmitProposal(LycansGame.Runner, ModProposals.Hash(Spatula), ModProposals.Hash(Chance), 30, 40, Game.Player("1").Ref, new RpcInfo { Source = Game.Player("Bruno").Ref });
            Assert.Single(ModProposals.List());
            Assert.True(Game.Logged(mark, "Proposition ignorée : l'auteur n'est pas l'expéditeur."));
            // Four of these fill the remaining slots, so the list reaches 5; the fifth finds no
            // free slot and is dropped.
            for (int i = 0; i < 5; i++) ModProposals.Submit(Spatula, Chance, 30, 60 + i);
            Assert.Equal(5, ModProposals.List().Count);
            Assert.True(Game.Logged(mark, "Proposition ignorée : plus de créneau libre."));
            // The hunt has started, so this proposal is refused and the list stays empty.
            Game.Round();
            ModProposals.Submit(Spatula, Chance, 30, 50);
            Assert.Empty(ModProposals.List());
            Assert.True(Game.Logged(mark, "Proposition ignorée : la partie est lancée"));
        }

        [Fact]
        public void HostOpensTheVoteOrRejects()
        {
            ModProposals.Submit(Spatula, Chance, 30, 50);
            ModProposals.Submit(Spatula, Chance, 30, 70);
            ModProposals.HostDecide(0, true);
            ModProposals.HostDecide(1, false);
            Assert.Equal(new[] { ProposalStatus.Voting, ProposalStatus.Rejected }, ModProposals.List().Select(p => p.Status));
        }

        [Fact]
        public void AVoteReplacesTheOldOneAndNeedsAnOpenVote()
        {
            int mark = Game.Mark;
            ModProposals.Submit(Spatula, Chance, 30, 50);
            // The slot is still waiting for the host, so the vote is refused.
            ModProposals.Vote(0, true);
            Assert.True(Game.Logged(mark, "Vote ignoré : créneau 0 pas en vote."));
            ModProposals.HostDecide(0, true);
            ModProposals.Vote(0, true);
            // Votes are kept as one bit per player id; voting again moves the bit from For to
            // Against instead of adding a second vote.
            Assert.Equal((1 << Me, 0), (State.GetVotesFor(0), State.GetVotesAgainst(0)));
            ModProposals.Vote(0, false);
            Assert.Equal((0, 1 << Me), (State.GetVotesFor(0), State.GetVotesAgainst(0)));
            Assert.True(Game.Logged(mark, "Vote reçu : créneau=0 joueur=" + Me + " pour=False"));
            RpcInfo fromBruno = new RpcInfo { Source = Game.Player("Bruno").Ref };
            // A vote naming player 1 but sent by Bruno is refused. Bruno then votes in his own
            // name, which is counted: For holds Bruno's bit and Against still holds Me's.
            ModProposalRouter.Rpc_CastVote(LycansGame.Runner, 0, Game.Player("1").Ref, true, fromBruno);
            ModProposalRouter.Rpc_CastVote(LycansGame.Runner, 0, fromBruno.Source, true, fromBruno);
            Assert.Equal((1 << fromBruno.Source.PlayerId, 1 << Me), (State.GetVotesFor(0), State.GetVotesAgainst(0)));
            Assert.True(Game.Logged(mark, "Vote ignoré : le votant n'est pas l'expéditeur."));
        }

        [Fact]
        public void ClosingCountsTheVotesAndAnAcceptedValueIsApplied()
        {
            // Kept so that the applied value can be read and reset at the end.
            var chance = Game.Config<int>("lycans.item.spatula", "Général", "ChancePourcent");
            int mark = Game.Mark;
            ModProposals.Submit(Spatula, Chance, 30, 55);
            ModProposals.HostDecide(0, true);
            // One for and one against: a tie closes the vote as rejected.
            From("1", true);
            From("Bruno", false);
            ModProposals.HostCloseVote(0);
            Assert.True(Game.Logged(mark, "[Council] Vote clos, créneau 0 : rejeté (1 pour / 1 contre)."));
            Game.Round();
            Game.Run("state Pregame");
            // The second pass proposes "Activé" with 0, which ends up as false in the plug-in's
            // "Active" entry.
            foreach (string field in new[] { Chance, "Activé" })
            {
                ModProposals.Submit(Spatula, field, 30, field == Chance ? 55 : 0);
                ModProposals.HostDecide(0, true);
                From("Bruno", true);
                ModProposals.HostCloseVote(0);
                Game.Run("frames 1");
                Assert.Equal(ProposalStatus.Accepted, State.GetStatus(0)); // applied, and kept for the clients to see until the round starts
                Game.Round();
                Game.Run("state Pregame");
            }
            Assert.Equal((55, false), (chance.Value, Game.Config<bool>("lycans.item.spatula", "Général", "Active").Value));
            Assert.True(Game.Logged(mark, "Proposition acceptée appliquée : Lycans Spatula Item / Chance (%)"));
            Assert.Empty(ModProposals.List());
            // The session is shared across tests, so both entries are restored for the tests that
            // run after this one.
            chance.Value = 30;
            Game.Config<bool>("lycans.item.spatula", "Général", "Active").Value = true;
        }

        [Fact]
        public void BellRingsWhenAProposalWaitsAndWhenAVoteOpens()
        {
            ModProposals.Submit(Spatula, Chance, 30, 50);
            Game.Run("frames 1");
            ModProposals.HostDecide(0, true);
            Game.Run("frames 1");
            // Only the last two BELL sources are checked: the quieter, higher bell for a waiting
            // proposal, then the louder one for the vote opening.
            var bells = AudioManager.Instance.GetComponentsInChildren<AudioSource>().Where(s => s.name == "BELL").Select(s => (s.volume, s.pitch)).ToList();
            Assert.Equal(new[] { (0.35f, 1.6f), (0.8f, 1.15f) }, bells.Skip(bells.Count - 2));
        }

        [Fact]
        public void RoundStartClosesOpenProposalsWithoutApplying()
        {
            int mark = Game.Mark;
            // Three slots: one goes to vote, one is rejected and one stays pending. The log count
            // of 3 includes the rejected one too.
            for (int i = 0; i < 3; i++) ModProposals.Submit(Spatula, Chance, 30, 90);
            ModProposals.HostDecide(0, true);
            ModProposals.HostDecide(1, false);
            Game.Round();
            Assert.Empty(ModProposals.List());
            Assert.Equal(30, Game.Config<int>("lycans.item.spatula", "Général", "ChancePourcent").Value);
            Assert.True(Game.Logged(mark, "[Council] Partie lancée : 3 proposition(s) / vote(s) en cours clos sans être appliqués."));
        }

        [Fact]
        public void ListResolvesNamesFromTheirHashes()
        {
            ModProposals.Submit(Spatula, Chance, 30, 50);
            ModProposals.Submit(Spatula, "Activé", 1, 0);
            // Hashes that no loaded mod matches come back as the placeholder names.
            ModProposals.Submit("Lycans Nowhere", "Rien", 1, 2);
            ModProposals.HostDecide(0, true);
            From("Bruno", true);
            // VotesFor in the list is a count of voters, not the bit mask.
            Assert.Equal(new[] { (Spatula, Chance, 1), (Spatula, "Activé", 0), ("(mod inconnu)", "(réglage inconnu)", 0) },
                ModProposals.List().Select(p => (p.ModName, p.FieldLabel, p.VotesFor)));
        }

        [Fact]
        public void AVoteFromPlayer31IsCounted()
        {
            ModProposals.Submit(Spatula, Chance, 30, 50);
            ModProposals.HostDecide(0, true);
            // Player 31 is the top bit, so 1 << 31 makes the mask negative; it must still count as
            // one vote, and 1 for against 0 accepts.
            ModProposalRouter.Rpc_CastVote(LycansGame.Runner, 0, PlayerRef.FromIndex(31), true);
            Assert.Equal(1, ModProposals.List().Single().VotesFor);
            ModProposals.HostCloseVote(0);
            Assert.Equal(ProposalStatus.Accepted, State.GetStatus(0));
            Game.Run("frames 1");
            // Resets the chance after the accepted value is applied.
            Game.Config<int>("lycans.item.spatula", "Général", "ChancePourcent").Value = 30;
        }
    }
}
