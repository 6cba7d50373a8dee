/*
 * Adds a Necromancer role to the game through BepInEx. Awake binds config entries, registers
 * translations, the networked NecroState, a weather preset, visuals and rule callbacks, then
 * installs method hooks and interaction handlers. Most callbacks read the shared state from
 * Ritual.State, check that its network object is valid, and then decide from its Phase and its
 * Necro and Beast indices. Player input goes from InteractRules and PlayerTargetRules through
 * What(), which picks one Act. A chosen act is sent as a named action request, and the handler
 * registered for that name checks it again on the host before calling into Ritual. Update hands
 * per-frame work to Ritual.HostUpdate, and the admin commands either change NecroState fields or
 * call Ritual on the host.
 */
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Necromancer
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid and Name fill the BepInPlugin attribute. Guid is also passed to ModRegistry, and
        /// Name labels every rule registration, so each callback below is tagged with the same
        /// identifier.
        /// </summary>
        public const string Guid = "lycans.necromancer";
        public const string Name = "Lycans Necromancer";
        public const string Version = "1.0.1";
        public const string Status = "test";

        /// <summary>
        /// Each priority is passed only to the matching registry call below. How it orders this
        /// mod's callbacks against others depends on that registry.
        /// </summary>
        private const int RoundStartPriority = 320;
        private const int InteractPriority = 33;
        private const int TargetPriority = 33;
        private const int MovementPriority = 315;
        private const int VictoryPriority = 20;
        private const int CanMovePriority = 6;
        private const int RangePriority = 34;

        private const int PregamePriority = 33;

        /// <summary>Weather id for the invocation night.</summary>
        public const int InvocationWeather = 120;

        /// <summary>
        /// Each action name ties a sender to a handler: the string given to ActionRequests.Request
        /// must equal one given to ActionRequests.Register, or the request reaches nothing.
        /// AnnounceAction is public, and its handler forwards to Visuals.OnAnnounce.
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
        /// NecroColor colours the Necromancer role display and the sacrifice and stab prompts.
        /// BeastColor colours the Beast role display and the devour and eat prompts.
        /// </summary>
        public static readonly Color NecroColor = new Color(0.55f, 0.2f, 0.75f);
        public static readonly Color BeastColor = new Color(0.8f, 0.12f, 0.1f);

        /// <summary>
        /// These entries stay null when Awake returns at the DevMode guard. Every getter below
        /// checks for null and falls back to a built-in default.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _chance;
        private static ConfigEntry<int> _minPlayers;
        private static ConfigEntry<int> _bloodSeconds;
        private static ConfigEntry<int> _eatSeconds;
        private static ConfigEntry<int> _bites;
        private static ConfigEntry<int> _knifeSlow;
        private static ConfigEntry<int> _knifeStamina;
        private static ConfigEntry<int> _knifeReturn;
        private static ConfigEntry<float> _beastSpeed;
        private static ConfigEntry<KeyCode> _throwKey;
        /// <summary>
        /// Time.time value before which the "sacrifice impossible" log line is skipped, so What()
        /// logs at most once every 2 s even though it runs on each targeting pass.
        /// </summary>
        private static float _nextWhyLog;

        /// <summary>
        /// False whenever the entry was never bound, so a guarded-out plugin reads as disabled.
        /// </summary>
        public static bool Enabled => _enabled != null && _enabled.Value;
        /// <summary>
        /// Clamped to a percentage: a stored 150 reads as 100, and -5 reads as 0.
        /// </summary>
        public static int Chance => _chance == null ? 100 : Mathf.Clamp(_chance.Value, 0, 100);
        public static int MinPlayers => _minPlayers == null ? 4 : _minPlayers.Value;
        /// <summary>
        /// Floored at 20 s: a stored 10 reads as 20, and 90 stays 90. The panel slider only offers
        /// 30 to 300, so the floor only matters for values set outside it.
        /// </summary>
        public static float BloodSeconds => _bloodSeconds == null ? 90f : Mathf.Max(20f, _bloodSeconds.Value);
        /// <summary>
        /// Mathf.Max on ints yields an int that widens to float. A negative entry gives 0 extra
        /// seconds per corpse.
        /// </summary>
        public static float EatSeconds => _eatSeconds == null ? 15f : Mathf.Max(0, _eatSeconds.Value);
        /// <summary>
        /// At least one bite per corpse, so a stored 0 still allows a single bite.
        /// </summary>
        public static int BitesPerCorpse => _bites == null ? 2 : Mathf.Max(1, _bites.Value);
        /// <summary>
        /// The knife slow lasts at least 1 s, whatever the config holds.
        /// </summary>
        public static float KnifeSlowSeconds => _knifeSlow == null ? 6f : Mathf.Max(1, _knifeSlow.Value);
        public static float KnifeStaminaPercent => _knifeStamina == null ? 15f : Mathf.Clamp(_knifeStamina.Value, 0, 100);
        /// <summary>
        /// Clamped to 0.3–2. This is wider than the panel's 0.4–1.5, so only values edited outside
        /// the panel reach the outer limits.
        /// </summary>
        public static float BeastSpeed => _beastSpeed == null ? 0.85f : Mathf.Clamp(_beastSpeed.Value, 0.3f, 2f);
        /// <summary>
        /// The upper bound is the value of InvocationWeather, 120: a stored 200 reads as 120, and a
        /// stored 1 reads as 3.
        /// </summary>
        public static float KnifeReturnSeconds => _knifeReturn == null ? 15f : Mathf.Clamp(_knifeReturn.Value, 3, InvocationWeather);
        public static KeyCode ThrowKey => _throwKey == null ? KeyCode.F : _throwKey.Value;

        private void Awake()
        {
            Log.Use(Logger);
            // Logging is hooked up first. If DevMode.Guard refuses, nothing below runs: there is
            // no config, no hook and no rule, and the getters return their defaults.
            if (!DevMode.Guard(this, Name, Status)) return;
            // All entries must be bound before RegisterMod, because the panel lambdas dereference
            // them directly.
            _enabled = Config.Bind("Général", "Active", true,
                "Activé par défaut (période d'Halloween).");
            _chance = Config.Bind("Général", "Chance", 100,
                "Chance (%) qu'il y ait un Nécromancien dans la partie.");
            _minPlayers = Config.Bind("Général", "JoueursMinimum", 4,
                "Joueurs minimum pour qu'il y ait un Nécromancien.");
            _bloodSeconds = Config.Bind("Soif de sang", "Secondes", 90,
                "Sans meurtre (Bête ou Nécromancien) pendant ce temps : les deux meurent.");
            _eatSeconds = Config.Bind("Soif de sang", "CadavreSecondes", 15,
                "Secondes gagnées quand la Bête dévore un cadavre.");
            _bites = Config.Bind("Soif de sang", "BouchéesParCadavre", 2,
                "Fois où la Bête peut dévorer le même cadavre.");
            _beastSpeed = Config.Bind("Bête", "Vitesse", 0.85f,
                "Vitesse de la Bête (1 = celle d'un joueur).");
            _knifeSlow = Config.Bind("Couteau", "RalentissementSecondes", 6,
                "Couteau lancé : durée du ralentissement de la cible.");
            _knifeStamina = Config.Bind("Couteau", "EndurancePerdue", 15,
                "Couteau lancé : endurance perdue par la cible (% du maximum).");
            _throwKey = Config.Bind("Couteau", "ToucheLancer", KeyCode.F,
                "Lancer le couteau (Nécromancien).");
            _knifeReturn = Config.Bind("Couteau", "RetourSecondes", 15,
                "Le couteau lancé revient seul en main après ce temps (s'il n'a pas été ramassé avant).");

            // Tous les codes ROLE_* et NECRO_UI_* sont traduits, comme
            // les rôles de la vanilla.
            Translations.Add("ROLE_NECROMANCER", "Nécromancien", "Necromancer", "Nekromant", "Nigromante", "Nekromant", "Negromante");
            Translations.Add("ROLE_BEAST", "La Bête", "The Beast", "Die Bestie", "La Bestia", "Canavar", "La Bestia");
            Translations.Add("NECRO_UI_SACRIFICE", "Sacrifier", "Sacrifice", "Opfern", "Sacrificar", "Kurban et", "Sacrificare");
            Translations.Add("NECRO_UI_STAB", "Poignarder", "Stab", "Erstechen", "Apuñalar", "Bıçakla", "Pugnalare");
            Translations.Add("NECRO_UI_DEVOUR", "Dévorer", "Devour", "Verschlingen", "Devorar", "Parçala", "Divorare");
            // The {0} placeholder receives (int)EatSeconds from the Eat prompt in the target offer
            // rule.
            Translations.Add("NECRO_UI_EAT", "Dévorer le cadavre (+{0} s)", "Devour corpse (+{0} s)", "Leiche fressen (+{0} s)", "Devorar el cadáver (+{0} s)", "Cesedi ye (+{0} sn)", "Divora il cadavere (+{0} s)");
            Translations.Add("NECRO_UI_HIT", "Frapper la Bête", "Hit the Beast", "Die Bestie schlagen", "Golpear a la Bestia", "Canavara vur", "Colpire la Bestia");
            Translations.Add("NECRO_UI_BITE", "Mordre la Bête", "Bite the Beast", "Die Bestie beißen", "Morder a la Bestia", "Canavarı ısır", "Mordere la Bestia");

            ModRegistry.Register(Guid, "role:Necromancer");

            // Config panel: roll chance, blood thirst and Beast speed are tunable.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("roles", "Un Nécromancien sacrifie un joueur pour invoquer une Bête qu'il contrôle.")
                .ForRole("Necromancer")
                .Wiki("<b>Camp :</b> solo (avec sa Bête) · <b>Difficulté :</b> difficile · pack <b>Halloween</b>\nUn villageois devient <b>Nécromancien</b>. Lui seul voit un <b>cercle rituel</b> rouge au sol.\n• Avant le <b>premier meeting</b>, il doit y <b>sacrifier</b> un joueur, sinon le pacte est rompu et il ne peut plus gagner. S'il y a la téléportation de début de partie, il arrive au point le plus proche de son cercle.\n• Le sacrifié devient <b>la Bête</b> : 200 PV, lente, sans objets, elle tue au contact. Ils gagnent <b>ensemble</b> s'ils sont les derniers en vie.\n• L'invocation fait tomber la <b>nuit</b> (lune de sang, orage rouge) et <b>fige le temps</b> tant que la Bête vit.\n• <b>Soif de sang</b> : sans meurtre pendant 90 s, le Nécromancien et la Bête meurent. La Bête peut dévorer un cadavre (+15 s).\n• Le Nécromancien reçoit un <b>couteau</b> : il tue au corps à corps ; lancé (F), il ralentit et fatigue, puis se plante (lui seul le reprend).\n• Pour l'abattre, <b>unissez-vous</b> : balles du Chasseur (3), morsures de loup, coups de poing, pièges, fumigènes. Chaque meurtre lui rend des forces. Si le Nécromancien meurt, la Bête meurt.")
                .AddInt("Chance (%)", () => _chance.Value, v => _chance.Value = v, 0, 100)
                .AddInt("Soif de sang (s)", () => _bloodSeconds.Value, v => _bloodSeconds.Value = v, 30, 300)
                .AddFloat("Vitesse de la Bête", () => _beastSpeed.Value, v => _beastSpeed.Value = v, 0.4f, 1.5f);
            ModConfigPanel.EnsureInstalled();
            // Registers the networked NecroState type. Ritual.State is the instance that every
            // callback here reads and checks for validity.
            ModNetworkHub.Register<NecroState>();
            EventLock.Publish("necromancer", () =>
            {
                // Locked while the cinematic runs or the Beast is invoked.
                var st = Ritual.State;
                // The lock holds in phase 5 (the phase InCinematic reports) and in phase 2. A
                // missing or invalid state object never locks.
                return st != null && st.Object != null && st.Object.IsValid && (st.Phase == 5 || st.Phase == 2);
            });

            ExtendedRoles.RegisterDisplay(ExtendedRole.Necromancer, "ROLE_NECROMANCER", NecroColor);
            ExtendedRoles.RegisterDisplay(ExtendedRole.Beast, "ROLE_BEAST", BeastColor);
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            RegisterWeather();
            Visuals.Install(gameObject);
            // Ritual.RoundStart runs on the server at round start, and Ritual.Decide takes part in
            // deciding victory.
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, Ritual.RoundStart);
            VictoryRules.Decide(VictoryPriority, Name, Ritual.Decide);
            InstallGameHooks();
            InstallInteractions();
            // Scales movement speed. The rule does nothing until a valid state leaves phase 0.
            MovementRules.Before(MovementPriority, Name, ctx =>
            {
                NecroState st = Ritual.State;
                if (st == null || st.Object == null || !st.Object.IsValid || st.Phase == 0) return;
                if (ctx.Player == null) return;
                // The Beast returns right after its own multiplier, so a knife slow is never
                // stacked on it.
                if (st.IsBeast(ctx.Player))
                {
                    ctx.Speed *= Ritual.BeastSpeed(st);
                    return;
                }
                // Knife bleed: the target of a hurled knife slows down.
                if (Ritual.Now(st) < st.SlowUntil(ctx.Player.Index))
                    ctx.Speed *= 0.6f;
            });
            ActionRequests.Register(AnnounceAction,
                (about, message, _) => Visuals.OnAnnounce(about, message));

            // Entering the End state calls Ritual.Reset, so the next game does not start from a
            // finished ritual.
            GameStateRules.AfterEnter(GameState.EGameState.End, InteractPriority, Name,
                _ => Ritual.Reset());

            // Ranged actions: the Necromancer, the Beast, a knife holder and
            // anyone aiming at the Beast reach at least 2.9 m.
            PlayerTargetRules.AdjustRange(RangePriority, Name, ctx =>
            {
                NecroState st = Ritual.State;
                if (st == null || st.Object == null || !st.Object.IsValid) return;
                // && binds tighter than ||, so the Necromancer gets the 2.9 m floor only in phase
                // 1. The Beast, a knife holder, or anyone targeting the Beast gets it in any
                // phase. Mathf.Max never shortens a longer range.
                if (st.Phase == 1 && st.IsNecro(ctx.Player) || st.IsBeast(ctx.Player) || Ritual.HasKnife(ctx.Player) || st.IsBeast(ctx.Target))
                    ctx.Range = Mathf.Max(ctx.Range, 2.9f);
            });
            // Nobody moves during the invocation cinematic.
            CanMoveRules.Decide(CanMovePriority, Name, p => InCinematic() ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion);

            Cinematic.Install(gameObject);

            // Admin commands are registered last, after every hook they rely on.
            RegisterAdmin();
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private static void InstallGameHooks()
        {
            // The Beast can't be killed through Rpc_Kill by anyone else; its
            // life is handled by the ritual. Kills by the camp feed the
            // blood thirst.
            On.PlayerController.Rpc_Kill += (orig, self, killer) =>
            {
                NecroState st = Ritual.State;
                // A kill on the Beast is dropped unless the killer is the Beast's own ref. This
                // leaves a self-kill as the only way through this path.
                if (st != null && st.Object != null && st.Object.IsValid && st.IsBeast(self) && killer != self.Ref) return;
                // Aliveness is captured before orig runs, so only a real living-to-dead change
                // counts below.
                bool wasAlive = self != null && self.Object != null && self.Object.IsValid && !self.IsDead;
                orig(self, killer);
                // After the original kill: the host counts it only if the victim actually died.
                if (!wasAlive || !Ritual.Host(st) || self == null || !self.IsDead) return;
                if (st.Phase != 2) return;
                PlayerController killerPc = killer != Fusion.PlayerRef.None ? PlayerRegistry.GetPlayer(killer) : null;
                // Only phase 2 kills by the Necromancer or the Beast, and never self-kills, call
                // Ritual.OnCampKill. A Beast kill also adds to its beast_kills achievement
                // counter.
                if (killerPc != null && killerPc != self && (killerPc.Index == st.Necro || killerPc.Index == st.Beast))
                {
                    Ritual.OnCampKill();
                    if (killerPc.Index == st.Beast)
                        Achievements.ReportTo(killerPc, "inc", "beast_kills", 1);
                }
            };
            // Bullets deal 67 damage to the Beast instead of the vanilla damage.
            On.PlayerController.Rpc_Damage += (orig, self, attacker) =>
            {
                NecroState st = Ritual.State;
                // The original damage never runs for the Beast. On the host, 67 damage is applied
                // when Ritual.Ready accepts the key 4000 plus the attacker's id with 0.3.
                if (st != null && st.Object != null && st.Object.IsValid && st.IsBeast(self))
                {
                    if (Ritual.Host(st) && Ritual.Ready(4000 + attacker.PlayerId, 0.3f))
                        Ritual.DamageBeast(self, 67, "balle", PlayerRegistry.GetPlayer(attacker));
                    return;
                }
                orig(self, attacker);
            };
            // The new round teleports everyone to scattered spawns, which
            // would break the circle spot: put the Necromancer next to it
            // once the teleport has landed (host side).
            On.GameManager.TeleportAllPlayers += (orig, self) =>
            {
                // Runs after the original teleport, so the Necromancer's placement is applied
                // after, rather than overwritten by, the scattered spawn.
                orig(self);
                Ritual.PlaceNecroNearCircle();
            };
            // The Necromancer and his Beast are bonded telepathically: each
            // hears the other's voice with no distance falloff.
            On.VoiceSpeaker.Update += (orig, self) =>
            {
                // Runs after the original update each frame, so the values set below are the ones
                // left on the source once the update ends.
                orig(self);
                NecroState st = Ritual.State;
                PlayerController local = PlayerController.Local;
                if (self == null || local == null || st == null || st.Object == null || !st.Object.IsValid
                    || !st.Bonded || local.IsDead)
                    return;
                PlayerController speaker = self.GetComponentInParent<PlayerController>();
                if (speaker == null || speaker == local || speaker.IsDead) return;
                // Only between the Necromancer and his Beast, both ways.
                if (!(local.Index == st.Necro && speaker.Index == st.Beast
                      || local.Index == st.Beast && speaker.Index == st.Necro))
                    return;
                // spatialBlend 0 plays the voice as 2D, so distance no longer lowers it. Unmuting
                // and a 500 maxDistance keep the bonded pair audible anywhere on the map.
                var src = self.GetComponent<AudioSource>();
                if (src == null) return;
                src.mute = false;
                src.spatialBlend = 0f;
                src.maxDistance = 500f;
            };
            On.PlayerController.Rpc_TransformWolf += (orig, self) =>
            {
                NecroState st = Ritual.State;
                // The Beast skips the wolf transformation entirely.
                if (st != null && st.Object != null && st.Object.IsValid && st.IsBeast(self)) return;
                orig(self);
            };
            On.LightingManager.FixedUpdateNetwork += (orig, self) =>
            {
                NecroState st = Ritual.State;
                // The freeze applies only on the server host, at night, outside a transition, in
                // phase 2 or 5.
                bool freeze = Ritual.Host(st) && (st.Phase == 2 || st.Phase == 5) && self.Runner != null
                              && self.Runner.IsServer && !self.IsTransition && self.IsNight;
                float frozen = freeze ? self.TimeOfDay : 0f;
                orig(self);
                // TimeOfDay is read before orig and written back after it, so the night clock does
                // not move. A transition started inside orig is left alone.
                if (freeze && !self.IsTransition) self.TimeOfDay = frozen;
            };
            // A smoke grenade cloud reaching the Beast slows it (host side).
            On.SmokeItem.ItemTriggered += (orig, self) =>
            {
                orig(self);
                NecroState st = Ritual.State;
                // Runs after the original trigger, only on the host in phase 2, and only for the
                // grenade's state authority.
                if (!Ritual.Host(st) || st.Phase != 2 || self == null || !self.HasStateAuthority) return;
                PlayerController owner = PlayerRegistry.GetPlayer(self.Owner);
                PlayerController beast = PlayerLookup.ByIndex(st.Beast);
                // Distance is measured from the grenade's owner to the Beast. Within 10 m, the
                // Beast is slowed for 6 s from Ritual.Now.
                if (owner != null && beast != null
                    && Vector3.Distance(owner.transform.position, beast.transform.position) < 10f)
                {
                    st.BeastSlowUntil = Ritual.Now(st) + 6f;
                    Log.Info("[Necromancer] Fumigène : la Bête est ralentie.");
                }
            };
        }

        /// <summary>
        /// Block marks the interaction as handled but sends no request.
        /// </summary>
        private enum Act { None, Sacrifice, Stab, Devour, Eat, Bite, Punch, Block }

        /// <summary>
        /// Resolves which action applies for a player, a target player or object, and whether the
        /// target is in range. Both the interaction rule and the prompt rule call it, so the prompt
        /// shown always matches what a press does.
        /// </summary>
        private static Act What(PlayerController player, PlayerController target, GameObject targetObject, bool inRange)
        {
            NecroState st = Ritual.State;
            if (st == null || st.Object == null || !st.Object.IsValid || st.Phase == 0
                || player == null || player.IsDead) return Act.None;
            // Nothing resolves outside the Play state or while the player is aiming.
            if (GameManager.LocalGameState != GameState.EGameState.Play || player.IsAiming) return Act.None;
            // The Beast is handled first, because it alone may target dead players (to eat them)
            // and objects.
            if (st.IsBeast(player))
            {
                if (target != null && target != player && inRange)
                {
                    if (target.IsDead)
                        return Ritual.CanEat(player, target) ? Act.Eat : Act.None;
                    // The Beast can never devour its own Necromancer.
                    if (target.Index == st.Necro) return Act.None;
                    return Act.Devour;
                }
                // The Beast has no objects: block pickups and loot.
                if (targetObject != null && (targetObject.GetComponentInParent<Item>() != null || targetObject.GetComponentInParent<Loot>() != null))
                    return Act.Block;
                return Act.None;
            }
            // Every other role needs a living target in range that is not itself.
            if (target == null || target == player || target.IsDead || !inRange) return Act.None;
            if (st.IsNecro(player))
            {
                if (st.Phase == 1)
                {
                    string blocked = Ritual.WhyNotSacrifice(player, target);
                    // Set on every pass in phase 1. It is null when the sacrifice is allowed, so
                    // Visuals always sees the latest reason.
                    Visuals.SacrificeBlocked = blocked;
                    if (blocked == null) return Act.Sacrifice;
                    if (Time.time > _nextWhyLog)
                    {
                        _nextWhyLog = Time.time + 2f;
                        Log.Info($"[Necromancer] Sacrifice impossible sur {target.PlayerData.Username} : {blocked}.");
                    }
                }
                // A refused sacrifice falls through to a stab when the Necromancer holds the
                // knife. The Beast is never a stab target.
                if (Ritual.HasKnife(player) && !st.IsBeast(target))
                    return Act.Stab;
                return Act.None;
            }
            if (st.IsBeast(target))
            {
                // Anyone else aiming at the Beast bites as a wolf, or punches otherwise.
                return player.IsWolf ? Act.Bite : Act.Punch;
            }
            return Act.None;
        }

        private static void InstallInteractions()
        {
            // During the cinematic every interaction is swallowed; otherwise
            // only the ritual actions resolved by What() are handled here.
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                // During the cinematic every interaction, primary or not, is marked handled.
                if (InCinematic())
                {
                    ctx.Handled = true;
                    return;
                }
                if (!ctx.IsPrimary) return;
                PlayerController pc = ctx.TargetPlayer;
                // 2.9 m matches the range floor set in AdjustRange.
                bool inRange = pc != null && Vector3.Distance(ctx.Player.transform.position, pc.transform.position) <= 2.9f;
                Act act = What(ctx.Player, pc, ctx.Target, inRange);
                if (act == Act.None) return;
                // Target was already resolved (and validated) by What().
                ctx.Handled = true;
                // A request goes out only when ActionRequests.ShouldSendFrom allows it for this
                // player.
                if (act == Act.Block || !ActionRequests.ShouldSendFrom(ctx.Player)) return;
                switch (act)
                {
                    case Act.Sacrifice: ActionRequests.Request(SacrificeAction, ctx.Player, pc.Index); break;
                    case Act.Stab: ActionRequests.Request(StabAction, ctx.Player, pc.Index); break;
                    case Act.Devour: ActionRequests.Request(BeastKillAction, ctx.Player, pc.Index); break;
                    case Act.Eat: ActionRequests.Request(EatAction, ctx.Player, pc.Index); break;
                    case Act.Bite: ActionRequests.Request(BiteAction, ctx.Player, pc.Index); break;
                    case Act.Punch: ActionRequests.Request(PunchAction, ctx.Player, pc.Index); break;
                }
            });
            PlayerTargetRules.Offer(TargetPriority, Name, ctx =>
            {
                // Passes a null object, so Block never shows a prompt. It only stops the
                // interaction itself.
                Act act = What(ctx.Player, ctx.Target, null, ctx.InRange);
                GameUI ui = GameManager.Instance?.gameUI;
                if (ui == null) return false;
                switch (act)
                {
                    case Act.Sacrifice: ui.UpdateInteraction("NECRO_UI_SACRIFICE", NecroColor); return true;
                    case Act.Stab: ui.UpdateInteraction("NECRO_UI_STAB", NecroColor); return true;
                    case Act.Devour: ui.UpdateInteraction("NECRO_UI_DEVOUR", BeastColor); return true;
                    // EatSeconds is cast to int for the {0} slot: 15.0 shows as "+15 s".
                    case Act.Eat: ui.UpdateInteraction("NECRO_UI_EAT", BeastColor, default(Managers.InputActionName), (int)EatSeconds); return true;
                    case Act.Bite: ui.UpdateInteraction("NECRO_UI_BITE", Color.white); return true;
                    case Act.Punch: ui.UpdateInteraction("NECRO_UI_HIT", Color.white); return true;
                    default: return false;
                }
            });
            ActionRequests.Register(SacrificeAction, (necro, victim, _) => Ritual.Sacrifice(necro, PlayerLookup.ByIndex(victim)));
            ActionRequests.Register(StabAction, (necro, victim, _) => Ritual.Stab(necro, PlayerLookup.ByIndex(victim)));
            ActionRequests.Register(ThrowAction, (necro, _, dir) => Ritual.Throw(necro, dir));
            ActionRequests.Register(EatAction, (beast, corpse, _) => Ritual.Eat(beast, PlayerLookup.ByIndex(corpse)));
            // The handlers below all check again on the host. Their distance limits (3.4 m and 3.6
            // m) are wider than the client's 2.9 m, leaving room for movement between the press
            // and its arrival.
            ActionRequests.Register(BeastKillAction, (beast, victim, _) =>
            {
                NecroState st = Ritual.State;
                PlayerController target = PlayerLookup.ByIndex(victim);
                if (!Ritual.Host(st) || !st.IsBeast(beast) || target == null || target.IsDead || target.Index == st.Necro) return;
                // The key 5000 is the same for every Beast kill request.
                if (Vector3.Distance(beast.transform.position, target.transform.position) > 3.4f || !Ritual.Ready(5000, 0.8f))
                    return;
                GameManager.Rpc_BroadcastFollowSound(beast.Runner, new Fusion.NetworkString<Fusion._16>("NC_ROAR"), beast.transform.position, 40f, 1f);
                // The Beast's ref is passed as killer, so the Rpc_Kill hook counts this as a camp
                // kill and credits the achievement.
                target.Rpc_Kill(beast.Ref);
            });
            ActionRequests.Register(BiteAction, (wolf, beastIndex, _) =>
            {
                NecroState st = Ritual.State;
                PlayerController beast = PlayerLookup.ByIndex(beastIndex);
                if (!Ritual.Host(st) || wolf == null || !wolf.IsWolf || wolf.IsDead || !st.IsBeast(beast)) return;
                // A wolf bite deals 40 damage, gated by Ritual.Ready with a per-wolf key of 6000
                // plus its index.
                if (Vector3.Distance(wolf.transform.position, beast.transform.position) <= 3.6f
                    && Ritual.Ready(6000 + wolf.Index, 1.5f))
                    Ritual.DamageBeast(beast, 40, "morsure", wolf);
            });
            ActionRequests.Register(PunchAction, (player, beastIndex, _) =>
            {
                NecroState st = Ritual.State;
                PlayerController beast = PlayerLookup.ByIndex(beastIndex);
                // The Necromancer cannot punch his own Beast.
                if (!Ritual.Host(st) || player == null || player.IsDead || !st.IsBeast(beast) || st.IsNecro(player)) return;
                if (Vector3.Distance(player.transform.position, beast.transform.position) <= 3.6f
                    && Ritual.Ready(7000 + player.Index, 1.2f))
                {
                    CustomAnimations.Play(player, "punching");
                    // A punch deals 10 damage, gated by a per-player key of 7000 plus the index.
                    Ritual.DamageBeast(beast, 10, "coup", player);
                }
            });
        }

        /// <summary>True while the invocation cinematic runs: everyone is
        /// frozen in place.</summary>
        public static bool InCinematic()
        {
            NecroState st = Ritual.State;
            return st != null && st.Object != null && st.Object.IsValid && st.Phase == 5;
        }

        /// <summary>Hurled knife, relayed to the host with the client's
        /// aiming direction.</summary>
        internal static void RequestThrow(PlayerController local, Vector3 direction)
        {
            // The target slot is 0 because the throw handler ignores it and reads only the
            // direction.
            ActionRequests.Request(ThrowAction, local, 0, direction);
        }

        private static void RegisterWeather()
        {
            // Named tweak values handed to WeatherHooks, registered under the InvocationWeather
            // id.
            var tweaks = new System.Collections.Generic.Dictionary<string, float>
            {
                ["atmosphere"] = 1f, ["saturation"] = 10f,
                ["moonFull"] = 1f, ["moonSize"] = 13f,
                ["moon.r"] = 1f, ["moon.g"] = 0.12f, ["moon.b"] = 0.08f,
                ["moonLight"] = 1.2f, ["moonLight.r"] = 1f, ["moonLight.g"] = 0.25f, ["moonLight.b"] = 0.2f,
                ["sky.r"] = 1f, ["sky.g"] = 0.35f, ["sky.b"] = 0.3f,
                ["fog"] = 0.3f, ["fogBlend"] = 0.7f, ["fog.r"] = 0.55f, ["fog.g"] = 0.08f, ["fog.b"] = 0.06f,
                ["fogBank"] = 0.35f, ["fogBankHeight"] = 2f,
                ["clouds"] = 0f, ["rain"] = 0f,
                ["lightning"] = 5f, ["flash.r"] = 1f, ["flash.g"] = 0.1f, ["flash.b"] = 0.05f,
                ["vignette"] = 0.35f, ["vignette.r"] = 0.3f, ["vignette.g"] = 0f, ["vignette.b"] = 0f,
                ["pulse"] = 0.6f,
                ["wind"] = 3f, ["windVolume"] = 0.35f,
                ["aurora"] = 0f, ["shootingStars"] = 0f,
                ["night.r"] = 1f, ["night.g"] = 0.82f, ["night.b"] = 0.82f,
            };
            WeatherHooks.Register(InvocationWeather, "NecroInvocation", "Nuit d'invocation", 0, true, () => 0, tweaks);
        }

        private static void RegisterAdmin()
        {
            AdminCommands.Register("Nécromancien", "Me désigner (cercle à mes pieds)", () =>
            {
                NecroState st = Ritual.State;
                PlayerController local = PlayerController.Local;
                if (!Ritual.Host(st) || local == null) return;
                // Turns the mod on and makes the local player the Necromancer. It clears any
                // Beast, puts the circle 3 m ahead and enters phase 1.
                _enabled.Value = true;
                ExtendedRoles.Set(local.Index, ExtendedRole.Necromancer);
                st.Necro = local.Index;
                st.Beast = -1;
                st.Circle = local.transform.position + local.transform.forward * 3f;
                st.Phase = 1;
                Log.Info("[Necromancer] Admin : Nécromancien = joueur local, cercle devant lui.");
            });
            AdminCommands.Register("Nécromancien", "Invoquer sur le joueur le plus proche", () =>
            {
                NecroState st = Ritual.State;
                PlayerController necro = PlayerLookup.ByIndex(st != null ? st.Necro : -1);
                if (!Ritual.Host(st) || necro == null) return;
                PlayerController nearest = null;
                // The search starts at 999 m, so only living players closer than that can be
                // picked.
                float best = 999f;
                PlayerRegistry.ForEach(p =>
                {
                    if (p == null || p == necro || p.IsDead) return;
                    float d = Vector3.Distance(p.transform.position, necro.transform.position);
                    if (d < best) { best = d; nearest = p; }
                });
                if (nearest == null) return;
                // The circle is moved onto the victim, and the Necromancer is teleported 1.5 m in
                // front of them before Ritual.Sacrifice runs.
                st.Circle = nearest.transform.position;
                st.Phase = 1;
                // Put the Necromancer next to the victim so the ritual is visible.
                necro.CharacterMovementHandler.TeleportData = new NetworkTeleportData(
                    nearest.transform.position + nearest.transform.forward * 1.5f,
                    necro.transform.rotation, true);
                Ritual.Sacrifice(necro, nearest);
            });
            AdminCommands.Register("Nécromancien", "Déplacer le cercle à mes pieds", () =>
            {
                NecroState st = Ritual.State;
                PlayerController local = PlayerController.Local;
                // The circle can only be moved in phase 1, before a sacrifice.
                if (Ritual.Host(st) && local != null && st.Phase == 1)
                    st.Circle = local.transform.position;
            });
            AdminCommands.Register("Nécromancien", "Nouveau cercle (au hasard)", () =>
            {
                NecroState st = Ritual.State;
                if (Ritual.Host(st) && st.Phase == 1) st.Circle = Ritual.PickCircle();
            });
            AdminCommands.Register("Nécromancien", "Tuer la Bête", () =>
            {
                NecroState st = Ritual.State;
                if (Ritual.Host(st) && st.Phase == 2)
                    Ritual.KillBeast(PlayerLookup.ByIndex(st.Beast));
            });
            AdminCommands.Register("Nécromancien", "Soif de sang : +60 s", () =>
            {
                NecroState st = Ritual.State;
                // Pushes the blood thirst deadline 60 s later.
                if (Ritual.Host(st)) st.BloodUntil += 60f;
            });
        }

        private void Update()
        {
            // Drives the ritual's per-frame logic every frame.
            Ritual.HostUpdate();
        }
    }
}
