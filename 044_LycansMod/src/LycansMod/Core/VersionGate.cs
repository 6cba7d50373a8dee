/*
 * Requires identical lycans.* mod versions between host and clients, using ActionRequests as a
 * byte channel. When a client's local player first becomes valid, Update queues its serialized mod
 * list, which SendText packs into 6-byte chunks carried in an int and a Vector3. Update then sends
 * at most 40 queued chunks per frame. Receive reassembles chunks per sender, kind and id, then
 * calls OnList on the host or OnVerdict on the target. The host broadcasts the differences and
 * kicks after KickDelay, and also kicks players who stay silent past SilentTimeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Blocage des versions différentes avec l'hôte : chacun envoie sa liste de mods (id=version=nom) par
    /// rafales sur une ActionRequest, l'hôte compare et répond par la même voie ; un client qui reçoit un
    /// verdict de refus est déconnecté en affichant les différences. « Différent » = qu'un client n'a pas un
    /// lycans.* de l'hôte (exceptés les outils de dev / maintenance absents chez certains joueurs), n'a pas la
    /// version exacte de l'hôte ou a un lycans.* que l'hôte n'a pas. Un client sans mod obridex n'envoie
    /// rien : après SilentTimeout de silence, l'hôte le déconnecte aussi.
    /// </summary>
    internal sealed class VersionGate : MonoBehaviour
    {
        /// <summary>
        /// Both action names share one chunked transport; Receive tells them apart through the
        /// verdict flag passed by each registered handler.
        /// </summary>
        private const string ListAction = "core.modlist";
        private const string VerdictAction = "core.modverdict";
        private const float KickDelay = 3f;            // le temps de lire le verdict avant la déconnexion
        private const float SilentTimeout = 20f;       // hôte à jour, invité muet → pas de mods

        /// <summary>Outils de dev / maintenance : leur absence ou leur version ne bloque pas.</summary>
        private static readonly HashSet<string> Ignored = new HashSet<string>
        {
            "lycans.debug", "lycans.map-tools", "lycans.skin-calibration", "lycans.freezetime",
            "lycans.barricade.editor", "lycans.weather.editor", "lycans.demon-car-tuner", "lycans.customcode",
        };

        private static VersionGate _instance;
        /// <summary>
        /// Each callback is read every time it is needed: _enabled gates verdicts and kicks, and
        /// _kickSilent gates the silent-client timeout.
        /// </summary>
        private static Func<bool> _enabled = () => true;
        private static Func<bool> _kickSilent = () => true;

        public static void Install(Func<bool> enabled, Func<bool> kickSilent)
        {
            _enabled = enabled;
            _kickSilent = kickSilent;
            var go = new GameObject("LycansVersionGate");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<VersionGate>();
            // Both handlers route to the single instance, and each lambda reads _instance only
            // when it is invoked.
            ActionRequests.Register(ListAction, (target, v, pos) => _instance.Receive(target, v, pos, false));
            ActionRequests.Register(VerdictAction, (target, v, pos) => _instance.Receive(target, v, pos, true));
        }

        /// <summary>Mods chargés du client local : id → (nom affiché, version), hors outils.</summary>
        private static Dictionary<string, KeyValuePair<string, string>> LocalMods()
        {
            var result = new Dictionary<string, KeyValuePair<string, string>>();
            foreach (var kv in Chainloader.PluginInfos)
            {
                string id = kv.Key;
                // Only ids with the ordinal "lycans." prefix count, minus the ignored tools, so no
                // other plugin affects the verdict.
                if (!id.StartsWith("lycans.", StringComparison.Ordinal) || Ignored.Contains(id)) continue;
                // A plugin whose instance exists but is disabled is skipped; one whose Instance is
                // null is still listed.
                if (kv.Value.Instance != null && !kv.Value.Instance.enabled) continue;   // non chargé
                // Each value pair holds (display name, version string).
                result[id] = new KeyValuePair<string, string>(kv.Value.Metadata.Name, kv.Value.Metadata.Version.ToString());
            }
            return result;
        }

        /// <summary>Une ligne par mod : id=version=nom (le nom peut contenir des « = », d'où le Split à 3).</summary>
        private static string Serialize(Dictionary<string, KeyValuePair<string, string>> mods) =>
            string.Join("\n", mods.OrderBy(m => m.Key, StringComparer.Ordinal).Select(m => m.Key + "=" + m.Value.Value + "=" + m.Value.Key));

        private static Dictionary<string, KeyValuePair<string, string>> Parse(string text)
        {
            var result = new Dictionary<string, KeyValuePair<string, string>>();
            foreach (string line in text.Split('\n'))
            {
                // A split limit of 3 keeps any '=' inside the name: "lycans.x=1.0=A=B" gives id
                // lycans.x, version 1.0 and name A=B. Lines with fewer than two '=' signs,
                // including the one from empty text, are dropped.
                string[] parts = line.Split(new[] { '=' }, 3);
                // Stored back as (name, version), the same shape LocalMods produces, so Compare
                // accepts either source.
                if (parts.Length == 3) result[parts[0]] = new KeyValuePair<string, string>(parts[2], parts[1]);
            }
            return result;
        }

        /// <summary>Différences : mod manquant chez le client, version différente de celle de l'hôte, ou mod en trop chez le client.</summary>
        private static List<string> Compare(Dictionary<string, KeyValuePair<string, string>> host, Dictionary<string, KeyValuePair<string, string>> client)
        {
            var diffs = new List<string>();
            // Host entries are ordered by display name so the messages come out in a stable order.
            foreach (var h in host.OrderBy(x => x.Value.Key))
            {
                if (!client.TryGetValue(h.Key, out var c)) diffs.Add(Translations.Text(h.Value.Key + " " + h.Value.Value + " → absent chez toi", h.Value.Key + " " + h.Value.Value + " → missing on your side"));
                else if (c.Value != h.Value.Value)
                {
                    // If both strings parse as System.Version, they are compared numerically, so
                    // 1.10 is newer than 1.9. Otherwise ordinal string order decides, and there
                    // "1.10" sorts before "1.9".
                    bool older = !(Version.TryParse(c.Value, out var vc) && Version.TryParse(h.Value.Value, out var vh)) ? string.CompareOrdinal(c.Value, h.Value.Value) < 0 : vc < vh;
                    // The version shown first is the client's, with the host's version in
                    // parentheses.
                    diffs.Add(h.Value.Key + " " + c.Value + " → " + (older ? "Outdated" : "Newer") + Translations.Text(" (hôte : ", " (host: ") + h.Value.Value + ")");
                }
            }
            // Extras are client ids the host lacks, again ordered by display name.
            foreach (var c in client.Where(x => !host.ContainsKey(x.Key)).OrderBy(x => x.Value.Key))
                diffs.Add(Translations.Text(c.Value.Key + " " + c.Value.Value + " → en trop (l'hôte ne l'a pas)", c.Value.Key + " " + c.Value.Value + " → extra (the host doesn't have it)"));
            return diffs;
        }

        /// <summary>
        /// Closures queued by SendText and run from Update, at most 40 per frame.
        /// </summary>
        private readonly Queue<Action> _outbox = new Queue<Action>();
        /// <summary>
        /// Partial messages keyed by sender index, verdict flag and message id; each array slot
        /// holds one 6-byte chunk.
        /// </summary>
        private readonly Dictionary<long, byte[][]> _inbox = new Dictionary<long, byte[][]>();
        /// <summary>
        /// The runner the local list was last sent for; comparing it with the current runner limits
        /// the send to once per session.
        /// </summary>
        private Fusion.NetworkRunner _sentFor;
        /// <summary>
        /// A non-null refusal text makes OnGUI draw the refusal screen.
        /// </summary>
        private string _refusal;
        private Vector2 _scroll;

        /// <summary>Envoi en rafales : id du message sur 8 bits, index du paquet puis total sur 12 bits chacun,
        /// 6 octets de texte par paquet (2 octets par composante de la position).</summary>
        private void SendText(string action, PlayerController actor, string text, bool broadcast)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // The chunk count rounds up: 20 bytes gives (20+5)/6 = 4 chunks, the last padded with
            // two zero bytes. Empty text still sends one chunk.
            int total = Math.Max(1, (bytes.Length + 5) / 6);
            // Twelve bits hold at most 4095, which caps both the chunk index and the total.
            if (total > 4095) { Log.Warning("[VersionGate] Liste trop longue."); return; }
            // The exclusive upper bound gives ids from 1 to 254, chosen afresh for each message.
            int id = UnityEngine.Random.Range(1, 255);
            for (int k = 0; k < total; k++)
            {
                int k0 = k * 6;
                byte B(int j) => k0 + j < bytes.Length ? bytes[k0 + j] : (byte)0;
                // Each axis carries two bytes as an integer from 0 to 65535, a range that a float
                // represents exactly.
                Vector3 pos = new Vector3(B(0) | B(1) << 8, B(2) | B(3) << 8, B(4) | B(5) << 8);
                // The id sits in bits 24-31, the chunk index in bits 12-23 and the total in bits
                // 0-11. For example, id 7 with chunk 2 of 5 gives 0x07002005.
                int value = (id << 24) | (k << 12) | total;
                // Verdicts are broadcast and lists go through Request; in both cases the actor is
                // the player the message is about.
                _outbox.Enqueue(() => { if (broadcast) ActionRequests.Broadcast(action, actor, value, pos); else ActionRequests.Request(action, actor, value, pos); });
            }
        }

        private void Receive(PlayerController actor, int value, Vector3 pos, bool verdict)
        {
            if (actor == null) return;
            // The & 0xFF mask removes the sign extension that appears when the id is 128 or more
            // and the packed int is negative.
            int id = (value >> 24) & 0xFF, index = (value >> 12) & 0xFFF, total = value & 0xFFF;
            // Malformed headers are rejected before any buffer is allocated.
            if (total == 0 || index >= total) return;
            // The actor index sits at bit 40, the verdict flag at bit 32 and the id in the low
            // bits, so a list and a verdict about the same player never share a buffer.
            long key = ((long)actor.Index << 40) | ((verdict ? 1L : 0L) << 32) | (uint)id;
            // A different total under the same key is taken as a new message, so the buffer is
            // replaced and any earlier chunks are dropped.
            if (!_inbox.TryGetValue(key, out var parts) || parts.Length != total) _inbox[key] = parts = new byte[total][];
            // Rounding recovers the exact integers, and only the low 16 bits of each are kept.
            int x = Mathf.RoundToInt(pos.x), y = Mathf.RoundToInt(pos.y), z = Mathf.RoundToInt(pos.z);
            parts[index] = new[] { (byte)x, (byte)(x >> 8), (byte)y, (byte)(y >> 8), (byte)z, (byte)(z >> 8) };
            // Processing waits until every chunk has arrived; a repeated chunk simply overwrites
            // its own slot.
            if (parts.Any(p => p == null)) return;
            _inbox.Remove(key);
            // The zero padding from the last chunk is trimmed after decoding.
            string text = Encoding.UTF8.GetString(parts.SelectMany(p => p).ToArray()).TrimEnd('\0');
            if (verdict) OnVerdict(actor, text);
            else OnList(actor, text);
        }

        /// <summary>Hôte : comparaison, verdict renvoyé à tout le monde (un seul ticket) puis déconnexion du fautif.</summary>
        private void OnList(PlayerController client, string text)
        {
            var runner = GameManager.Instance != null ? GameManager.Instance.Runner : null;
            // Only the host handles lists, and it ignores any list about its own player.
            if (runner == null || !runner.IsServer || client == PlayerController.Local) return;
            // Claim runs before the player is marked checked, so a reused index starts clean
            // instead of inheriting the previous occupant's state.
            if (client.Object != null) Claim(client);
            _checked.Add(client.Index);
            // The host's own list is passed as the first argument, so "missing" and "extra" are
            // worded from the client's point of view.
            var diffs = Compare(LocalMods(), Parse(text));
            if (diffs.Count == 0) { Log.Info("[VersionGate] " + client.PlayerData.Username + " : mêmes mods et mêmes versions."); return; }
            Log.Warning("[VersionGate] " + client.PlayerData.Username + " refusé (" + diffs.Count + " différence(s)) : " + string.Join(" ; ", diffs));
            // With the gate disabled, the differences are only logged.
            if (!_enabled()) return;
            // The verdict is broadcast with the client as actor; each peer's OnVerdict keeps it
            // only if that actor is its local player.
            SendText(VerdictAction, client, string.Join("\n", diffs), true);
            // Update performs the kick once this time has passed.
            _kickAt[client.Index] = Time.unscaledTime + KickDelay;
        }

        private void Update()
        {
            // The outbox is drained before the runner check, so it empties even when no runner is
            // running.
            for (int i = 0; i < 40 && _outbox.Count > 0; i++) _outbox.Dequeue()();
            var runner = GameManager.Instance != null ? GameManager.Instance.Runner : null;
            // Without a running runner, all per-session state is reset, so the next session sends
            // the list again and tracks players from scratch.
            if (runner == null || !runner.IsRunning) { _seen.Clear(); _checked.Clear(); _kickAt.Clear(); _owner.Clear(); _sentFor = null; return; }

            var local = PlayerController.Local;
            if (!runner.IsServer && _sentFor != runner && local != null && local.Object != null && local.Object.IsValid)
            {
                _sentFor = runner;   // une fois par partie, dès que le joueur local est valide
                SendText(ListAction, local, Serialize(LocalMods()), false);
            }
            if (!runner.IsServer || !_enabled()) return;

            float now = Time.unscaledTime;
            // Due indices are copied into a list first so that entries can be removed from _kickAt
            // while they are processed.
            foreach (int index in _kickAt.Where(k => now >= k.Value).Select(k => k.Key).ToList())
            {
                _kickAt.Remove(index);
                Kick(runner, index, "versions différentes");
            }
            // The silent timeout runs only when both _enabled and _kickSilent return true.
            if (!_kickSilent() || PlayerRegistry.Instance == null) return;
            PlayerRegistry.ForEach(p =>
            {
                if (p == null || p == local || p.Object == null) return;
                Claim(p);
                // The first sighting of an index starts its SilentTimeout clock.
                if (!_seen.ContainsKey(p.Index)) _seen[p.Index] = now;
                // Players that are already checked (list received or already kicked) or that have
                // a kick pending are skipped. For example, a player first seen at t=100 who sends
                // no list is kicked on the first frame after t=120.
                if (!_checked.Contains(p.Index) && now - _seen[p.Index] > SilentTimeout && !_kickAt.ContainsKey(p.Index))
                {
                    // Marking the player as checked makes the kick happen once.
                    _checked.Add(p.Index);
                    Log.Warning("[VersionGate] " + p.PlayerData.Username + " n'a envoyé aucune liste de mods (mods absents ?) : déconnecté.");
                    Kick(runner, p.Index, "aucun mod");
                }
            });
        }

        private static void Kick(Fusion.NetworkRunner runner, int index, string why)
        {
            // The player is looked up again by index, and one who is already gone is skipped
            // without a message.
            var victim = PlayerLookup.ByIndex(index);
            if (victim == null || victim.Object == null) return;
            // The disconnect targets the player object's input authority, and a failure is logged
            // along with the reason.
            try { runner.Disconnect(victim.Object.InputAuthority); }
            catch (Exception e) { Log.Warning("[VersionGate] Déconnexion impossible (" + why + ") : " + e.Message); }
        }

        /// <summary>Client visé par le verdict : écran d'explication (fermable), avec la liste des différences.</summary>
        private void OnVerdict(PlayerController target, string text)
        {
            // Every peer receives the broadcast verdict, but only the targeted player stores it.
            if (target != PlayerController.Local) return;
            _refusal = text;
            Log.Warning("[VersionGate] Refusé par l'hôte : " + text.Replace("\n", " ; "));
        }

        private readonly Dictionary<int, float> _seen = new Dictionary<int, float>();
        private readonly HashSet<int> _checked = new HashSet<int>();
        private readonly Dictionary<int, float> _kickAt = new Dictionary<int, float>();
        private readonly Dictionary<int, PlayerController> _owner = new Dictionary<int, PlayerController>();
        private GUIStyle _title, _body;

        /// <summary>Un nouveau joueur sur un index déjà utilisé repart d'un état vierge.</summary>
        private void Claim(PlayerController p)
        {
            // The same controller on the same index keeps its state; a different controller means
            // the index was reused, so its seen time, checked flag and pending kick are cleared.
            if (_owner.TryGetValue(p.Index, out var o) && o == p) return;
            _owner[p.Index] = p;
            _seen.Remove(p.Index); _checked.Remove(p.Index); _kickAt.Remove(p.Index);
        }

        private void OnGUI()
        {
            if (_refusal == null) return;
            if (_title == null) _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
            if (_body == null) _body = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = true };
            // The panel is at most 760 by 520, centred, and keeps 20 px side margins and 40 px top
            // and bottom margins on small screens.
            float width = Mathf.Min(760f, Screen.width - 40f), height = Mathf.Min(520f, Screen.height - 80f);
            var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.45f, 0.06f, 0.05f, 0.97f);
            // The box is drawn twice, layering it over itself.
            GUI.Box(rect, ""); GUI.Box(rect, "");
            GUI.backgroundColor = oldBg;
            GUILayout.BeginArea(new Rect(rect.x + 18f, rect.y + 14f, rect.width - 36f, rect.height - 28f));
            GUILayout.Label(Translations.Text("CONNEXION REFUSÉE PAR L'HÔTE", "CONNECTION REFUSED BY THE HOST"), _title);
            GUILayout.Label(Translations.Text("Tes mods ne sont pas exactement les mêmes que ceux de l'hôte. Mets-les à jour (même version pour tous), puis reviens :", "Your mods are not exactly the same as the host's. Update them (same version for everyone), then come back:"), _body);
            GUILayout.Space(6f);
            // The difference list scrolls so that long lists stay inside the panel.
            _scroll = GUILayout.BeginScrollView(_scroll);
            foreach (var line in _refusal.Split('\n')) GUILayout.Label("• " + line, _body);
            GUILayout.EndScrollView();
            // OK only hides the screen; the disconnect is carried out by the host on its own side.
            if (GUILayout.Button("OK", GUILayout.Height(34f))) _refusal = null;
            GUILayout.EndArea();
        }
    }
}
