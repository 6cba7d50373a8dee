/*
 * Sets up a role mode in which one player becomes the Necromancer and a sacrificed player becomes
 * the Beast. Awake binds the settings, registers translations, the settings panel, the shared
 * NecroState network type, the weather preset, visuals, round and victory rules, then installs
 * game hooks and interaction routing. Almost every hook and rule reads the shared state through
 * Ritual.State and acts only for the Necromancer or the Beast; other players keep the game's own
 * behaviour. What maps a player and a target to an Act; the interaction handler sends that Act as
 * a named request, and the host-side handlers check it again before calling Ritual. Update
 * forwards every frame to Ritual.HostUpdate.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using static GameState;
using Managers;
using UnityEngine;
using Fusion;
using LycansMods.Shared;

namespace LycansMod.Necromancer
{
    // « Le Nécromancien » : un villageois devient Nécromancien. Il voit un cercle
    // rituel au sol ; avant le premier meeting il doit y SACRIFIER un joueur. Ce
    // joueur devient LA BÊTE : lente, 200 PV, sans objets, elle tue au contact.
    // Chaque meurtre lui rend des forces. Ils gagnent ENSEMBLE s'ils sont les
    // derniers en vie. S'ils ne tuent pas pendant la soif de sang, ils meurent tous les deux.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin attribute uses this id, and ModRegistry.Register uses it too, so a change
        /// affects both.
        /// </summary>
        public const string Guid = "lycans.necromancer";
        public const string Name = "Lycans Necromancer";
        public const string Version = "1.2.3";
        /// <summary>
        /// Passed to DevMode.Guard with Name; if the guard refuses, Awake stops before any setting
        /// is bound.
        /// </summary>
        public const string Status = "test";

        /// <summary>
        /// Ordering priorities handed to each rule registry; how they compare with other
        /// registrants is decided by those registries, so changing one can move this mod before or
        /// after others on the same rule.
        /// </summary>
        private const int RoundStartPriority = 320;
        private const int InteractPriority = 33;
        private const int TargetPriority = 33;
        private const int MovementPriority = 315;
        private const int VictoryPriority = 20;
        private const int CanMovePriority = 6;
        private const int RangePriority = 34;
        private const int PregamePriority = 33;

        /// <summary>
        /// The Necromancer colour is used for his role display and the sacrifice and stab prompts;
        /// the Beast colour for its role and the devour and eat prompts.
        /// </summary>
        public static readonly Color NecroColor = new Color(0.55f, 0.20f, 0.75f);
        public static readonly Color BeastColor = new Color(0.80f, 0.12f, 0.10f);

        // Météo de la nuit d'invocation et messages serveur.
        public const int InvocationWeather = 120;
        /// <summary>
        /// The announce request is handled by Visuals.OnAnnounce, which receives the subject player
        /// and an integer message. The Msg constants below are the public integer codes.
        /// </summary>
        public const string AnnounceAction = "necro.announce";
        private const string SacrificeAction = "necro.sacrifice";
        private const string StabAction = "necro.stab";
        private const string ThrowAction = "necro.throw";
        private const string BeastKillAction = "necro.beastkill";
        private const string EatAction = "necro.eat";
        private const string BiteAction = "necro.bite";
        private const string PunchAction = "necro.punch";
        public const int MsgInvoked = 1;
        public const int MsgFailed = 2;
        public const int MsgStarved = 3;
        public const int MsgBeastDead = 4;
        public const int MsgVictory = 5;

        /// <summary>
        /// Result of What. None leaves the interaction to the game and to other handlers. Block
        /// consumes the interaction without sending any request. Each other value maps to one
        /// action name.
        /// </summary>
        private enum Act { None, Sacrifice, Stab, Devour, Eat, Bite, Punch, Block }

        /// <summary>
        /// These stay null until Awake binds them. Each property below then falls back to a
        /// hard-coded default, so the properties still return values when the guard stops Awake
        /// early.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _showWarning, _showCinematic, _showHealthBar;
        private static ConfigEntry<int> _chance, _minPlayers;
        private static ConfigEntry<int> _bloodSeconds, _eatSeconds, _bites, _knifeSlow, _knifeStamina, _knifeReturn, _beastTrapSeconds;
        private static ConfigEntry<float> _beastSpeed;
        private static ConfigEntry<KeyCode> _throwKey;
        /// <summary>
        /// When unbound, Enabled is false, ShowCinematics is false, and ShowMessages and
        /// ShowHealthBar are true.
        /// </summary>
        public static bool Enabled { get { return _enabled != null && _enabled.Value; } }
        /// <summary>
        /// Clamped to 0–100: a file value of 150 reads as 100, and -5 reads as 0.
        /// </summary>
        public static int Chance { get { return _chance == null ? 100 : Mathf.Clamp(_chance.Value, 0, 100); } }
        public static int MinPlayers { get { return _minPlayers == null ? 4 : _minPlayers.Value; } }
        // Soif de sang : sans meurtre (Bête ou Nécromancien) pendant ce temps → les deux meurent.
        // Chaque cadavre dévoré par la Bête prolonge le délai.
        public static float BloodSeconds { get { return _bloodSeconds == null ? 90f : Mathf.Max(VictoryPriority, _bloodSeconds.Value); } }
        /// <summary>
        /// Never negative. The eat prompt truncates it to an int, so 15.7 is shown as 15.
        /// </summary>
        public static float EatSeconds { get { return _eatSeconds == null ? 15f : Mathf.Max(0, _eatSeconds.Value); } }
        /// <summary>
        /// At least one bite per corpse, even if the file holds 0.
        /// </summary>
        public static int BitesPerCorpse { get { return _bites == null ? 2 : Mathf.Max(1, _bites.Value); } }
        public static float KnifeSlowSeconds { get { return _knifeSlow == null ? 6f : Mathf.Max(1, _knifeSlow.Value); } }
        public static float KnifeStaminaPercent { get { return _knifeStamina == null ? 15f : Mathf.Clamp(_knifeStamina.Value, 0, 100); } }
        /// <summary>
        /// The panel offers 0.4–1.5, but a value edited in the config file can reach anywhere from
        /// 0.3 to 2 here.
        /// </summary>
        public static float BeastSpeed { get { return _beastSpeed == null ? 0.85f : Mathf.Clamp(_beastSpeed.Value, 0.3f, 2f); } }
        // Délai avant que le couteau lancé revienne seul en main du Nécromancien.
        public static float KnifeReturnSeconds { get { return _knifeReturn == null ? 15f : Mathf.Clamp(_knifeReturn.Value, 3, InvocationWeather); } }
        public static KeyCode ThrowKey { get { return _throwKey == null ? KeyCode.F : _throwKey.Value; } }

        /// <summary>
        /// Time.time before which another "sacrifice impossible" log line is suppressed; What
        /// pushes it 2 seconds ahead after each line it logs.
        /// </summary>
        private static float _nextWhyLog;

        // Messages du Nécromancien et de la Bête (titres, consignes, annonces).
        public static bool ShowMessages { get { return _showWarning == null || _showWarning.Value; } }
        // Activé : tous les joueurs regardent la cinématique d'invocation. Sinon seuls le Nécro et la Bête la voient.
        public static bool ShowCinematics { get { return _showCinematic != null && _showCinematic.Value; } }
        public static bool ShowHealthBar { get { return _showHealthBar == null || _showHealthBar.Value; } }
        /// <summary>
        /// Clamped to 1–120, again using the value of InvocationWeather as the upper bound; the
        /// panel slider uses the same bounds.
        /// </summary>
        public static float BeastTrapSeconds { get { return _beastTrapSeconds == null ? 20f : Mathf.Clamp(_beastTrapSeconds.Value, 1, InvocationWeather); } }

        private void Awake()
        {
            Log.Use(Logger);
            // If the guard returns false, nothing below runs: no setting, hook, rule or admin
            // command is registered.
            if (!DevMode.Guard(this, Name, Status)) return;
            // Every entry's section, key and default are written to the BepInEx config file, so
            // renaming a section or key makes that entry read its default.
            _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
            _chance = Config.Bind("Général", "Chance", 100, "Chance (%) qu'il y ait un Nécromancien dans la partie.");
            _minPlayers = Config.Bind("Général", "JoueursMinimum", 4, "Joueurs minimum pour qu'il y ait un Nécromancien.");
            _bloodSeconds = Config.Bind("Soif de sang", "Secondes", 90, "Sans meurtre (Bête ou Nécromancien) pendant ce temps : les deux meurent.");
            _eatSeconds = Config.Bind("Soif de sang", "CadavreSecondes", 15, "Secondes gagnées quand la Bête dévore un cadavre.");
            _bites = Config.Bind("Soif de sang", "BouchéesParCadavre", 2, "Fois où la Bête peut dévorer le même cadavre.");
            _beastSpeed = Config.Bind("Bête", "Vitesse", 0.85f, "Vitesse de la Bête (1 = celle d'un joueur).");
            // Les trois réglages d'affichage sont distincts : messages textuels,
            // cinématique d'invocation et barre de vie de la Bête.
            _showWarning = Config.Bind("Bête", "AfficherMessages", true, "Affiche les annonces, titres et indications textuelles du Nécromancien et de la Bête.");
            _showCinematic = Config.Bind("Bête", "AfficherCinematique", false, "Activé : tous les joueurs regardent la cinématique d'invocation. Désactivé : seuls le Nécromancien et la Bête la regardent, les autres continuent de jouer.");
            _showHealthBar = Config.Bind("Bête", "AfficherBarreDeVie", true, "Affiche la barre de vie de la Bête aux joueurs.");
            _beastTrapSeconds = Config.Bind("Bête", "DureePiegeSecondes", 20, "Durée pendant laquelle une trappe à loup immobilise la Bête.");
            _knifeSlow = Config.Bind("Couteau", "RalentissementSecondes", 6, "Couteau (en main ou lancé) : durée du ralentissement de la cible.");
            _knifeStamina = Config.Bind("Couteau", "EndurancePerdue", 15, "Couteau (en main ou lancé) : endurance perdue par la cible (% du maximum).");
            _throwKey = Config.Bind("Couteau", "ToucheLancer", KeyCode.F, "Lancer le couteau (Nécromancien).");
            _knifeReturn = Config.Bind("Couteau", "RetourSecondes", 15, "Le couteau lancé revient seul en main après ce temps (s'il n'a pas été ramassé avant).");
            // Each key receives six localized strings. The NECRO_UI_EAT strings hold a {1}
            // placeholder, and the eat prompt passes (int)EatSeconds along with that key.
            Translations.Add("ROLE_NECROMANCER", "Nécromancien", "Necromancer", "Nekromant", "Nigromante", "Nekromant", "Negromante");
            Translations.Add("ROLE_BEAST", "La Bête", "The Beast", "Die Bestie", "La Bestia", "Canavar", "La Bestia");
            Translations.Add("NECRO_UI_SACRIFICE", "Sacrifier", "Sacrifice", "Opfern", "Sacrificar", "Kurban et", "Sacrificare");
            Translations.Add("NECRO_UI_STAB", "Poignarder", "Stab", "Erstechen", "Apuñalar", "Bıçakla", "Pugnalare");
            Translations.Add("NECRO_UI_DEVOUR", "Dévorer", "Devour", "Verschlingen", "Devorar", "Parçala", "Divorare");
            Translations.Add("NECRO_UI_EAT", "Dévorer le cadavre (+{1} s)", "Devour corpse (+{1} s)", "Leiche fressen (+{1} s)", "Devorar el cadáver (+{1} s)", "Cesedi ye (+{1} sn)", "Divora il cadavere (+{1} s)");
            Translations.Add("NECRO_UI_HIT", "Frapper la Bête", "Hit the Beast", "Die Bestie schlagen", "Golpear a la Bestia", "Canavara vur", "Colpire la Bestia");
            Translations.Add("NECRO_UI_BITE", "Mordre la Bête", "Bite the Beast", "Die Bestie beißen", "Morder a la Bestia", "Canavarı ısır", "Mordere la Bestia");
            ModRegistry.Register(Guid, "role:Necromancer");
            // Section Mod du panneau des réglages.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("roles", "Un Nécromancien sacrifie un joueur pour invoquer une Bête qu'il contrôle.")
                .ForRole("Necromancer")
                .Wiki(
                    "<b>Camp :</b> solo (avec sa Bête) · <b>Difficulté :</b> difficile · pack <b>Halloween</b>\n" +
                    "Un villageois devient <b>Nécromancien</b>. Lui seul voit un <b>cercle rituel</b> rouge au sol.\n" +
                    "• Avant le <b>premier meeting</b>, il doit y <b>sacrifier</b> un joueur, sinon le pacte est rompu et il ne peut plus gagner. S'il y a la téléportation de début de partie, il arrive au point le plus proche de son cercle.\n" +
                    "• Le sacrifié devient <b>la Bête</b> : 200 PV, lente, sans objets, elle tue au contact. Ils gagnent <b>ensemble</b> s'ils sont les derniers en vie.\n" +
                    "• L'invocation fait tomber la <b>nuit</b> (lune de sang, orage rouge) et <b>fige le temps</b> tant que la Bête vit.\n" +
                    "• <b>Soif de sang</b> : sans meurtre pendant 90 s, le Nécromancien et la Bête meurent. La Bête peut dévorer un cadavre (+15 s).\n" +
                    "• Le Nécromancien reçoit un <b>couteau</b> : il <b>ne tue pas</b>, il <b>ralentit et fatigue</b> la cible, au corps à corps comme lancé (F) ; lancé, il se plante (lui seul le reprend). C'est la Bête qui tue.\n" +
                    "• Pour l'abattre, <b>unissez-vous</b> : balles du Chasseur (3), morsures de loup, coups de poing, pièges, fumigènes. Chaque meurtre lui rend des forces. Si le Nécromancien meurt, la Bête meurt.")
                .AddInt("Chance (%)", () => _chance.Value, v => _chance.Value = v, 0, 100)
                .AddInt("Soif de sang (s)", () => _bloodSeconds.Value, v => _bloodSeconds.Value = v, 30, 300)
                .AddFloat("Vitesse de la Bête", () => _beastSpeed.Value, v => _beastSpeed.Value = v, 0.4f, 1.5f)
                .AddBool("Afficher les messages", () => _showWarning.Value, v => _showWarning.Value = v, "Désactiver pour cacher toutes les informations textuelles propres au Nécromancien et à la Bête.")
                .AddBool("Caméra cinématique pour tous", () => _showCinematic.Value, v => _showCinematic.Value = v, "Activé : tout le monde regarde l'invocation. Désactivé : seuls le Nécromancien et la Bête, les autres continuent de jouer.")
                .AddBool("Afficher la barre de vie", () => _showHealthBar.Value, v => _showHealthBar.Value = v)
                .AddInt("Durée du piège sur la Bête (s)", () => _beastTrapSeconds.Value, v => _beastTrapSeconds.Value = v, 1, InvocationWeather);
            ModConfigPanel.EnsureInstalled();
            // Registers NecroState with the network hub. The rules below reach it through
            // Ritual.State, and most check that its Object is valid before reading any phase or
            // player index.
            ModNetworkHub.Register<NecroState>();
            // The published "necromancer" lock predicate returns true only while the state is live
            // and in the Cinematic or Invoked phase.
            EventLock.Publish("necromancer", () =>
            {
                NecroState s = Ritual.State;
                return s != null && s.Object != null && s.Object.IsValid && (s.Phase == NecroState.Cinematic || s.Phase == NecroState.Invoked);
            });

            ExtendedRoles.RegisterDisplay(ExtendedRole.Necromancer, "ROLE_NECROMANCER", NecroColor);
            ExtendedRoles.RegisterDisplay(ExtendedRole.Beast, "ROLE_BEAST", BeastColor);
            // Sons embarqués du mod.
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            RegisterWeather();
            Visuals.Install(gameObject);
            // Ritual.RoundStart runs on the server when a round starts, and Ritual.Decide takes
            // part in victory decisions at VictoryPriority.
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, () => Ritual.RoundStart());
            VictoryRules.Decide(VictoryPriority, Name, Ritual.Decide);
            InstallGameHooks();
            InstallInteractions();
            // Vitesse : la Bête est lente, la cible du couteau est ralentie.
            MovementRules.Before(MovementPriority, Name, c => { NecroState s = Ritual.State; if (s == null || s.Object == null || !s.Object.IsValid || s.Phase == NecroState.None || c.Player == null) return; if (s.IsBeast(c.Player)) c.Speed *= Ritual.BeastSpeed(s); else if (Ritual.Now(s) < s.SlowUntil(c.Player.Index)) c.Speed *= 0.6f; });
            ActionRequests.Register(AnnounceAction, (about, message, _) => Visuals.OnAnnounce(about, message));
            // Entering Pregame calls Ritual.Reset, which prepares the state for the next game.
            GameStateRules.AfterEnter(EGameState.Pregame, PregamePriority, Name, _ => Ritual.Reset());
            // Raises the reach to at least 2.9 m for the Necromancer while the sacrifice is
            // pending, for the Beast, for a knife holder, and for anyone targeting the Beast. A
            // range of 2 becomes 2.9, while a range of 4 stays 4. This matches the 2.9 m check in
            // the interaction handler.
            PlayerTargetRules.AdjustRange(RangePriority, Name, c => { NecroState s = Ritual.State; if (s == null || s.Object == null || !s.Object.IsValid) return; if ((s.Phase == NecroState.Pending && s.IsNecro(c.Player)) || s.IsBeast(c.Player) || Ritual.HasKnife(c.Player) || s.IsBeast(c.Target)) c.Range = Mathf.Max(c.Range, 2.9f); });
            // Pendant la cinématique d'invocation, les joueurs qui la regardent ne peuvent pas bouger.
            CanMoveRules.Decide(CanMovePriority, Name, p => InCinematic() && WatchesCinematic(p) ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion);
            Cinematic.Install(gameObject);
            RegisterAdmin();
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // ---------- Hooks (état partagé, inoffensifs hors NC) ----------

        private static void InstallGameHooks()
        {
            // La Bête ne peut être tuée que par elle-même : ses PV sont gérés par le mod.
            On.PlayerController.Rpc_Kill += (orig, self, killer) =>
            {
                // Returning before orig drops any kill aimed at the Beast unless the Beast is its
                // own killer. The Beast's death therefore goes only through the mod's damage and
                // KillBeast path.
                NecroState state = Ritual.State;
                if (state != null && state.Object != null && state.Object.IsValid && state.IsBeast(self) && killer != self.Ref) return;
                // Whether the player was alive is captured before orig, so killing an already dead
                // player is never counted.
                bool wasAlive = self != null && self.Object != null && self.Object.IsValid && !self.IsDead;
                orig(self, killer);
                // state.Phase is read only after Ritual.Host(state) passes. A kill counts for the
                // camp only if the killer is another player who is the Necromancer or the Beast. A
                // suicide or a PlayerRef.None killer is ignored.
                if (wasAlive && Ritual.Host(state) && self != null && self.IsDead && state.Phase == NecroState.Invoked)
                {
                    PlayerController killerPlayer = killer != PlayerRef.None ? PlayerRegistry.GetPlayer(killer) : null;
                    if (killerPlayer != null && killerPlayer != self && (killerPlayer.Index == state.Necro || killerPlayer.Index == state.Beast))
                    {
                        Ritual.OnCampKill();
                        if (killerPlayer.Index == state.Beast) Achievements.ReportTo(killerPlayer, "inc", "beast_kills", 1);
                    }
                }
            };
            // Damage to the Beast never reaches orig. On the host it becomes BulletDamage, gated
            // by Ritual.Ready with a key built from 4000 plus the attacker's id and 0.3 seconds.
            // On other instances the damage is simply dropped.
            On.PlayerController.Rpc_Damage += (orig, self, attacker) =>
            {
                NecroState state = Ritual.State;
                if (state != null && state.Object != null && state.Object.IsValid && state.IsBeast(self))
                {
                    if (Ritual.Host(state) && Ritual.Ready(4000 + attacker.PlayerId, 0.3f)) Ritual.DamageBeast(self, Ritual.BulletDamage, "balle", PlayerRegistry.GetPlayer(attacker));
                    return;
                }
                orig(self, attacker);
            };
            // Téléportation de début de partie : on remet le Nécromancien au point le plus proche de son cercle.
            On.GameManager.TeleportAllPlayers += (orig, self) => { orig(self); Ritual.PlaceNecroNearCircle(); };
            // Une fois liés, le Nécromancien et la Bête s'entendent partout
            // (voix non spatialisée).
            On.VoiceSpeaker.Update += (orig, self) =>
            {
                // orig runs first, so the audio values set below are the last ones written for
                // this speaker in this frame.
                orig(self);

                NecroState state = Ritual.State;
                PlayerController local = PlayerController.Local;
                if (self == null || local == null || state == null || state.Object == null || !state.Object.IsValid
                    || !state.Bonded || local.IsDead) return;
                PlayerController speaker = self.GetComponentInParent<PlayerController>();
                if (speaker == null || speaker == local || speaker.IsDead) return;
                // True only for the Necromancer–Beast pair, in either direction. A spatialBlend of
                // 0 makes the Unity source fully 2D, so distance does not attenuate the voice
                // within 500 m.
                bool camp = (local.Index == state.Necro && speaker.Index == state.Beast)
                    || (local.Index == state.Beast && speaker.Index == state.Necro);
                if (!camp) return;
                AudioSource source = self.GetComponent<AudioSource>();
                if (source == null) return;
                source.mute = false;
                source.spatialBlend = 0f;
                source.maxDistance = 500f;
            };
            // The Beast can never turn into a wolf; the call is dropped before orig runs.
            On.PlayerController.Rpc_TransformWolf += (orig, self) =>
            {
                NecroState state = Ritual.State;
                if (state != null && state.Object != null && state.Object.IsValid && state.IsBeast(self)) return;
                orig(self);
            };
            // Une trappe à loup immobilise aussi la Bête pendant un moment.
            On.Trap.OnTriggerEnter += (orig, self, other) =>
            {
                // orig runs first, so the trap has already recorded its TrappedPlayer and started
                // its timer. Only the state authority then replaces that timer for the Beast with
                // BeastTrapSeconds, 20 seconds by default. If the timer is not running, nothing is
                // changed.
                orig(self, other);
                if (self == null || !self.HasStateAuthority || self.Runner == null || other == null) return;
                PlayerController victim = other.gameObject.GetComponent<PlayerController>();
                NecroState state = Ritual.State;
                if (victim != null && state != null && state.Object != null && state.Object.IsValid && state.IsBeast(victim)
                    && self.TrappedPlayer == victim.Ref
                    && !self.TrappedTimer.ExpiredOrNotRunning(self.Runner))
                    self.TrappedTimer = TickTimer.CreateFromSeconds(self.Runner, BeastTrapSeconds);
            };
            // Pas de la Bête : remplacés par un pas de bête aléatoire.
            On.AudioManager.PlayAndFollow += (orig, clip, target, mixer, maxDistance, volume) =>
            {
                // Only footstep-like clips (FOOTSTEP*, WOOD_A, WOOD_B, WEATHER_SNOWSTEP*) made by
                // the Beast are swapped. When the bank has no NC_STEP clip, the original step
                // plays unchanged. The Beast hears its own steps at 0.28 volume, while others hear
                // them at 0.85 up to 35 m.
                PlayerController source = target != null ? target.GetComponentInParent<PlayerController>() : null;
                NecroState state = Ritual.State;
                if (clip != null && (clip.StartsWith("FOOTSTEP") || clip == "WOOD_A" || clip == "WOOD_B" || clip.StartsWith("WEATHER_SNOWSTEP"))
                    && source != null && state != null && state.Object != null && state.Object.IsValid && state.IsBeast(source))
                {
                    string step = RandomBeastStep();
                    if (step != null)
                    {
                        clip = step;
                        maxDistance = 35f;
                        volume = source == PlayerController.Local ? 0.28f : 0.85f;
                    }
                }
                orig(clip, target, mixer, maxDistance, volume);
            };
            // Nuit d'invocation : la Bête fige l'heure de la nuit (hors transition d'ambiance).
            On.LightingManager.FixedUpdateNetwork += (orig, self) =>
            {
                // On the server host at night, outside an ambience transition, TimeOfDay is saved
                // before orig and written back after it, so the night clock stays frozen during
                // the Cinematic and Invoked phases.
                NecroState state = Ritual.State;
                bool freeze = Ritual.Host(state) && (state.Phase == NecroState.Invoked || state.Phase == NecroState.Cinematic) && self.Runner != null && self.Runner.IsServer && !self.IsTransition && self.IsNight;
                float saved = freeze ? self.TimeOfDay : 0f;
                orig(self);
                if (freeze && !self.IsTransition) self.TimeOfDay = saved;
            };
            // Un fumigène qui éclate près de la Bête la ralentit.
            On.SmokeItem.ItemTriggered += (orig, self) =>
            {
                // The distance is measured from the item's owner, not from the smoke, with a 10 m
                // limit. On the host during Invoked, the Beast is slowed until Now plus 6 seconds.
                orig(self);
                NecroState state = Ritual.State;
                if (!Ritual.Host(state) || state.Phase != NecroState.Invoked || self == null || !self.HasStateAuthority) return;
                PlayerController owner = PlayerRegistry.GetPlayer(self.Owner);
                PlayerController beast = PlayerLookup.ByIndex(state.Beast);
                if (owner != null && beast != null && Vector3.Distance(owner.transform.position, beast.transform.position) < 10f)
                {
                    state.BeastSlowUntil = Ritual.Now(state) + 6f;
                    Log.Info("[Necromancer] Fumigène : la Bête est ralentie.");
                }
            };
        }

        // Pas aléatoire de loup-Bête, lu sur la banque du jeu (clips NC_STEP_n).
        internal static string BeastStepClip()
        {
            // Internal wrapper so other classes of the mod can get the same random step clip.
            return RandomBeastStep();
        }

        private static string RandomBeastStep()
        {
            // Counts NC_STEP_1, NC_STEP_2 and so on until the first missing name, up to 64. With
            // clips 1–3 present and 4 missing, the count is 3, and Random.Range(1, 4) returns 1, 2
            // or 3 because its int maximum is exclusive. If NC_STEP_2 is missing, only NC_STEP_1
            // is ever used. Returns null when there is no bank or no NC_STEP_1.
            AudioManager.AudioBank bank = AudioManager.Instance != null ? AudioManager.Instance.soundBank : null;
            if (bank == null || bank.dictionary == null) return null;
            int count = 0;
            while (count < 64 && bank.dictionary.ContainsKey("NC_STEP_" + (count + 1))) count++;
            if (count <= 0) return null;
            return "NC_STEP_" + UnityEngine.Random.Range(1, count + 1);
        }

        // Qu'est-ce qu'on peut faire maintenant avec ce joueur ?
        private static Act What(PlayerController player, PlayerController target, GameObject targetObject, bool inRange)
        {
            // The interaction handler and the prompt both rely on this. Act.None is returned
            // unless the state is live and past phase None, the player is alive, the local game
            // state is Play and the player is not aiming.
            NecroState state = Ritual.State;
            if (state == null || state.Object == null || !state.Object.IsValid || state.Phase == NecroState.None
                || player == null || player.IsDead) return Act.None;
            if (GameManager.LocalGameState != EGameState.Play || player.IsAiming) return Act.None;

            // For the Beast: a dead target in range gives Eat if Ritual.CanEat allows it, a living
            // target other than the Necromancer gives Devour, and the Necromancer gives nothing.
            // Without a target in range, pointing at an item or loot returns Block.
            if (state.IsBeast(player))
            {
                if (target != null && target != player && inRange)
                {
                    if (target.IsDead)
                    {
                        return Ritual.CanEat(player, target) ? Act.Eat : Act.None;
                    }
                    if (target.Index != state.Necro) return Act.Devour;
                    return Act.None;
                }
                // La Bête ne ramasse ni objet ni butin.
                if (targetObject != null)
                {
                    Item losItem = targetObject.GetComponentInParent<Item>();
                    Loot losLoot = targetObject.GetComponentInParent<Loot>();
                    if (losItem != null || losLoot != null) return Act.Block;
                }
                return Act.None;
            }

            // Every other role needs a living target in range, other than the player.
            if (target == null || target == player || target.IsDead || !inRange) return Act.None;
            if (state.IsNecro(player))
            {
                // Each pending check stores the refusal reason in Visuals.SacrificeBlocked, and
                // null clears it. A refused sacrifice falls through to the knife check, so the
                // same target can still be stabbed.
                if (state.Phase == NecroState.Pending)
                {
                    string why = Ritual.WhyNotSacrifice(player, target);
                    Visuals.SacrificeBlocked = why;
                    if (why == null) return Act.Sacrifice;
                    if (Time.time > _nextWhyLog)
                    {
                        _nextWhyLog = Time.time + 2f;
                        Log.Info("[Necromancer] Sacrifice impossible sur " + target.PlayerData.Username + " : " + why + ".");
                    }
                }
                // Couteau en main : il poignarde n'importe qui sauf la Bête.
                if (Ritual.HasKnife(player) && !state.IsBeast(target)) return Act.Stab;
                return Act.None;
            }
            // Only non-Necromancer players reach this point, because the Necromancer branch always
            // returns. A wolf bites the Beast; anyone else punches it.
            if (state.IsBeast(target))
            {
                if (!player.IsWolf) return Act.Punch;
                return Act.Bite;
            }
            return Act.None;
        }

        /// <summary>
        /// The handler and the prompt share What, so the game acts on the same choice the prompt
        /// showed.
        /// </summary>
        private static void InstallInteractions()
        {
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                // While the cinematic runs, a watcher's interactions are marked handled and do
                // nothing.
                if (InCinematic() && WatchesCinematic(ctx.Player)) { ctx.Handled = true; return; }
                if (!ctx.IsPrimary) return;
                PlayerController target = ctx.TargetPlayer;
                // Recomputes range with the same 2.9 m that AdjustRange grants.
                bool inRange = target != null && Vector3.Distance(ctx.Player.transform.position, target.transform.position) <= 2.9f;
                Act act = What(ctx.Player, target, ctx.Target, inRange);
                if (act == Act.None) return;

                // Handled is set even for Block, which keeps the Beast from picking things up.
                // Only Block skips the request. Every Act reaching the switch comes with a
                // non-null target, so target.Index is safe to read. The default case covers Punch.
                ctx.Handled = true;
                if (act == Act.Block || !ActionRequests.ShouldSendFrom(ctx.Player)) return;
                string action;
                switch (act)
                {
                    case Act.Bite: action = BiteAction; break;
                    case Act.Eat: action = EatAction; break;
                    case Act.Devour: action = BeastKillAction; break;
                    case Act.Stab: action = StabAction; break;
                    case Act.Sacrifice: action = SacrificeAction; break;
                    default: action = PunchAction; break;
                }
                ActionRequests.Request(action, ctx.Player, target.Index);
            });

            // Invites d'interaction (côté client) : sacrifier / couteau / dévorer
            // un joueur, dévorer le cadavre, frapper ou mordre la Bête.
            PlayerTargetRules.Offer(TargetPriority, Name, ctx =>
            {
                // The prompt passes no target object, so it never gets Block. Returning false
                // leaves the prompt to other rules.
                Act act = What(ctx.Player, ctx.Target, null, ctx.InRange);
                GameUI ui = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
                if (ui == null) return false;
                switch (act)
                {
                    case Act.Sacrifice: ui.UpdateInteraction("NECRO_UI_SACRIFICE", NecroColor, InputActionName.Interact); return true;
                    case Act.Stab: ui.UpdateInteraction("NECRO_UI_STAB", NecroColor, InputActionName.Interact); return true;
                    case Act.Devour: ui.UpdateInteraction("NECRO_UI_DEVOUR", BeastColor, InputActionName.Interact); return true;
                    case Act.Eat: ui.UpdateInteraction("NECRO_UI_EAT", BeastColor, InputActionName.Interact, (int)EatSeconds); return true;
                    case Act.Bite: ui.UpdateInteraction("NECRO_UI_BITE", Color.white, InputActionName.Interact); return true;
                    case Act.Punch: ui.UpdateInteraction("NECRO_UI_HIT", Color.white, InputActionName.Interact); return true;
                    default: return false;
                }
            });

            // Host-side handlers for each action name. The index argument is resolved with
            // PlayerLookup.ByIndex. Sacrifice, stab, throw and eat go straight to Ritual; the
            // throw handler ignores the index and uses the direction.
            ActionRequests.Register(SacrificeAction, (necro, victim, _) => Ritual.Sacrifice(necro, PlayerLookup.ByIndex(victim)));
            ActionRequests.Register(StabAction, (necro, victim, _) => Ritual.Stab(necro, PlayerLookup.ByIndex(victim)));
            ActionRequests.Register(ThrowAction, (necro, _, dir) => Ritual.Throw(necro, dir));
            ActionRequests.Register(EatAction, (beast, corpse, _) => Ritual.Eat(beast, PlayerLookup.ByIndex(corpse)));
            ActionRequests.Register(BeastKillAction, (beast, victim, _) =>
            {
                NecroState state = Ritual.State;
                PlayerController victimPlayer = PlayerLookup.ByIndex(victim);
                // Checks everything again on the host: the sender must be the Beast, the victim
                // alive and not the Necromancer. The 3.4 m limit gives 0.5 m of slack over the
                // client's 2.9 m check. Ready(5000, 0.8f) uses one fixed key for this action.
                if (!Ritual.Host(state) || !state.IsBeast(beast) || victimPlayer == null || victimPlayer.IsDead || victimPlayer.Index == state.Necro) return;
                if (Vector3.Distance(beast.transform.position, victimPlayer.transform.position) > 3.4f || !Ritual.Ready(5000, 0.8f)) return;
                // Rugissement que tout le monde entend.
                GameManager.Rpc_BroadcastFollowSound(beast.Runner, "NC_ROAR", beast.transform.position, 40f, 1f);
                // La morsure tue comme toute bête du jeu : Rpc_Kill côté hôte.
                victimPlayer.Rpc_Kill(beast.Ref);
            });
            ActionRequests.Register(BiteAction, (wolf, beastIndex, _) =>
            {
                NecroState state = Ritual.State;
                PlayerController beast = PlayerLookup.ByIndex(beastIndex);
                // The sender must be a living wolf and the target the Beast, within 3.6 m. The
                // cooldown key 6000 plus the wolf's index gives each wolf its own 1.5 s gate
                // before WolfDamage.
                if (!Ritual.Host(state) || wolf == null || !wolf.IsWolf || wolf.IsDead || !state.IsBeast(beast)) return;
                if (Vector3.Distance(wolf.transform.position, beast.transform.position) > 3.6f || !Ritual.Ready(6000 + wolf.Index, 1.5f)) return;
                Ritual.DamageBeast(beast, Ritual.WolfDamage, "morsure", wolf);
            });
            ActionRequests.Register(PunchAction, (player, beastIndex, _) =>
            {
                NecroState state = Ritual.State;
                PlayerController beast = PlayerLookup.ByIndex(beastIndex);
                // The Necromancer can never punch his Beast. Each player gets a key of 7000 plus
                // their index with 1.2 s; the punching animation plays before PunchDamage is
                // applied.
                if (!Ritual.Host(state) || player == null || player.IsDead || !state.IsBeast(beast) || state.IsNecro(player)) return;
                if (Vector3.Distance(player.transform.position, beast.transform.position) > 3.6f || !Ritual.Ready(7000 + player.Index, 1.2f)) return;
                CustomAnimations.Play(player, "punching");
                Ritual.DamageBeast(beast, Ritual.PunchDamage, "coup", player);
            });
        }

        /// <summary>
        /// Matches by index against both roles. Before an invocation Beast can be -1, as the admin
        /// command sets it, so no player matches it.
        /// </summary>
        public static bool Involved(PlayerController p)
        {
            NecroState state = Ritual.State;
            return p != null && state != null && state.Object != null && state.Object.IsValid
                && (p.Index == state.Necro || p.Index == state.Beast);
        }

        // Regarde la cinématique d'invocation : la Bête et le Nécromancien toujours, tout le monde si le réglage la sort pour tous.
        public static bool WatchesCinematic(PlayerController p)
        {
            return p != null && (ShowCinematics || Involved(p));
        }

        // Cinématique d'invocation en cours.
        public static bool InCinematic()
        {
            NecroState state = Ritual.State;
            return state != null && state.Object != null && state.Object.IsValid && state.Phase == NecroState.Cinematic;
        }

        /// <summary>
        /// The index slot is 0 because the throw handler discards it; only the direction matters.
        /// </summary>
        internal static void RequestThrow(PlayerController local, Vector3 direction)
        {
            ActionRequests.Request(ThrowAction, local, 0, direction);
        }

        // ---------- Ambiance : nuit d'invocation ----------

        private static void RegisterWeather()
        {
            // Named parameters for the weather preset; channel values are grouped by the .r, .g
            // and .b suffixes.
            var p = new System.Collections.Generic.Dictionary<string, float>
            {
                // Énorme lune de sang et orage rouge : ciel rouge, brouillard, éclairs.
                ["atmosphere"] = 1f, ["saturation"] = 10f,
                ["moonFull"] = 1f, ["moonSize"] = 13f,
                ["moon.r"] = 1f, ["moon.g"] = 0.12f, ["moon.b"] = 0.08f,
                ["moonLight"] = 1.2f, ["moonLight.r"] = 1f, ["moonLight.g"] = 0.25f, ["moonLight.b"] = 0.20f,
                ["sky.r"] = 1f, ["sky.g"] = 0.35f, ["sky.b"] = 0.30f,
                ["fog"] = 0.3f, ["fogBlend"] = 0.7f, ["fog.r"] = 0.55f, ["fog.g"] = 0.08f, ["fog.b"] = 0.06f,
                ["fogBank"] = 0.35f, ["fogBankHeight"] = 2f,
                ["clouds"] = 0f, ["rain"] = 0f, ["lightning"] = 5f,
                ["flash.r"] = 1f, ["flash.g"] = 0.1f, ["flash.b"] = 0.05f,
                ["vignette"] = 0.35f, ["vignette.r"] = 0.3f, ["vignette.g"] = 0f, ["vignette.b"] = 0f,
                ["pulse"] = 0.6f, ["wind"] = 3f, ["windVolume"] = 0.35f,
                ["aurora"] = 0f, ["shootingStars"] = 0f,
                ["night.r"] = 1f, ["night.g"] = 0.82f, ["night.b"] = 0.82f
            };
            // Registered under the InvocationWeather id, so it shares that value with the clamps
            // above.
            WeatherHooks.Register(InvocationWeather, "NecroInvocation", "Nuit d'invocation", 0, true, () => 0, p);
        }

        /// <summary>
        /// Each command writes to the shared state directly and does nothing unless
        /// Ritual.Host(state) passes, except the Beast presence and spawn tools.
        /// </summary>
        private static void RegisterAdmin()
        {
            // Admin : onglet "Nécromancien" et onglet "Bête" (effets de présence, Bête de test).
            AdminCommands.Register("Nécromancien", "Me désigner (cercle à mes pieds)", () =>
            {
                NecroState state = Ritual.State;
                PlayerController local = PlayerController.Local;
                if (!Ritual.Host(state) || local == null) return;
                // Forces the mode on, makes the local player Necromancer, clears any Beast with
                // -1, puts the circle 3 m in front of him, and reopens the Pending phase.
                _enabled.Value = true;
                ExtendedRoles.Set(local.Index, ExtendedRole.Necromancer);
                state.Necro = local.Index;
                state.Beast = -1;
                state.Circle = local.transform.position + local.transform.forward * 3f;
                state.Phase = NecroState.Pending;
                Log.Info("[Necromancer] Admin : Nécromancien = joueur local, cercle devant lui.");
            });
            AdminCommands.Register("Nécromancien", "Invoquer sur le joueur le plus proche", () =>
            {
                NecroState state = Ritual.State;
                PlayerController necro = PlayerLookup.ByIndex(state != null ? state.Necro : -1);
                if (!Ritual.Host(state) || necro == null) return;
                // Finds the nearest living player other than the Necromancer, starting from 999 m.
                // The circle moves onto that player and the Necromancer is teleported 1.5 m in
                // front of them. Ritual.Sacrifice is then called directly instead of going through
                // a request.
                PlayerController nearest = null;
                float best = 999f;
                PlayerRegistry.ForEach(p =>
                {
                    if (p == null || p == necro || p.IsDead) return;
                    float d = Vector3.Distance(p.transform.position, necro.transform.position);
                    if (d < best) { best = d; nearest = p; }
                });
                if (nearest == null) return;
                state.Circle = nearest.transform.position;
                state.Phase = NecroState.Pending;
                necro.CharacterMovementHandler.TeleportData = new NetworkTeleportData(nearest.transform.position + nearest.transform.forward * 1.5f, necro.transform.rotation, true);
                Ritual.Sacrifice(necro, nearest);
            });
            AdminCommands.Register("Nécromancien", "Déplacer le cercle à mes pieds", () =>
            {
                NecroState state = Ritual.State;
                PlayerController local = PlayerController.Local;
                // Moving the circle is only allowed while the sacrifice is still Pending.
                if (Ritual.Host(state) && local != null && state.Phase == NecroState.Pending) state.Circle = local.transform.position;
            });
            AdminCommands.Register("Nécromancien", "Nouveau cercle (au hasard)", () =>
            {
                NecroState state = Ritual.State;
                if (Ritual.Host(state) && state.Phase == NecroState.Pending) state.Circle = Ritual.PickCircle();
            });
            AdminCommands.Register("Nécromancien", "Tuer la Bête", () =>
            {
                NecroState state = Ritual.State;
                if (Ritual.Host(state) && state.Phase == NecroState.Invoked) Ritual.KillBeast(PlayerLookup.ByIndex(state.Beast));
            });
            AdminCommands.Register("Nécromancien", "Soif de sang : +60 s", () =>
            {
                NecroState state = Ritual.State;
                // Adds 60 seconds to BloodUntil, whatever the phase.
                if (Ritual.Host(state)) state.BloodUntil += 60f;
            });
            // The four presence tests pass intensities of 0.1, 0.5 and 0.8, labelled as 50, 20 and
            // 10 m, and 0 to stop the effect.
            AdminCommands.Register("Bête", "Tester la présence : 50 m", () => Visuals.TestPresence(0.1f));
            AdminCommands.Register("Bête", "Tester la présence : 20 m", () => Visuals.TestPresence(0.5f));
            AdminCommands.Register("Bête", "Tester la présence : 10 m", () => Visuals.TestPresence(0.8f));
            AdminCommands.Register("Bête", "Arrêter l'effet de présence", () => Visuals.TestPresence(0f));
            AdminCommands.Register("Bête", "SPAWN", Visuals.SpawnAdminBeast);
            AdminCommands.Register("Bête", "FREEZE / UNFREEZE", Visuals.ToggleAdminFreeze);
            AdminCommands.Register("Bête", "TARGET ME", Visuals.TargetAdminPlayer);
            AdminCommands.Register("Bête", "DESPAWN", Visuals.DespawnAdmin);
        }

        private void Update()
        {
            // Called every frame on every instance of the plugin; this method adds no host check
            // itself.
            Ritual.HostUpdate();
        }
    }
}
