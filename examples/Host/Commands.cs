using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Plain typed commands, one a line, standing for what players do in the game. Each calls what the
    /// player's action calls in the game; none calls mod code directly.
    /// </summary>
    public static class Commands
    {
        public static readonly Dictionary<string, Action<string[]>> All = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
        {
            ["frames"] = a => Engine.Frames(a.Length > 0 ? int.Parse(a[0], CultureInfo.InvariantCulture) : 1),
            ["key"] = a => { Input.Press(Key(a[0])); Engine.Frame(); },
            ["hold"] = a => Input.HoldKey(Key(a[0]), a.Length < 2 || a[1] != "off"),
            ["click"] = a => { GUI.Click(string.Join(" ", a)); Engine.Frame(); },
            ["type"] = a => { Input.Type(string.Join(" ", a)); Engine.Frame(); },
            // The pointer moves to (x, y), pixels from the screen's top-left (a held button drags).
            ["mouse"] = a => { Input.mousePosition = new Vector3(float.Parse(a[0], CultureInfo.InvariantCulture), Screen.height - float.Parse(a[1], CultureInfo.InvariantCulture), 0f); Engine.Frame(); },
            // The player clicks into the on-screen text field of that control name (a uGUI field: its GameObject's name): it takes what is typed.
            ["focus"] = a => { GUI.FocusControl(UnityEngine.UI.HostClicks.Focus(a[0]) ? null : a[0]); Engine.Frame(); },
            ["screen"] = a =>
            {
                // What the local player sees at this frame, one line each: the last IMGUI pass's texts and buttons, the
                // active canvases' texts, then the game UI's interaction prompt (key and arguments), messages, role and spectated player.
                GameUI ui = GameManager.Instance.gameUI;
                string prompt = ui.Interaction == null ? "" : string.Join(" ", ui.InteractionArgs.Prepend(ui.Interaction));
                foreach (string line in GUI.Shown.Concat(GUI.Drawn).Concat(UnityEngine.UI.HostClicks.CanvasTexts()).Append(prompt)
                    .Concat(ui.Messages).Append(ui.roleText.text).Append(ui.spectatedUsername.text)
                    .Select(UnityEngine.UI.HostClicks.Plain).Where(l => l.Length > 0).Distinct())
                    Console.WriteLine(line);
            },
            ["create"] = a => { GameManager.Instance.gameUI.CreateGame(); Engine.Frame(); },
            ["settings"] = a => { if (a.Length > 0 && a[0] == "off") SettingsUI.Close(); else SettingsUI.Open(); Engine.Frame(); },
            ["state"] = a => { GameManager.State.Server_SetState((GameState.EGameState)Enum.Parse(typeof(GameState.EGameState), a[0], true)); Engine.Frame(); },
            ["kill"] = a => { Player(a[0]).Rpc_Kill(a.Length > 1 ? Player(a[1]).Ref : Fusion.PlayerRef.None); Engine.Frame(); },
            ["interact"] = a =>
            {
                // The player aims at the target (a player's name, or a scene object's name) and presses interact
                // (secondary with "secondary"): his machine's ray cast hands the target over, then the button acts.
                PlayerController actor = Player(a[0]);
                bool primary = a[a.Length - 1] != "secondary";
                GameObject target = Target(a.Skip(1).Take(a.Length - (primary ? 1 : 2)));
                actor.UpdateRayCast(target, Vector3.Distance(actor.transform.position, target.transform.position));
                // A remote player's ray cast runs on his own machine, which the stand-in lacks: he aims at the target.
                if (!actor.HasInputAuthority) actor._targetObject = target;
                actor.InteractInput(primary);
                Engine.Frame();
            },
            ["goto"] = a =>
            {
                // The player walks up to the target (a player, or a scene object by name) and stops 1 m before it, facing it.
                PlayerController walker = Player(a[0]);
                Vector3 at = Target(a.Skip(1)).transform.position, way = at - walker.transform.position;
                way = new Vector3(way.x, 0f, way.z).sqrMagnitude > 0f ? new Vector3(way.x, 0f, way.z).normalized : Vector3.forward;
                walker.CharacterMovementHandler.TeleportData = new NetworkTeleportData(at - way, Quaternion.LookRotation(way), true);
                Engine.Frame();
            },
            ["look"] = a =>
            {
                // The local player moves the mouse for one frame so that his view points at the target (a player, or a
                // scene object by name; or a heading and pitch in degrees, "look 0 -80" being the sky to the north): the
                // game's input hands the mouse's move to the camera, then the mouse stops.
                LocalCameraHandler view = PlayerController.Local.LocalCameraHandler;
                float heading = 0f, down = 0f;
                bool angles = a.Length == 2 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out heading)
                    && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out down);
                Vector3 now = view.LocalCamera.transform.forward, to = angles ? Quaternion.Euler(down, heading, 0f) * Vector3.forward
                    : (Target(a).transform.position - view.LocalCamera.transform.position).normalized;
                float yaw = Vector3.SignedAngle(new Vector3(now.x, 0f, now.z), new Vector3(to.x, 0f, to.z), Vector3.up);
                float pitch = (Mathf.Asin(to.y) - Mathf.Asin(now.y)) * Mathf.Rad2Deg, turn = view._rotationSpeed * Engine.FrameSeconds * Time.timeScale;
                view.SetViewInputVector(new Vector2(yaw / turn, pitch / turn));
                Engine.Frame();
                view.SetViewInputVector(Vector2.zero);
            },
            ["spectate"] = a =>
            {
                PlayerController watched = Player(a[0]);
                PlayerController.Local.LocalCameraHandler.PovPlayer = watched;
                GameManager.Instance.gameUI.UpdateSpectatedUsername(watched.PlayerData.Username.ToString(), watched.Role);
                Engine.Frame();
            },
            ["vote"] = a =>
            {
                if (a[1].Equals("skip", StringComparison.OrdinalIgnoreCase)) Player(a[0]).Rpc_SkipVote();
                else Player(a[0]).Rpc_VoteForPlayer(Player(a[1]).Ref);
                Engine.Frame();
            },
        };

        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>A player (by name or number) or a scene object (by name), from the command's words.</summary>
        private static GameObject Target(IEnumerable<string> words)
        {
            string name = string.Join(" ", words);
            return LycansGame.Player(name)?.gameObject ?? GameObject.Find(name) ?? throw new ArgumentException("pas de cible « " + name + " »");
        }

        /// <summary>A player by name or number (1 = the local player).</summary>
        private static PlayerController Player(string nameOrNumber)
            => LycansGame.Player(nameOrNumber) ?? throw new ArgumentException("pas de joueur « " + nameOrNumber + " »");

        /// <summary>Runs one line; false for "quit".</summary>
        public static bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words[0].Equals("quit", StringComparison.OrdinalIgnoreCase)) return false;
            if (!All.TryGetValue(words[0], out Action<string[]> command))
            {
                Console.WriteLine("? Commande inconnue : " + words[0] + " (" + string.Join(", ", All.Keys.OrderBy(k => k)) + ", quit)");
                return true;
            }
            try { command(words.Skip(1).ToArray()); }
            catch (Exception e) { Console.WriteLine("? " + line + " : " + e.Message); }
            return true;
        }
    }
}
