/*
 * The chameleon potion gives its drinker, for the effect's duration, the color of another living
 * player, and the plugin registers that effect with its settings. On the state authority, applying
 * picks at random one color held by another living player that differs from the drinker's own,
 * then records the drinker in Disguised. Removal touches colors only for a player found in that
 * record. The effect is offered only while enabled and while PlayerColors reports it is available.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;

namespace LycansMod.CameleonPotion
{
	using LycansMods.Shared;

	public sealed class CameleonEffect : CustomEffect
	{
		/// <summary>
		/// Player indexes currently disguised; only membership matters. It is static, so every
		/// effect instance shares it.
		/// </summary>
		static readonly Dictionary<int, bool> Disguised = new Dictionary<int, bool>();

		protected override string TranslateKey => "DUCK_EFFECT_CAMELEON";

		protected override Color EffectColor => new Color(0.42f, 0.78f, 0.35f);

		protected override EffectType Kind => EffectType.Neutral;

		protected override float DefaultDuration => 15f;

		public override void ApplyEffectToPlayerSpecific(PlayerRef target)
		{
			var player = PlayerRegistry.GetPlayer(target);
			if (!HasStateAuthority || player == null)
				return;
			
			int own = PlayerColors.Get(player);
			var others = new List<int>();
			PlayerRegistry.ForEach(delegate(PlayerController p)
			{
				int idx = PlayerColors.Get(p);
				// Collects distinct colors that are not the drinker's own, skipping dead players.
				// For example, with own color 2 and others holding 2, 5, 5 and 7, the list is [5,
				// 7].
				if (p != null && p != player && !p.IsDead && idx != own && !others.Contains(idx))
					others.Add(idx);
			});
			
			// With no other color to take, the drinker is left as is and is not recorded, so the
			// later removal does nothing.
			if (others.Count == 0)
				return;

			PlayerColors.Set(player, others[UnityEngine.Random.Range(0, others.Count)]);
			
			Disguised[player.Index] = true;
		}

		public override void RemoveEffectFromPlayerSpecific(PlayerRef target)
		{
			var player = PlayerRegistry.GetPlayer(target);
			// Remove returns false for a player who was never disguised, so that player's color is
			// left alone.
			if (!HasStateAuthority || player == null || !Disguised.Remove(player.Index))
				return;
			
			PlayerColors.Set(player, -1);
		}
	}

	[BepInPlugin(Guid, Name, Version)]
	public class Plugin : BaseUnityPlugin
	{
		public const string Guid = "lycans.potion.cameleon";

		public const string Name = "Lycans Potion Cameleon";

		public const string Version = "1.0.2";

		public const string Status = "stable";

		ConfigEntry<bool> _enabled;

		ConfigEntry<int> _duration;

		void Awake()
		{
			Log.Use(Logger);
			if (!DevMode.Guard(this, Name, Status))
				return;

			_enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut, comme dans l'ancien modpack.");
			_duration = Config.Bind("Général", "DureeSecondes", 15, "");

			Translations.Add("DUCK_EFFECT_CAMELEON", "Caméléon", "Chameleon", "Chamäleon", "Camaleón", "Bukalemun", "Camaleonte");
			ModRegistry.Register(Guid, new[] { "potion:cameleon" });

			ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
				.Chapter("potions", "Le buveur change de couleur.")
				.Wiki("<b>Potion</b> · neutre\nLe buveur <b>prend la couleur d'un autre joueur</b> pendant la durée de l'effet. Parfait pour semer le doute… ou se faire accuser à tort.\nRequiert le mod Couleurs.", null, null, null, null, null)
				.AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120, null);
			ModConfigPanel.EnsureInstalled();

			// The lambdas read the settings' current values when they are called, so changes made
			// in the panel after startup are seen.
			CustomEffects.Define("CameleonEffect", typeof(CameleonEffect),
				() => _enabled.Value && PlayerColors.IsAvailable,
				() => _duration.Value,
				null);

			Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
		}
	}

	public static class MyPluginInfo
	{
		public const string PLUGIN_GUID = "LycansMod.CameleonPotion";

		public const string PLUGIN_NAME = "LycansMod.CameleonPotion";

		public const string PLUGIN_VERSION = "1.0.0";
	}
}
