/*
 * Replicates the host's mod settings to the other players through a networked block of integers.
 * Each player gets their own settings back when the object despawns. Every half second, the peer
 * with state authority writes one enabled flag per non-info section and one raw value per field as
 * key/value pairs. On the same rhythm, the other peers read those pairs in Render and apply each
 * value that differs from theirs. They first save the value they had, and Despawned restores it.
 */
using System;
using System.Collections.Generic;
using LycansMods.Shared;
using Fusion;
using UnityEngine;

namespace LycansMod.Core
{
    // ---------------- Synchronisation des réglages MOD ----------------
    //
    // En partie à plusieurs, l'hôte publie ses valeurs, chaque joueur les
    // applique — et retrouve les siennes à la fin de la partie.
    [NetworkBehaviourWeaved(2 * MaxEntries + 1)]
    public sealed class ConfigSync : NetworkBehaviour
    {
        /// <summary>Une clé par réglage plus une par section, plafonnée pour ne pas
        /// peser sur chaque tick réseau.</summary>
        public const int MaxEntries = 512;

        /// <summary>
        /// Slot 0 holds the pair count. Pair i uses slot 1 + 2i for its key and slot 2 + 2i for its
        /// value, so pair 0 uses slots 1 and 2, and pair 511 uses slots 1023 and 1024, the last of
        /// the 2 × 512 + 1 weaved slots.
        /// </summary>
        [Networked] public unsafe int Count
        {
            get => NetworkedWeaving.GetInt(Ptr, 0);
            set => NetworkedWeaving.SetInt(Ptr, 0, value);
        }
        private unsafe int GetKey(int i) => NetworkedWeaving.GetInt(Ptr, 1 + 2 * i);
        private unsafe void SetKey(int i, int key) => NetworkedWeaving.SetInt(Ptr, 1 + 2 * i, key);
        private unsafe float GetValue(int i) => NetworkedWeaving.GetFloat(Ptr, 2 + 2 * i);
        private unsafe void SetValue(int i, float value) => NetworkedWeaving.SetFloat(Ptr, 2 + 2 * i, value);

        private float _nextUpdate;

        // Chez les clients, les valeurs locales d'avant l'écrasement par l'hôte.
        private int _loggedCount = -1;
        private readonly Dictionary<int, float> _ownValues = new Dictionary<int, float>();

        public override void FixedUpdateNetwork()
        {
            if (Object.HasStateAuthority && Due()) Publish();
        }

        public override void Render()
        {
            if (!Object.HasStateAuthority && Due()) Apply();
        }

        /// <summary>
        /// Allows one run per 0.5 s of unscaled time, so a paused time scale does not stop syncing.
        /// Since _nextUpdate starts at 0, the first call passes.
        /// </summary>
        private bool Due()
        {
            if (Time.unscaledTime < _nextUpdate) return false;
            _nextUpdate = Time.unscaledTime + 0.5f;
            return true;
        }

        private void Publish()
        {
            int n = 0;
            foreach (var section in ModConfigRegistry.Sections)
            {
                if (section.IsInfo) continue;
                Write(ref n, EnabledKey(section), section.GetEnabled() ? 1f : 0f);
                foreach (var field in section.Fields)
                    Write(ref n, FieldKey(section, field), field.GetRaw());
            }
            // Count is set after the pairs are written, so fewer settings just lower it, and stale
            // pairs beyond it are never read.
            Count = n;
            if (n != _loggedCount)
            {
                _loggedCount = n;
                Log.Info("[ConfigSync] " + n + " réglage(s) répliqué(s) (max " + MaxEntries + ").");
            }
        }

        private void Write(ref int n, int key, float value)
        {
            // Entries past the cap are dropped, and the warning is logged at most once every 60 s.
            if (n >= MaxEntries)
            {
                Log.Throttled("configsync.full", 60f,
                    "[ConfigSync] Plus de " + MaxEntries + " réglages : les suivants ne sont pas répliqués.");
                return;
            }
            SetKey(n, key);
            SetValue(n, value);
            n++;
        }

        private void Apply()
        {
            var values = new Dictionary<int, float>();
            // Count is clamped so reading never goes past the weaved slots. If a key repeats, its
            // last value wins.
            int count = Math.Min(Count, MaxEntries);
            for (int i = 0; i < count; i++) values[GetKey(i)] = GetValue(i);

            foreach (var section in ModConfigRegistry.Sections)
            {
                // Only a host flag that differs is applied, and a missing key leaves the local
                // section state untouched.
                if (values.TryGetValue(EnabledKey(section), out float enabled)
                    && (enabled != 0f) != section.GetEnabled())
                {
                    // The value is saved only once per key, so later host changes never replace
                    // the player's original value.
                    if (!_ownValues.ContainsKey(EnabledKey(section)))
                        _ownValues[EnabledKey(section)] = section.GetEnabled() ? 1f : 0f;
                    section.SetEnabled?.Invoke(enabled != 0f);
                    Log.Info("[ConfigSync] " + section.ModName + " : activé = " + (enabled != 0f) + " (hôte).");
                }
                foreach (var field in section.Fields)
                {
                    // Fields missing from the host data, or within 0.0001 of the local value, are
                    // skipped, so float round-off does not re-apply and log a value every half
                    // second.
                    if (!values.TryGetValue(FieldKey(section, field), out float value)
                        || Math.Abs(value - field.GetRaw()) < 0.0001f) continue;
                    if (!_ownValues.ContainsKey(FieldKey(section, field)))
                        _ownValues[FieldKey(section, field)] = field.GetRaw();
                    field.SetRaw(value);
                    Log.Info("[ConfigSync] " + section.ModName + " / " + field.Label + " = " + value + " (hôte).");
                }
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            // The state authority never saves anything, so it returns here. Clients write back
            // each saved flag and field, then clear the set for the next game.
            if (_ownValues.Count == 0) return;
            foreach (var section in ModConfigRegistry.Sections)
            {
                if (_ownValues.TryGetValue(EnabledKey(section), out float enabled))
                    section.SetEnabled?.Invoke(enabled != 0f);
                foreach (var field in section.Fields)
                    if (_ownValues.TryGetValue(FieldKey(section, field), out float value))
                        field.SetRaw(value);
            }
            Log.Info("[ConfigSync] " + _ownValues.Count + " réglage(s) personnel(s) rendu(s) après la partie.");
            _ownValues.Clear();
        }

        // Hachés d'après le nom du mod et du réglage : les pairs convergent sur ce
        // nombre.
        private static int EnabledKey(ModConfigSection section) =>
            ModProposals.Hash(section.ModName + "\0enabled");

        /// <summary>
        /// A zero character separates the mod name from the label inside the hashed string. Enabled
        /// keys use the same form with the fixed suffix "enabled".
        /// </summary>
        private static int FieldKey(ModConfigSection section, ModConfigField field) =>
            ModProposals.Hash(section.ModName + "\0" + field.Label);
    }
}
