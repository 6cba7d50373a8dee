/*
 * Host-side plugin for a secondary wolf role. The role can rig portal arches, later trigger them
 * to raise each rigged portal's damage level, and smother campfires so less loot stays nearby.
 * Awake binds the config entries and registers translations, the config panel, role display and
 * public hooks, the networked SaboteurState, the Sabotage component and lock picking. It then
 * calls InstallSabotage, which wires game-method hooks, remote action handlers, admin commands and
 * a pregame reset. All shared flags live on SaboteurState; ServerDo, TriggerArmed, ServerRepair
 * and the admin commands change them, while ShowHint and RequestAction run for the local player.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Saboteur
{
    /// <summary>
    /// Lycans Saboteur — host (BepInEx) :
    ///  - Portails : <see cref="Sabotage"/> piege/DECLENCHE l'arche ; orig garde tout le reste.
    ///  - Feux de camp etouffes : moins de loot autour.
    ///  - Base : hooks publics <see cref="LycansMods.Shared.RoleHooks"/>.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the key passed to ModRegistry.Register in Awake.
        /// </summary>
        public const string Guid = "lycans.saboteur";
        public const string Name = "Lycans Saboteur";
        public const string Version = "1.0.0";
        /// <summary>
        /// Passed to DevMode.Guard; when the guard returns false, Awake stops before any config is
        /// bound or any hook is installed.
        /// </summary>
        public const string Status = "test";
        /// <summary>
        /// Shared by the role display registration and every hint except relight, which uses its
        /// own orange tint.
        /// </summary>
        internal static readonly Color RoleColor = new Color(0.75f, 0.45f, 0.30f);

        /// <summary>
        /// Ordering priority for the pregame reset rule registered with GameStateRules.AfterEnter
        /// in InstallSabotage.
        /// </summary>
        private const int PregamePriority = 116;
        // Crochetage : priorites passees a LockPicking.
        private const int PickOfferPriority = 29;
        /// <summary>
        /// Passed unchanged to LockPicking.Install together with the other two priorities.
        /// </summary>
        private const int PickInteractPriority = 64;
        private const int PickCanMovePriority = 11;

        /// <summary>
        /// The config entries stay null until Awake binds them, so the properties below fall back
        /// to fixed defaults whenever the guard stopped Awake.
        /// </summary>
        private static ConfigEntry<int> _lockChecks;
        private static ConfigEntry<int> _lockDamage;
        private static ConfigEntry<KeyCode> _lockKey;
        // Actions distantes (ActionRequests).
        private const string PortalAction = "saboteur.portal";
        /// <summary>
        /// These identifiers must match on both sides: RequestAction sends them and InstallSabotage
        /// registers one handler for each.
        /// </summary>
        private const string FireAction = "saboteur.fire";
        private const string RelightAction = "saboteur.relight";
        private const string TriggerAction = "saboteur.trigger";

        /// <summary>
        /// Bound with a default of false, so the role stays off until enabled in config or in the
        /// panel.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _damage;
        private static ConfigEntry<int> _lootPercent;
        private static ConfigEntry<int> _maxArmed;
        private static ConfigEntry<int> _cooldown;
        private static ConfigEntry<float> _lootRadius;

        /// <summary>
        /// Clamped into 1..80: a stored 0 gives 1, a stored 200 gives 80, and 16 is used before
        /// binding.
        /// </summary>
        internal static int LockDamage => _lockDamage != null ? Mathf.Clamp(_lockDamage.Value, 1, 80) : 16;
        /// <summary>
        /// Clamped into 1..8, with 5 used before binding; the panel slider offers the same range.
        /// </summary>
        internal static int LockChecks => _lockChecks != null ? Mathf.Clamp(_lockChecks.Value, 1, 8) : 5;
        internal static KeyCode LockKey => _lockKey != null ? _lockKey.Value : KeyCode.Space;
        /// <summary>
        /// Clamped into 1..8, so a stored 0 still allows one armed arch; 2 is used before binding.
        /// </summary>
        internal static int MaxArmed => _maxArmed != null ? Mathf.Clamp(_maxArmed.Value, 1, 8) : 2;
        /// <summary>
        /// False both before binding and when the entry is off, which also disables the loot pass
        /// and the damaged-portal lookup.
        /// </summary>
        internal static bool Enabled => _enabled != null && _enabled.Value;

        /// <summary>
        /// Looked up again on every access, with no caching; callers still check Object and
        /// IsValid, because a component that exists may not be spawned yet.
        /// </summary>
        internal static SaboteurState State
        {
            // Null when the hub has no carrier or the carrier lacks the component.
            get { return ModNetworkHub.Carrier?.GetComponent<SaboteurState>(); }
        }

        private void Awake()
        {
            Log.Use(Logger);
            // Logging is set up first so the guard itself can log.
            if (!DevMode.Guard(this, Name, Status)) return;

            // Section and key names are the config file's own identifiers; renaming them would
            // orphan values already saved by players.
            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouveau rôle).");
            _damage = Config.Bind("Général", "DegatsSabotage", 30, "PV retirés à une barricade par un sabotage (elle garde au moins 1 PV).");
            _lockChecks = Config.Bind("Cadenas", "Reussites", 5, "Réussites d'affilée pour crocheter un cadenas.");
            _lockKey = Config.Bind("Cadenas", "Touche", KeyCode.Space, "Touche du crochetage (quand le crochet passe dans l'encoche).");
            _lockDamage = Config.Bind("Cadenas", "PvParReussite", 16, "PV retirés au cadenas à chaque réussite (il garde au moins 1 PV ; un cadenas a 80 PV).");
            _maxArmed = Config.Bind("Portails", "PiegesMax", 2, "Arches piégées en même temps au maximum.");
            _cooldown = Config.Bind("Portails", "RechargeSecondes", 120, "Recharge du pouvoir après un déclenchement.");
            _lootPercent = Config.Bind("Feux de camp", "LootEnMoinsPourcent", 60, "Loot en moins autour d'un feu étouffé, à chaque rafraîchissement.");
            _lootRadius = Config.Bind("Feux de camp", "RayonMetres", 25f, "Rayon autour du feu étouffé.");

            // Each entry takes a key followed by six language strings; {0} receives the input key
            // name and {1}/{2} receive the extra arguments ShowHint passes (armed count, cooldown
            // seconds).
            Translations.Add("SABOTEUR_UI_PORTAL", "Maintenir {0} : piéger le portail", "Hold {0}: rig the portal", "{0} halten: Portal präparieren", "Mantén {0}: sabotear el portal", "{0} basılı tut: portala tuzak kur", "Tieni premuto {0}: sabota il portale");
            Translations.Add("SABOTEUR_UI_RECHARGE", "Sabotages prêts ({1}) · pouvoir en recharge : {2} s", "Sabotages ready ({1}) · power recharging: {2} s", "Sabotagen bereit ({1}) · Kraft lädt: {2} s", "Sabotajes listos ({1}) · poder recargando: {2} s", "Sabotajlar hazır ({1}) · güç dolıyor: {2} sn", "Sabotaggi pronti ({1}) · potere in ricarica: {2} s");
            Translations.Add("SABOTEUR_UI_TRIGGER", "Maintenir {0} : déclencher les sabotages ({1})", "Hold {0}: trigger the sabotages ({1})", "{0} halten: Sabotagen auslösen ({1})", "Mantén {0}: activar los sabotajes ({1})", "{0} basılı tut: sabotajları tetikle ({1})", "Tieni premuto {0}: attiva i sabotaggi ({1})");
            Translations.Add("SABOTEUR_UI_FIRE", "Maintenir {0} : étouffer le feu", "Hold {0}: smother the fire", "{0} halten: Feuer ersticken", "Mantén {0}: sofocar el fuego", "{0} basılı tut: ateşi boğ", "Tieni premuto {0}: soffoca il fuoco");
            Translations.Add("SABOTEUR_UI_RELIGHT", "Maintenir {0} : raviver le feu", "Hold {0}: relight the fire", "{0} halten: Feuer neu entfachen", "Mantén {0}: reavivar el fuego", "{0} basılı tut: ateşi yeniden yak", "Tieni premuto {0}: ravviva il fuoco");
            Translations.Add("ROLE_SABOTEUR", "Saboteur", "Saboteur", "Saboteur", "Saboteador", "Sabotajcı", "Sabotatore");
            ModRegistry.Register(Guid, "role:Saboteur");
            // The panel toggle reads and writes _enabled directly; each AddInt/AddFloat gets a
            // getter, a setter and the slider range. The damage slider allows 5..300, while the
            // published damage getter only enforces a floor of 1.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("roles", "Rôle secondaire (loups) : le Saboteur affaiblit les barricades et décroche les clochettes sans bruit.")
                .ForRole("Saboteur")
                .Wiki(
                    "<b>Rôle secondaire</b> · <b>loups</b> · <b>Difficulté :</b> moyenne\n" +
                    "Un des loups (même l'Alpha ou le Grand Loup) devient aussi <b>Saboteur</b>. Sous <b>forme humaine</b> :\n" +
                    "• Il <b>affaiblit une barricade sans bruit</b> (sans coup de pied ni faim) : elle garde au moins 1 PV, un seul coup suffira ensuite.\n" +
                    "• Il <b>décroche une clochette en silence</b> : son propriétaire n'entend rien.\n" +
                    "• Il <b>piège les portails</b> en visant leur arche (maintenir la touche d'interaction secondaire), jusqu'à <b>2 à la fois</b> (réglable) : <b>rien ne se voit</b>. " +
                    "Plus tard, <b>de n'importe où</b> (même transformé), il <b>déclenche</b> ses pièges (même touche, sans rien viser) : chaque portail piégé s'abîme d'un coup, puis son pouvoir se <b>recharge</b> (120 s par défaut) ; avec des <b>fissures lumineuses</b> — plus lent à apparaître, ouvert moins longtemps ; au 3e niveau, <b>hors service</b>. N'importe qui peut le <b>réparer avec des Planches</b>.\n" +
                    "• Il <b>étouffe les feux de camp</b> : tant qu'on ne les <b>ravive</b> pas (n'importe quel joueur, même touche), il y a <b>beaucoup moins à récolter</b> autour (−60 % par défaut).\n" +
                    "• Il <b>piège les coffres</b> (mod Coffres) avec un <b>Fumigène</b> en main : maintenir la touche d'interaction en visant un coffre fermé (le fumigène est consommé, rien ne se voit). Le prochain qui l'ouvre déclenche une <b>explosion</b> et de la <b>fumée</b> : tous les joueurs proches perdent de l'endurance (25 % à moins de 2 m, de moins en moins jusqu'à 5 m).\n" +
                    "• Transformé, c'est un loup comme les autres.\n" +
                    "<i>Barricades et réparation : mod Barricade ; clochettes : mod Clochette ; coffres : mod Coffres.</i>\n" +
                    "• Il <b>crochète les cadenas</b>, même <b>en loup</b> : sur une porte fermée par un Cadenas, l'interaction lance un <b>mini-jeu</b> (appuyer sur <b>Espace</b> quand le crochet passe dans l'encoche dorée, de plus en plus vite). Chaque réussite retire des <b>PV</b> au cadenas <b>sans un bruit</b>, jamais sous 1 PV : le prochain coup de pied le cassera. Raté : il <b>claque</b> et tout le monde l'entend.")
                .AddInt("Réussites pour crocheter un cadenas", () => _lockChecks.Value, v => _lockChecks.Value = v, 1, 8)
                .AddInt("PV retirés au cadenas par réussite", () => _lockDamage.Value, v => _lockDamage.Value = v, 1, 80, "Un cadenas a 80 PV ; il garde toujours au moins 1 PV.")
                .AddInt("Dégâts d'un sabotage", () => _damage.Value, v => _damage.Value = v, 5, 300, "PV retirés à une barricade (elle garde au moins 1 PV).")
                .AddInt("Arches piégées en même temps", () => _maxArmed.Value, v => _maxArmed.Value = v, 1, 8)
                .AddInt("Recharge du déclenchement (s)", () => _cooldown.Value, v => _cooldown.Value = v, 0, 600)
                .AddInt("Loot en moins près d'un feu étouffé (%)", () => _lootPercent.Value, v => _lootPercent.Value = v, 0, 100)
                .AddFloat("Rayon d'un feu étouffé (m)", () => _lootRadius.Value, v => _lootRadius.Value = v, 5f, 80f);
            // Called after registering so the panel can list this mod.
            ModConfigPanel.EnsureInstalled();

            // Display name uses the ROLE_SABOTEUR key added just above, so translations must be
            // added first.
            ExtendedRoles.RegisterDisplay(ExtendedRole.Saboteur, "ROLE_SABOTEUR", RoleColor);
            // Faits publics pour les autres mods.
            RoleHooks.PublishSaboteur(
                p => p != null && !p.IsDead && !p.IsWolf && ExtendedRoles.Has(p, ExtendedRole.Saboteur),
                () => Mathf.Max(1, _damage.Value));
            // Loup secondaire.
            ExtendedRoles.RegisterSecondary(ExtendedRole.Saboteur, ExtendedRoles.SecondaryCamp.Wolves, () => _enabled.Value);
            // The state type must be registered with the hub before State can find it on the
            // carrier.
            ModNetworkHub.Register<SaboteurState>();
            // The Sabotage component lives on the plugin's own game object, so it shares the
            // plugin's lifetime.
            gameObject.AddComponent<Sabotage>();
            // Loads sounds embedded in this assembly; the lock-picking sounds are presumably among
            // them.
            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            // Crochetage des cadenas.
            Translations.Add("SABOTEUR_UI_PICK", "Crocheter le cadenas", "Pick the padlock", "Vorhängeschloss knacken", "Forzar el candado", "Asma kilidi aç", "Scassinare il lucchetto");
            // The lock-picking key, check count and damage are read through LockKey, LockChecks
            // and LockDamage, which need the entries bound above.
            LockPicking.Install(gameObject, PickOfferPriority, PickInteractPriority, PickCanMovePriority, Name);
            // Runs last because the hooks and handlers read config entries and translation keys
            // bound earlier in Awake.
            InstallSabotage();
            // Reports the current enabled value, which is false on a fresh config.
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // ---- Portails piégés : niveau actuel du portail (0 sans état valide) ----
        private static int Level(Portal portal)
        {
            // Yields 0 when the state is missing or not spawned, so the portal hooks leave the
            // game's behaviour untouched until the network object exists.
            SaboteurState s = State;
            return s != null && s.Object != null && s.Object.IsValid ? s.PortalLevel(Sabotage.IndexOf(portal)) : 0;
        }

        /// <summary>
        /// Called once from Awake. Each On.* hook wraps a game method and receives the original as
        /// orig plus the instance as self. The hooks run on every peer, so each one checks
        /// authority or server status itself.
        /// </summary>
        private static void InstallSabotage()
        {
            // ---- Niveau 1-2 : délai de l'arche modifié ---------------------------------------------
            // Le temps restant du minuteur est repris et multiplié.
            On.Portal.StartActivationTimer += (orig, self) =>
            {
                // The original starts the timer first; the hook then rescales whatever time it
                // left.
                orig(self);
                // Only the peer with state authority rescales, so the timer is not rescaled a
                // second time elsewhere.
                int level = self != null && self.HasStateAuthority ? Level(self) : 0;
                // Level 0 is unaffected, and MaxLevel is handled by the FixedUpdateNetwork hook
                // instead of a delay.
                if (level <= 0 || level >= Sabotage.MaxLevel) return;
                // A timer with no remaining time counts as 0, which makes the replacement timer
                // expire at once.
                float remaining = self.ActivationTimer.RemainingTime(self.Runner) ?? 0f;
                // Worked values: an open arch at level 1 gets 0.7 and at level 2 gets 0.4 of its
                // time left, with a floor of 0.2; a closed arch waits 1.75× at level 1 and 2.5× at
                // level 2, so 40 s becomes 100 s.
                float factor = self.Active
                    ? Mathf.Max(0.2f, 1f - 0.3f * level)   // arche déjà ouverte : se ferme plus tôt
                    : 1f + 0.75f * level;                  // s'ouvre plus tard
                // The replacement timer starts from the current tick with the scaled remaining
                // time.
                self.ActivationTimer = Fusion.TickTimer.CreateFromSeconds(self.Runner, remaining * factor);
            };
            // Niveau 3 : jamais d'ouverture ; une arche ouverte se referme.
            On.Portal.FixedUpdateNetwork += (orig, self) =>
            {
                // At MaxLevel the original update is skipped entirely, so the portal's own timers
                // never advance on the authority peer.
                if (self != null && self.HasStateAuthority && Level(self) >= Sabotage.MaxLevel)
                {
                    // Only written when the portal is active, so the networked property is not set
                    // again every tick.
                    if (self.Active) self.Active = false;
                    return;
                }
                orig(self);
            };

            // ---- Feux de camp étouffés : moins de loot autour ---------------------------------------
            On.GameManager.UpdateLoot += (orig, self, reset) =>
            {
                // The game's refill runs first; the removal pass below only thins what it
                // produced.
                orig(self, reset);
                SaboteurState s = State;
                // Only the server removes loot, and only with the role enabled and the state
                // spawned.
                if (self == null || self.Runner == null || !self.Runner.IsServer || !Enabled || s == null || !s.Object.IsValid) return;
                // Floor of 1 m, so a stored 0 still covers a small area.
                float radius = Mathf.Max(1f, _lootRadius.Value);
                // For example, 60 gives 0.6, so each available item within the radius has a 60%
                // chance to vanish.
                float removeChance = Mathf.Clamp01(_lootPercent.Value / 100f);
                int stolen = 0;
                // Each smothered fire makes its own pass. An item inside two smothered fires gets
                // two rolls, so at 60% it survives with 0.4 × 0.4 = 16%.
                for (int i = 0; i < Sabotage.FireCount; i++)
                {
                    // Fires that are still lit are skipped, so relighting restores full loot at
                    // the next refresh.
                    if (!s.FireOut(i)) continue;
                    Vector3 center = Sabotage.FireCenter(i);
                    // The scene is searched again for each fire; items already removed are no
                    // longer Available, so they are not counted twice. Only loot on the manager's
                    // current map is considered.
                    foreach (Loot loot in UnityEngine.Object.FindObjectsOfType<Loot>().Where(l => l.Available && l.GetMapID() == self.MapID))
                    {
                        if (Vector3.Distance(loot.transform.position, center) <= radius && UnityEngine.Random.value < removeChance)
                        {
                            loot.Available = false;
                            stolen++;
                        }
                    }
                }
                // Logs only when at least one item was removed.
                if (stolen > 0) Log.Info($"[Saboteur] Feux étouffés : {stolen} loot(s) en moins.");
            };
            // ---- Sabotage actif (touche d'interaction secondaire) -----
            // Actions distantes honorées par l'hôte : piéger une arche, étouffer ou raviver un feu,
            // déclencher les portails piégés.
            ActionRequests.Register(PortalAction, (p, i, _) => ServerDo(p, Sabotage.Kind.Portal, i));
            // The third handler argument is ignored; the sending player and the index go straight
            // to ServerDo, which decides whether to act.
            ActionRequests.Register(FireAction, (p, i, _) => ServerDo(p, Sabotage.Kind.Fire, i));
            ActionRequests.Register(RelightAction, (p, i, _) => ServerDo(p, Sabotage.Kind.Relight, i));
            ActionRequests.Register(TriggerAction, (p, i, _) => ServerDo(p, Sabotage.Kind.Trigger, i));
            // Other mods get the damaged-portal lookup, a position per index and the repair
            // routine, which is how plank repairs reach ServerRepair.
            RoleHooks.PublishPortals(DamagedPortalNear,
                index => Sabotage.PortalPosition(index),
                ServerRepair);

            // ---- Admin ---------------------------------------
            AdminCommands.Register("Saboteur", "Abîmer le portail visé", () => AdminPortal(1), () => Sabotage.LookedPortal() >= 0);
            // Each admin command is shown only while its predicate holds; AdminPortal(1) raises
            // the level one step, AdminPortal(3) clamps to MaxLevel and AdminPortal(0) repairs.
            AdminCommands.Register("Saboteur", "Portail visé hors service", () => AdminPortal(3), () => Sabotage.LookedPortal() >= 0);
            AdminCommands.Register("Saboteur", "Réparer le portail visé", () => AdminPortal(0), () => Sabotage.LookedPortal() >= 0);
            AdminCommands.Register("Saboteur", "Piéger le portail visé", () =>
            {
                int index = Sabotage.LookedPortal();
                // Arms directly on the state, bypassing CanDo and the MaxArmed limit.
                if (State != null && index >= 0) State.SetArmed(index, true);
            }, () => Sabotage.LookedPortal() >= 0);
            // TriggerArmed stores ReadyAt as a simulation time, so setting it to 0 puts the end of
            // the cooldown in the past.
            AdminCommands.Register("Saboteur", "Recharger le pouvoir", () => State.ReadyAt = 0f, () => State != null && State.Object != null && State.Object.IsValid && State.CooldownLeft > 0f);
            // Triggers with no player, so achievements are reported to null.
            AdminCommands.Register("Saboteur", "Déclencher les pièges", () => TriggerArmed(), () => State != null && State.Object != null && State.Object.IsValid && State.ArmedBits != 0);
            AdminCommands.Register("Saboteur", "Étouffer le feu visé", () => AdminFire(true), () => Sabotage.LookedFire() >= 0);
            AdminCommands.Register("Saboteur", "Raviver le feu visé", () => AdminFire(false), () => Sabotage.LookedFire() >= 0);
            // Resets every portal, trap and fire flag at once.
            AdminCommands.Register("Saboteur", "Tout remettre à neuf", () => State?.Clear(), () => State != null && State.Object != null && State.Object.IsValid);

            // Runs on entering pregame, so every new round starts with intact portals and lit
            // fires.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, ctx =>
            {
                // Every peer forgets its cached scene data, while only the server clears the
                // networked state.
                Sabotage.Forget();
                SaboteurState s = State;
                if (ctx.IsServer && s != null && s.Object != null && s.Object.IsValid) s.Clear();
            });
            // Texte d'aide du saboteur, après chaque visée du joueur.
            On.PlayerController.UpdateRayCast += (orig, self, target, distance) =>
            {
                // The game's raycast handling runs first, so the hint can override the interaction
                // text it set.
                orig(self, target, distance);
                ShowHint(self);
            };
            On.PlayerController.ClearRayCast += (orig, self) =>
            {
                orig(self);
                // Clearing the raycast also refreshes the hint, so the recharge text can appear
                // while nothing is targeted.
                ShowHint(self);
            };
        }

        // ---- Indication du saboteur ---------------------------------------------
        private static void ShowHint(PlayerController self)
        {
            // Only for the local player, and only when the game's own raycast found no
            // interactable and the player is not aiming, so the game's prompts take precedence.
            if (self == null || self != PlayerController.Local || self._targetObject != null || self.IsAiming) return;
            // The index is not needed for the hint text and is discarded.
            Sabotage.Kind kind = Sabotage.TargetOf(self, out _);
            if (kind == Sabotage.Kind.None)
            {
                // With no target, a recharging power shows {1} as the armed count and {2} as the
                // whole seconds left rounded up, so 12.3 s shows as 13.
                if (Sabotage.Recharging(self))   // pouvoir en recharge : affiche le temps restant
                    GameManager.Instance.gameUI.UpdateInteraction("SABOTEUR_UI_RECHARGE", RoleColor,
                        default(Managers.InputActionName), Sabotage.ArmedCount(State), Mathf.CeilToInt(State.CooldownLeft));
                return;
            }
            // Any kind other than Portal, Trigger or Fire falls through to the relight text.
            string key = kind == Sabotage.Kind.Portal ? "SABOTEUR_UI_PORTAL"
                : kind == Sabotage.Kind.Trigger ? "SABOTEUR_UI_TRIGGER"
                : kind == Sabotage.Kind.Fire ? "SABOTEUR_UI_FIRE" : "SABOTEUR_UI_RELIGHT";
            Color color = kind == Sabotage.Kind.Relight ? new Color(1f, 0.7f, 0.35f) : RoleColor;
            // Only the trigger text has a {1} placeholder, filled with the current armed count.
            var extra = kind == Sabotage.Kind.Trigger ? new object[] { Sabotage.ArmedCount(State) } : Array.Empty<object>();
            GameManager.Instance.gameUI.UpdateInteraction(key, color, Managers.InputActionName.Interact2, extra);
        }

        /// <summary>Demande client : action distante honorée par l'hôte.</summary>
        internal static void RequestAction(Sabotage.Kind kind, int index)
        {
            // Nothing is sent when there is no local player.
            PlayerController pc = PlayerController.Local;
            if (pc == null) return;
            // Any kind other than Fire, Relight or Trigger is sent as a portal action.
            string action = kind == Sabotage.Kind.Fire ? FireAction : kind == Sabotage.Kind.Relight ? RelightAction
                : kind == Sabotage.Kind.Trigger ? TriggerAction : PortalAction;
            // The host handles the request through the handlers registered in InstallSabotage.
            ActionRequests.Request(action, pc, index);
        }

        // ---- Actions honorées par l'hôte ---------------------------------------
        private static void ServerDo(PlayerController player, Sabotage.Kind kind, int index)
        {
            SaboteurState s = State;
            // CanDo is the single gate for every kind; on rejection nothing changes and nothing is
            // logged.
            if (!Sabotage.CanDo(player, kind, index)) return;
            switch (kind)
            {
                case Sabotage.Kind.Portal:
                    // Arming only sets a hidden flag; damage is applied later, when TriggerArmed
                    // runs.
                    s.SetArmed(index, true);
                    Achievements.ReportTo(player, "inc", "sab_traps", 1);
                    // Logs use index + 1, so portal 0 appears as #1.
                    Log.Info($"[Saboteur] Portail #{index + 1} piégé (en attente de déclenchement).");
                    break;
                case Sabotage.Kind.Trigger:
                    // The index is ignored: every armed portal is triggered, and the player
                    // receives the achievements.
                    TriggerArmed(player);
                    break;
                case Sabotage.Kind.Fire:
                    // The loot reduction applies at the next UpdateLoot call, not immediately.
                    s.SetFireOut(index, true);
                    Achievements.ReportTo(player, "inc", "fires_smothered", 1);
                    Achievements.ReportTo(player, "inc", "game.fires_smothered", 1);
                    Log.Info($"[Saboteur] Feu de camp #{index + 1} étouffé.");
                    break;
                case Sabotage.Kind.Relight:
                    // Clearing the flag means the next loot refresh skips this fire.
                    s.SetFireOut(index, false);
                    Achievements.ReportTo(player, "inc", "fires_relit", 1);
                    Log.Info($"[Saboteur] Feu de camp #{index + 1} ravivé par {player.PlayerData.Username}.");
                    break;
            }
        }

        /// <summary>Déclenche les portails piégés : chacun s'abîme d'un cran (jusqu'à
        /// hors service) ; pièges levés ; recharge commune. Appelé par pression ou par l'admin.</summary>
        private static void TriggerArmed(PlayerController by = null)
        {
            SaboteurState s = State;
            // Stops if the state is missing or not spawned, so no cooldown starts.
            if (s == null || !s.Object.IsValid) return;
            int triggered = 0;
            // Every portal slot up to MaxPortals is checked, whether or not a portal exists in the
            // scene for it.
            for (int i = 0; i < SaboteurState.MaxPortals; i++)
            {
                if (!s.Armed(i)) continue;
                // The trap is used up as it fires, so the portal must be armed again before it can
                // take more damage.
                s.SetArmed(i, false);
                // Raises the level by one and caps it at MaxLevel, so a portal already at the cap
                // stays there but still counts as triggered.
                int level = Mathf.Min(Sabotage.MaxLevel, s.PortalLevel(i) + 1);
                s.SetPortalLevel(i, level);
                triggered++;
                Achievements.ReportTo(by, "inc", "portals_damaged", 1);
                if (level >= Sabotage.MaxLevel) Achievements.ReportTo(by, "inc", "game.portals_broken", 1);
            }
            // The shared cooldown starts only if at least one trap fired; a negative config value
            // counts as 0.
            if (triggered > 0 && s.Runner != null) s.ReadyAt = s.Runner.SimulationTime + Mathf.Max(0, _cooldown.Value);
            // Logged even when nothing was triggered.
            Log.Info($"[Saboteur] Sabotages déclenchés : {triggered} portail(s) abîmé(s) ; recharge {_cooldown.Value} s.");
        }

        /// <summary>
        /// Value 0 repairs, 1 raises one step, and any other value is clamped into 0..MaxLevel.
        /// </summary>
        private static void AdminPortal(int value)
        {
            SaboteurState s = State;
            int index = Sabotage.LookedPortal();
            if (s == null || !s.Object.IsValid || index < 0) return;
            // Repair goes through ServerRepair so the arch is reset as well.
            if (value == 0) { ServerRepair(index); return; }
            int level = value == 1 ? Mathf.Min(Sabotage.MaxLevel, s.PortalLevel(index) + 1) : Mathf.Clamp(value, 0, Sabotage.MaxLevel);
            s.SetPortalLevel(index, level);
            Log.Info($"[Saboteur] Admin : portail #{index + 1} au niveau {level}.");
        }

        private static void AdminFire(bool smother)
        {
            SaboteurState s = State;
            int index = Sabotage.LookedFire();
            if (s == null || !s.Object.IsValid || index < 0) return;
            // The same flag the loot hook reads, so the effect shows up at the next loot refresh.
            s.SetFireOut(index, smother);
            Log.Info($"[Saboteur] Admin : feu de camp #{index + 1}{(smother ? " étouffé." : " ravivé.")}");
        }

        // ---- Portails endommagés proches -----------------------------------
        // Le portail ENDOMMAGÉ le plus proche du joueur, à moins de 6 m à plat (index, -1 sinon).
        private static int DamagedPortalNear(PlayerController player)
        {
            // -1 means no damaged portal is near, which also covers a dead player, a disabled role
            // and a missing state.
            SaboteurState s = State;
            if (player == null || player.IsDead || !Enabled || s == null || !s.Object.IsValid) return -1;
            int best = -1;
            // Starts at 6 m, so only portals closer than 6 m can win; one at exactly 6 m is
            // excluded.
            float bestDist = 6f;
            var portals = Sabotage.Portals;
            // Bounded both by the scene list and by the state's slot count.
            for (int i = 0; i < portals.Count && i < SaboteurState.MaxPortals; i++)
            {
                if (portals[i] == null || s.PortalLevel(i) <= 0) continue;
                Vector3 d = portals[i].transform.position - player.transform.position;
                // Height is ignored, so a portal above or below the player counts by its ground
                // distance.
                d.y = 0f;
                // Strict comparison keeps the lower index when two portals are equally close.
                if (d.magnitude < bestDist) { bestDist = d.magnitude; best = i; }
            }
            return best;
        }

        /// <summary>Répare un portail : niveau remis à 0 et arche réinitialisée.</summary>
        private static void ServerRepair(int index)
        {
            SaboteurState s = State;
            if (s == null || !s.Object.IsValid) return;
            // The level is cleared before the bounds check on the scene list, and the armed flag
            // is left as it is, so a rigged portal stays rigged after repair.
            s.SetPortalLevel(index, 0);
            var portals = Sabotage.Portals;
            // The arch is reset only when the index matches a portal present in the scene.
            if (index >= 0 && index < portals.Count && portals[index] != null) portals[index].ResetPortal();
            Log.Info($"[Saboteur] Portail #{index + 1} réparé.");
        }
    }
}
