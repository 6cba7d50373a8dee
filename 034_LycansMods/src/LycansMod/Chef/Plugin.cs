/*
 * Adds a "Chef" role to the game as a BepInEx plugin: at round start the server turns one random
 * plain villager into the Chef, who gains each edible loot's hunger a second time and can hand
 * part of his own hunger to a nearby living player. Awake binds the config, registers
 * translations, the config panel entry and every rule hook. Host config reaches all peers through
 * the networked ChefState, which Update keeps in sync on the state authority. Every check reads
 * the role and settings through IsChef and State, so nothing applies while no network carrier
 * exists.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Chef
{
	/// <summary>
	/// Reserves two network words; the offsets in the NetworkedWeaved attributes below (0 for
	/// Enabled, 1 for ShareAmount) must stay inside this count and must not overlap.
	/// </summary>
	[NetworkBehaviourWeaved(2)]
	public sealed class ChefState : NetworkBehaviour
	{
		[Networked]
		[NetworkedWeaved(0, 1)]
		public unsafe bool Enabled
		{
			get
			{
				return NetworkedWeaving.GetBool(Ptr, 0);
			}
			set
			{
				NetworkedWeaving.SetBool(Ptr, 0, value);
			}
		}

		[Networked]
		[NetworkedWeaved(1, 1)]
		public unsafe int ShareAmount
		{
			get
			{
				return NetworkedWeaving.GetInt(Ptr, 1);
			}
			set
			{
				NetworkedWeaving.SetInt(Ptr, 1, value);
			}
		}
	}

	[BepInPlugin("lycans.chef", "Lycans Chef", "1.0.5")]
	public class Plugin : BaseUnityPlugin
	{
		public const string Guid = "lycans.chef";

		public const string Name = "Lycans Chef";

		public const string Version = "1.0.5";

		public const string Status = "stable";

		private static readonly Color RoleColor = new Color(0.95f, 0.48f, 0.16f);

		private const int RoundStartPriority = 140;

		private const int LootPriority = 110;

		private const int InteractPriority = 50;

		private const int TargetPriority = 50;

		private const string ShareAction = "chef.share";

		private const int LadlePriority = 340;

		private static ConfigEntry<bool> _enabled;

		private static ConfigEntry<int> _shareAmount;

		private static ConfigEntry<bool> _ladle;

		private const int LadleMeetingPriority = 340;

		/// <summary>
		/// Looked up again on each access and null while the network hub has no carrier object, so
		/// callers must test it before use.
		/// </summary>
		private static ChefState State => ModNetworkHub.Carrier?.GetComponent<ChefState>();

		private void Awake()
		{
			Log.Use(Logger);
			if (!DevMode.Guard(this, "Lycans Chef", "stable"))
			{
				return;
			}
			// These entries are the host-side source of truth; other peers read the replicated
			// ChefState values instead.
			_enabled = Config.Bind<bool>("Général", "Active", true, "Activé par défaut, comme dans l'ancien modpack.");
			// The range limits the setting to 1..50; the panel slider below uses the same bounds.
			_shareAmount = Config.Bind<int>("Général", "EndurancePartagee", 5, new ConfigDescription("Endurance donnée à chaque partage.", new AcceptableValueRange<int>(1, 50), Array.Empty<object>()));
			_ladle = Config.Bind<bool>("Général", "LoucheChaqueManche", true, "Le Chef reçoit une louche à chaque manche (mod Spatula Item requis).");
			Translations.Add("ROLE_CHEF", "Chef", "Chef", "Koch", "Cocinero", "Aşçı", "Cuoco");
			Translations.Add("CHEF_UI_SHARE_STAMINA", "Partager stamina ({1})", "Share stamina ({1})", "Ausdauer teilen ({1})", "Compartir aguante ({1})", "Dayanıklılık paylaş ({1})", "Condividi resistenza ({1})");
			ModRegistry.Register("lycans.chef", new string[1] { "role:Chef" });
			ModConfigRegistry.RegisterMod("Lycans Chef", () => _enabled.Value, delegate(bool v)
			{
				_enabled.Value = v;
			}).Chapter("roles", "Un villageois devient le Chef : chaque butin le nourrit deux fois, et il peut donner de son endurance.")
				.ForRole("Chef")
				.Wiki("<b>Camp :</b> village · <b>Difficulté :</b> facile\nAu début de la partie, un villageois devient le <b>Chef</b>.\n• Chaque butin comestible qu'il ramasse le nourrit <b>deux fois</b>.\n• En visant un joueur proche (touche d'interaction), il peut lui <b>donner de son endurance</b>, y compris à un loup sans le savoir.\n• Il reçoit une <b>louche à chaque manche</b> s'il a les mains vides, comme les potions de l'alchimiste (mod Louche requis).\n<i>Attention :</i> ne t'épuise pas en nourrissant tout le monde.")
				.AddInt("Endurance partagée", () => _shareAmount.Value, delegate(int v)
				{
					_shareAmount.Value = v;
				}, 1, 50)
				.AddBool("Louche à chaque manche", () => _ladle.Value, delegate(bool v)
				{
					_ladle.Value = v;
				});
			ModConfigPanel.EnsureInstalled();
			ModNetworkHub.Register<ChefState>();
			ExtendedRoles.RegisterDisplay(ExtendedRole.Chef, "ROLE_CHEF", RoleColor, false);
			GameStateRules.OnRoundStartServer(RoundStartPriority, Name, AssignChef);
			GameStateRules.OnRoundStartServer(LadlePriority, Name, GiveLadles);
			// GiveLadles is hooked at both round start and meeting entry, with the server check
			// here, so the Chef can get a new ladle at each of these points while his hands are
			// empty.
			GameStateRules.AfterEnter(GameState.EGameState.Meeting, LadleMeetingPriority, Name, delegate(StateEnterContext ctx)
			{
				if (ctx.IsServer)
				{
					GiveLadles();
				}
			});
			// Runs after the game's loot handling and adds the loot's hunger again, clamped to
			// MaxHunger; for example 6 hunger from food with 7 already held and a max of 10 ends
			// at 10, not 13.
			LootRules.After(LootPriority, Name, delegate(LootCollectContext ctx)
			{
				PlayerController player = ctx.Player;
				if (IsChef(player) && ctx.Hunger > 0)
				{
					player.Hunger = Mathf.Clamp(player.Hunger + ctx.Hunger, 0f, GameManager.Instance.MaxHunger);
				}
			});
			InteractRules.Before(InteractPriority, Name, TryShare);
			// The request handler receives only the target's index, resolved back to a player
			// before DoShare validates it again.
			ActionRequests.Register("chef.share", delegate(PlayerController chef, int targetIndex, Vector3 _)
			{
				DoShare(chef, PlayerLookup.ByIndex(targetIndex));
			});
			// Shows the share prompt only while the target is in range and CanShare passes;
			// returning true claims the target for this rule.
			PlayerTargetRules.Offer(TargetPriority, Name, delegate(PlayerTargetContext ctx)
			{
				if (!ctx.InRange || !CanShare(ctx.Player, ctx.Target))
				{
					return false;
				}
				GameManager.Instance.gameUI.UpdateInteraction("CHEF_UI_SHARE_STAMINA", Color.white, Managers.InputActionName.Interact, new object[1] { State.ShareAmount });
				return true;
			});
			Logger.LogInfo($"{"Lycans Chef"} {"1.0.5"} chargé (actif={_enabled.Value}).");
		}

		/// <summary>
		/// On the peer with state authority, copies config into the networked state every frame, so
		/// edits made in the panel reach clients without a restart.
		/// </summary>
		private void Update()
		{
			ChefState state = State;
			if (!(state == null) && state.Object.HasStateAuthority)
			{
				state.Enabled = _enabled.Value;
				state.ShareAmount = _shareAmount.Value;
			}
		}

		/// <summary>
		/// Returns false when the mod is disabled, no carrier exists or the player is null, so the
		/// other checks can dereference State safely after calling it.
		/// </summary>
		private static bool IsChef(PlayerController player)
		{
			ChefState state = State;
			if (state != null && state.Enabled && player != null)
			{
				return ExtendedRoles.Get(player) == ExtendedRole.Chef;
			}
			return false;
		}

		private static void AssignChef()
		{
			// No Chef is picked while disabled or in battle royale mode.
			if (!_enabled.Value || GameManager.Instance.BattleRoyale)
			{
				return;
			}
			List<PlayerController> villagers = new List<PlayerController>();
			PlayerRegistry.ForEach(delegate(PlayerController p)
			{
				// Only players that are villagers in both the base game and the extended role
				// table qualify, so a player already given another extended role is never picked.
				if (p != null && p.Role == PlayerController.PlayerRole.Villager && ExtendedRoles.Get(p) == ExtendedRole.Villager)
				{
					villagers.Add(p);
				}
			});
			if (villagers.Count == 0)
			{
				Log.Info("[Chef] Aucun villageois disponible pour devenir Chef.");
				return;
			}
			// The int overload of Random.Range excludes the upper bound, so with 3 candidates the
			// index is 0, 1 or 2.
			PlayerController chef = villagers[UnityEngine.Random.Range(0, villagers.Count)];
			ExtendedRoles.Set(chef.Index, ExtendedRole.Chef);
			Log.Info("[Chef] Chef : " + $"{chef.PlayerData.Username}" + " (index " + chef.Index + ").");
		}

		private static void GiveLadles()
		{
			if (!_enabled.Value || !_ladle.Value)
			{
				return;
			}
			PlayerRegistry.ForEach(delegate(PlayerController p)
			{
				// Only a living Chef with empty hands gets an item; Spawn can return null, and
				// then nothing is claimed.
				if (IsChef(p) && !p.IsDead && !(p.Item != null))
				{
					Item item = CustomItems.Spawn("SpatulaItem", p.transform.position, p.transform.rotation);
					if (item != null)
					{
						item.Rpc_ClaimItem(p.Ref);
					}
				}
			});
		}

		private static bool CanShare(PlayerController chef, PlayerController target)
		{
			// IsChef is tested first, which guarantees State is non-null before ShareAmount is
			// read; a target already at MaxHunger is refused.
			if (IsChef(chef) && target != null && target != chef && !target.IsDead && State.ShareAmount > 0 && !(chef.Hunger <= 0f))
			{
				return target.Hunger < GameManager.Instance.MaxHunger;
			}
			return false;
		}

		private static void TryShare(InteractContext ctx)
		{
			PlayerController player = ctx.Player;
			// Marks the interaction handled on every peer where the checks pass, but only the peer
			// chosen by ShouldSendFrom sends the request, so one press yields at most one request.
			if (ctx.IsPrimary && GameManager.State.Current == GameState.EGameState.Play && CanShare(player, ctx.TargetPlayer))
			{
				ctx.Handled = true;
				if (ActionRequests.ShouldSendFrom(player))
				{
					ActionRequests.Request("chef.share", player, ctx.TargetPlayer.Index);
				}
			}
		}

		private static void DoShare(PlayerController chef, PlayerController target)
		{
			// The game state and CanShare are checked again because conditions may have changed
			// between the press and the request's arrival.
			if (GameManager.State.Current == GameState.EGameState.Play && CanShare(chef, target))
			{
				float maxHunger = GameManager.Instance.MaxHunger;
				// The amount is capped by the setting, by the chef keeping at least 1 hunger, and
				// by the target's missing hunger; with a setting of 5, chef at 3, target at 8 and
				// a max of 10 it gives min(5, 2, 2) = 2.
				float amount = Mathf.Min(State.ShareAmount, chef.Hunger - 1f, maxHunger - target.Hunger);
				if (!(amount <= 0f))
				{
					chef.Hunger = Mathf.Clamp(chef.Hunger - amount, 0f, maxHunger);
					target.Hunger = Mathf.Clamp(target.Hunger + amount, 0f, maxHunger);
					Log.Info("[Chef] " + chef.Index + " donne " + amount + " d'endurance à " + target.Index + ".");
				}
			}
		}
	}
	public static class MyPluginInfo
	{
		public const string PLUGIN_GUID = "LycansMod.Chef";

		public const string PLUGIN_NAME = "LycansMod.Chef";

		public const string PLUGIN_VERSION = "1.0.0";
	}
}
