using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Commandes d'administration des mods, rangées par menu (« Partie », « Coffres »…), dans le
    /// menu Administration : <see cref="Key"/> l'ouvre et le ferme, pour l'hôte (et, en mode DEV,
    /// pour chacun : les outils privés). Une commande dont canRun renvoie faux est grisée. Registre
    /// par AppDomain.
    /// </summary>
    public static class AdminCommands
    {
        // [menu, libellé, action, canRun (Func<bool> ou null)]
        private const string CommandsKey = "lycans.mods.admin.commands";

        /// <summary>Touche du menu Administration.</summary>
        public const KeyCode Key = KeyCode.F10;

        /// <summary>Un même menu et libellé enregistré de nouveau remplace la commande.</summary>
        public static void Register(string menu, string label, Action action, Func<bool> canRun = null)
        {
            List<object[]> commands = Commands();
            object[] command = new object[] { menu, label, action, canRun };
            int existing = commands.FindIndex(c => (string)c[0] == menu && (string)c[1] == label);
            if (existing >= 0) commands[existing] = command;
            else commands.Add(command);
            AdminMenu.EnsureInstalled();
        }

        internal static List<object[]> Commands()
        {
            List<object[]> commands = AppDomain.CurrentDomain.GetData(CommandsKey) as List<object[]>;
            if (commands == null)
            {
                commands = new List<object[]>();
                AppDomain.CurrentDomain.SetData(CommandsKey, commands);
            }
            return commands;
        }

        /// <summary>canRun absent ou vrai ; une condition en erreur grise la commande.</summary>
        internal static bool CanRun(object[] command)
        {
            Func<bool> canRun = command[3] as Func<bool>;
            if (canRun == null) return true;
            try { return canRun(); }
            catch (Exception) { return false; }
        }

        internal static void Run(object[] command)
        {
            // La condition est relue au clic : elle a pu changer depuis l'affichage.
            if (!CanRun(command)) return;
            Log.Info("[Admin] " + command[0] + " → " + command[1]);
            try { ((Action)command[2])(); }
            catch (Exception e) { Log.Error("[Admin] « " + command[0] + " / " + command[1] + " » en erreur : " + e); }
        }
    }

    /// <summary>Le menu Administration (IMGUI), installé une seule fois.</summary>
    internal sealed class AdminMenu : MonoBehaviour
    {
        private static AdminMenu _instance;
        private bool _open;
        private Vector2 _scroll;

        internal static void EnsureInstalled()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("LycansAdminMenu");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AdminMenu>();
        }

        /// <summary>L'hôte de la partie ; en mode DEV, chacun.</summary>
        private static bool Allowed()
        {
            if (DevMode.Enabled) return true;
            GameManager game = GameManager.Instance;
            return game != null && game.Runner != null && game.Runner.IsServer;
        }

        private void Update()
        {
            if (Input.GetKeyDown(AdminCommands.Key) && (_open || Allowed())) Show(!_open);
            else if (_open && (Input.GetKeyDown(KeyCode.Escape) || !Allowed())) Show(false);
        }

        private void Show(bool open)
        {
            if (open == _open) return;
            _open = open;
            // Une demande de curseur par ouverture, rendue à la fermeture.
            if (open) CursorControl.Request();
            else CursorControl.Release();
        }

        private void OnDisable()
        {
            Show(false);
        }

        private void OnGUI()
        {
            if (!_open) return;
            float width = Mathf.Min(420f, Screen.width - 40f);
            GUILayout.BeginArea(new Rect(20f, 20f, width, Screen.height - 40f), "Administration", GUI.skin.window);
            _scroll = GUILayout.BeginScrollView(_scroll);
            // Menus dans l'ordre alphabétique, commandes dans l'ordre d'enregistrement.
            foreach (IGrouping<string, object[]> menu in AdminCommands.Commands().ToList()
                .GroupBy(c => (string)c[0]).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                GUILayout.Label(menu.Key);
                foreach (object[] command in menu)
                {
                    bool enabled = GUI.enabled;
                    GUI.enabled = AdminCommands.CanRun(command);
                    if (GUILayout.Button((string)command[1])) AdminCommands.Run(command);
                    GUI.enabled = enabled;
                }
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button(Translations.Text("Fermer", "Close"))) Show(false);
            GUILayout.EndArea();
        }
    }
}
