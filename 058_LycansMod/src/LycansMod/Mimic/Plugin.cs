using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Mimic
{
    [BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.mimic";
        public const string Name = "Lycans Mimic";
        public const string Version = "1.0.0";
        public const string Status = "test";

        // Niveaux de priorité du mod dans les pipelines.
        private const int CanMovePriority = 15;
        private const int PregamePriority = 119;

        internal const string BiteAction = "mimic.bite";

        internal static bool Enabled
        {
            // Reads false before Awake binds the config or when the dev guard stops loading.
            get { return _enabled != null && _enabled.Value; }
        }

        // --- Config ---
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _chance;   // chance qu'un coffre soit un Mimic, par remplissage de nuit
        private static ConfigEntry<int> _damage;   // % d'endurance perdu à la morsure
        private static ConfigEntry<float> _hold;   // durée d'immobilisation

        // État réseau (configurable au runtime par l'hôte, ex. admin) : masque des coffres Mimic.
        internal static MimicState State
        {
            // Null until the network carrier exists; every use checks for it.
            get { return ModNetworkHub.Carrier ?.GetComponent<MimicState>(); }
        }

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing is bound or registered, and the bindings stay null.
            if (!DevMode.Guard(this, Name, Status)) return;

            // Mod événementiel (Halloween) : désactivé par défaut.
            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (événement Halloween).");
            _chance = Config.Bind("Général", "ChancePourcent", 15, "Chance qu'un coffre devienne un Mimic à chaque remplissage de nuit.");
            _damage = Config.Bind("Général", "MorsurePourcent", 35, "Endurance perdue à la morsure (en % de l'endurance max ; à 0, on meurt).");
            _hold = Config.Bind("Général", "ImmobiliseSecondes", 3f, "Temps pendant lequel le joueur mordu reste coincé.");

            ModRegistry.Register(Guid, new string[] { "world:mimic" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world",
                    "Halloween : la nuit, certains coffres sont des Mimics qui mordent celui qui les ouvre.")
                .Wiki("<b>Monde</b> · <b>Halloween</b> · nécessite <b>Lycans Chests</b>\n" +
                    "La <b>nuit</b>, certains <b>coffres</b> sont des <b>Mimics</b>.\n" +
                    "• Qui tente d'en ouvrir un se fait <b>mordre</b> : grosse perte d'<b>endurance</b> (35 % par défaut ; à 0, on meurt) et il reste <b>coincé</b> 3 s.\n" +
                    "• Après sa morsure, le Mimic redevient un coffre avec un <b>loot rare</b> dedans.\n" +
                    "• <b>Indices</b> : un Mimic <b>respire</b> (son couvercle se soulève un peu par moments) et, dans le noir, <b>deux yeux luisent</b> sous le couvercle.\n" +
                    "• Au lever du jour, les Mimics redeviennent de simples coffres.")
                .AddInt("Chance par coffre la nuit (%)", () => _chance.Value, v => _chance.Value = v, 0, 100)
                .AddInt("Morsure (% d'endurance)", () => _damage.Value, v => _damage.Value = v, 0, 100)
                .AddFloat("Coincé pendant (s)", () => _hold.Value, v => _hold.Value = v, 0f, 10f);

            ModConfigPanel.EnsureInstalled();

            // État réseau : le masque des coffres Mimic.
            ModNetworkHub.Register<MimicState>();

            // Sons (ressources embarquées).
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);

            // Bouche/yeux des coffres-Mimics + morsure.
            gameObject.AddComponent<MimicVisuals>();

            ChestHooks.OnRefill(
                OnRefill);

            ChestHooks.BeforeOpen(OnBeforeOpen);

            ActionRequests.Register(BiteAction,
                (player, chest, _) => MimicVisuals.Bite(chest, player));

            CanMoveRules.Decide(CanMovePriority, Name, p =>
            {
                var s = State;
                // Without a valid networked state there is nothing to read, so movement is left to
                // other rules.
                if (p == null || s == null || s.Object == null || !s.Object.IsValid) return CanMoveDecision.NoOpinion;
                return s.Holds(p.Index) ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion;
            });

            // Pour ne pas qu'un Mimic persiste d'une partie à l'autre.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, ctx =>
            {
                var s = State;
                if (ctx.IsServer && s != null && s.Object != null && s.Object.IsValid)
                {
                    // Mimics and holds are reset on the server when the pregame is entered, so
                    // none carry into the next game.
                    s.Mask = 0;
                    // -1 means no player is held.
                    s.HeldPlayer = -1;
                }
            });

            // Administration (côté hôte, activable au jeu).
            AdminCommands.Register("Mimic", "Coffre visé → Mimic", () =>
            {
                int chest = MimicVisuals.LookedChest();
                // The chest number shown is one-based; -1 prints as #0 when nothing is aimed at.
                Admin("coffre visé → Mimic : coffre #" + (chest + 1) + " (sur " + ChestHooks.Count + ")");
                if (chest >= 0 && State != null) State.SetMimic(chest, true);
            }, () => State != null && MimicVisuals.LookedChest() >= 0);
            AdminCommands.Register("Mimic", "Tous les coffres → Mimics", () =>
            {
                Admin("tous les coffres → Mimics (" + ChestHooks.Count + " coffre(s))");
                // -1 sets all 32 bits, so every chest up to the mask limit becomes a Mimic.
                if (State != null) State.Mask = -1;
            }, () => State != null && State.Object != null && State.Object.IsValid);
            AdminCommands.Register("Mimic", "Plus aucun Mimic", () =>
            {
                Admin("plus aucun Mimic");
                if (State != null) State.Mask = 0;
            }, () => State != null && State.Object != null && State.Object.IsValid);

            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        // Chaque commande d'admin active le mod tout de suite pour le commodité, on le désactive ensuite de façon manuelle dans mods.
        private static void Admin(string what)
        {
            // Enabling here also lets refills and openings act on the forced Mimics, which are
            // ignored while disabled.
            if (!_enabled.Value)
            {
                _enabled.Value = true;
                Log.Info("[Mimic] Mod activé par la commande admin.");
            }
            Log.Info("[Mimic] Admin : " + what + ".");
            MimicVisuals.DebugSoon();
        }

            // À chaque remplissage des coffres, la nuit, on tire les coffres qui seront des Mimics.
        private static void OnRefill(bool night)
            {
            MimicState s = State;
                if (s == null || s.Object == null || !s.Object.IsValid) return;
            // The mask is rebuilt on every refill, so a day refill, or a night refill while
            // disabled, clears all Mimics including ones set by admin.
            int mask = 0;
            if (Enabled && night)
            {
                // One bit per chest in an int mask, so only the first 32 chests can ever be drawn
                // as Mimics; later chests stay plain.
                for (int i = 0; i < ChestHooks.Count && i < 32; i++)
                {
                    // Random.Range(0, 100) yields 0..99, so a chance of 15 makes about 15 of 100
                    // draws hit, 0 never hits and 100 always hits.
                    if (Random.Range(0, 100) < _chance.Value) mask |= (1 << i);
                }
            }
            s.Mask = mask;
                if (mask != 0) Log.Info("[Mimic] Coffres Mimics cette nuit : " + System.Convert.ToString(mask, 2) + ".");
        }

        // Ouverture d'un coffre : si c'est un Mimic, on mord l'ouvreur.
        private static bool OnBeforeOpen(PlayerController player, int chest)
        {
            MimicState s = State;
            bool stateValid = s != null && s.Object != null && s.Object.IsValid;
            Log.Info("[Mimic][Debug] Ouverture du coffre #" + (chest + 1) + " par " + ((player != null) ? player.PlayerData.Username : "?") + " : actif=" + Enabled + ", état réseau=" + stateValid + ", Mimic=" + (stateValid && s.IsMimic(chest)) + ".");
            // Any missing condition leaves the chest to open normally, even if its bit is set.
            if (!Enabled || player == null || !stateValid || !s.IsMimic(chest))
            {
                return false;
            }
            // Mimic : se démaske de lui-même tout de suite,
            s.SetMimic(chest, false);
            // morsure (perte d'endurance). « Endurance » = jauge de faim, vidée à la mort.
            // On prend un pourcentage de sa barre max au lieu d'une valeur fixe.
            int maxHunger = GameManager.Instance.MaxHunger;
            // Loss is a share of the max bar, not of the current value: with 35 % and a max of
            // 100, any player holding 35 or less is emptied.
            float loss = (_damage.Value / 100f) * maxHunger;
            // Wolves are floored just above zero and are never killed here; only non-wolves can
            // die from the bite.
            if (player.IsWolf)
            {
                // Loup : l'endurance ne tombe jamais à zéro.
                player.Hunger = Mathf.Max(player.Hunger - loss, 0.25f);
            }
            else
            {
                player.Hunger = Mathf.Max(player.Hunger - loss, 0f);
                // Death is triggered only when the bar reaches exactly zero after clamping, with
                // PlayerRef.None as the killer.
                if (player.Hunger <= 0f) player.Rpc_Kill(PlayerRef.None);
            }
            // immobilisation.
            if (!player.IsDead)
            {
                // Only one player can be held at a time; a new bite replaces the previous hold.
                s.HeldPlayer = player.Index;
                // Release time is on the runner's simulation clock; a negative configured hold is
                // clamped to zero so the release is never in the past.
                s.ReleaseAt = s.Runner.SimulationTime + Mathf.Max(0f, _hold.Value);
            }
            // Le coffre-Mimic redevient un coffre (la morsure a remplacé son loot) : rareté au max.
            ChestHooks.PutRareLoot(chest, 0);
            // Tous les clients jouent l'animation : bouche grande ouverte + morsure de la tête.
            ActionRequests.Broadcast(BiteAction, player, chest, Vector3.zero);
            // Succès : compteurs de morsures (et de morts par Mimic).
            Achievements.ReportTo(player, "inc", "mimic_bites", 1);
            Achievements.ReportTo(player, "inc", "game.mimic_bites", 1);
            if (player.IsDead) Achievements.ReportTo(player, "inc", "mimic_deaths", 1);
            Log.Info("[Mimic] Le Mimic du coffre #" + (chest + 1) + " mord " + player.PlayerData.Username + " (" + loss.ToString("0") + " d'endurance).");
            // Returning true reports the open as handled by the Mimic; false lets the normal
            // opening go on.
            return true;
        }
    }
}
