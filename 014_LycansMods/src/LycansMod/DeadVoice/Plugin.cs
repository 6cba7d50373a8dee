using System;
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.DeadVoice
{
    // Les morts peuvent couper les voix des vivants (chaque mort, touche J).
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.deadvoice";
        public const string Name = "Lycans Dead Voice";
        public const string Version = "1.0.3";
        public const string Status = "test";
        /// <summary>
        /// Voice group numbers: Ghost (1) is the dead players' channel, Living (2) the living
        /// players' channel; 0 means no group.
        /// </summary>
        private const byte Ghost = 1;
        private const byte Living = 2;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<KeyCode> _key;

        private bool _hearLiving;          // les morts entendent ou non les vivants (réglage du joueur mort)
        private bool _wasDead;
        private bool _listenLiving;        // on écoute le canal des vivants
        private bool _listenGhost;         // on écoute celui des morts
        /// <summary>
        /// Compared by reference each frame; a different transport object means a new session, so
        /// the cached join state is reset.
        /// </summary>
        private object _client;            // partie à laquelle ces états sont attachés
        private bool _lastDeadChannel;     // dernière valeur vue de local.IsDeadChannel (changement = transition vivant/mort)

        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true,
                "En mourant, les voix des vivants sont coupées (chaque mort peut les remettre avec sa touche).");
            _key = Config.Bind("Touches", "VoixDesVivants", KeyCode.J,
                "Mort : activer / couper les voix des vivants.");
            ModRegistry.Register(Guid, new string[] { "rule:deadvoice" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("rules", "Voix des vivants pour les morts : coupées en mourant, touche J pour les remettre.")
                .Wiki("<b>Règle</b> · chat vocal\nUne fois <b>mort</b>, tu choisis d'entendre ou non les <b>vivants</b> : touche <b>J</b> (activer / couper).\n" +
                    "• Activé : en mourant, les voix des vivants sont <b>coupées</b> (tu n'entends que les morts) ; désactivé : tu les entends au départ.\n" +
                    "• Les vivants, eux, n'entendent jamais les morts (comme dans le jeu).");
            ModConfigPanel.EnsureInstalled();
            // Exposes the toggle to other mods so the afterlife HUD can show and flip the same
            // _hearLiving value.
            DeadHooks.PublishVoice(() => _hearLiving, () => _hearLiving = !_hearLiving, () => _key.Value.ToString());
            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        // Canaux : un mort écoute le canal des morts, et celui des vivants seulement
        // s'il les a remis (touche) ; sinon on quitte le canal des vivants.
        private void Update()
        {
            VoiceManager voices = GameManager.VoiceManager;
            PlayerController local = PlayerController.Local;
            Photon.Voice.LoadBalancingTransport voiceClient = voices != null && voices.VoiceConn != null
                ? voices.VoiceConn.Client : null;
            // With no voice room or recorder, nothing is joined, so both cached flags drop to
            // false and the next room starts from scratch.
            if (voiceClient == null || !voiceClient.InRoom || voices.Rec == null)
            {
                _listenLiving = _listenGhost = false;
                _client = null;
                return;
            }
            if (!ReferenceEquals(voiceClient, _client))
            {
                _client = voiceClient;                 // nouvelle partie : l'état joint réel est de nouveau « aucun » (quit / reconnexion a tout jeté)
                _listenLiving = _listenGhost = false;
            }
            bool hasLocal = local != null && local.Object != null && local.Object.IsValid;
            bool inMatch = hasLocal
                && GameManager.LocalGameState != GameState.EGameState.Pregame; // ne couper (ni rejoindre le canal d'écoute) que dans une VRAIE partie
            bool dead = inMatch && local.IsDead;
            // Applied only on the alive-to-dead edge, so a key toggle made while dead is kept on
            // later frames.
            if (dead && !_wasDead) _hearLiving = !_enabled.Value;       // à la mort : règle configurée
            _wasDead = dead;
            // Ignored while a panel has the cursor, so typing J in a menu does not flip the
            // setting.
            if (dead && Input.GetKeyDown(_key.Value) && !CursorControl.AnyPanelOpen) _hearLiving = !_hearLiving;
            if (dead && !DeadHooks.AfterlifeOwnsHud)                     // hors au-delà : encart ici
                AbilityHud.Show("V", Translations.Text("Voix des vivants", "Voices of the living"),
                    (_hearLiving ? Translations.Text("Activées", "On") : Translations.Text("Coupées", "Off")) + " · " + _key.Value,
                    _hearLiving ? new Color(0.55f, 0.9f, 0.6f) : new Color(0.9f, 0.5f, 0.4f),
                    _hearLiving ? 1f : 0f, null, AbilityHud.Placement.BottomLeft);

            // Groupe d'émission : vivants sur le canal des vivants, morts sur celui des morts ;
            // hors partie, aucun, sauf pour un joueur mort déjà placé sur le canal des morts.
            byte interest = !inMatch ? (hasLocal && local.IsDead && local.IsDeadChannel ? Ghost : (byte)0)
                : dead ? Ghost : Living;
            // Written only on change to avoid resetting the recorder every frame.
            if (voices.Rec.InterestGroup != interest) voices.Rec.InterestGroup = interest;

            // Living players always hear the living; dead ones only after turning them back on;
            // outside a real game, nobody does.
            bool wantLiving = inMatch && (!dead || _hearLiving);              // entendre les vivants ou non
            bool wantGhost = dead;
            if (wantLiving != _listenLiving)
            {
                if (wantLiving) voices.JoinListenChannel(Living);
                else voices.ClearListenChannel(Living);
                _listenLiving = wantLiving;
            }

            bool isDeadChannel = hasLocal && local.IsDeadChannel;
            // Inverting _listenGhost guarantees the next check differs, so the dead channel is
            // joined or cleared again after the game moves the player.
            if (isDeadChannel != _lastDeadChannel)                                        // le jeu a changé de canal des morts : on force une nouvelle synchronisation
            {
                _lastDeadChannel = isDeadChannel;
                _listenGhost = !wantGhost;
            }
            if (wantGhost != _listenGhost)
            {
                if (wantGhost) voices.JoinListenChannel(Ghost);
                else if (!isDeadChannel) voices.ClearListenChannel(Ghost);                     // ne pas quitter le canal des morts tant que le jeu y place le joueur
                _listenGhost = wantGhost;
            }
        }
    }
}
