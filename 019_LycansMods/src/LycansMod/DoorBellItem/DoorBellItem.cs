/*
 * Adds a one-use door bell item: the player uses it near a door to hang a bell there, and the host
 * rings it when anyone other than the owner opens that door. The item's trigger calls Attach,
 * which broadcasts the door's position; the attach handler resolves that position back to a door
 * with FindDoor, records the owner in Owners and builds a clickable bell in Visuals. Interacting
 * with that bell sends a remove request, and ServerRemove validates it on the host before
 * broadcasting a detach that clears both maps. Both maps are static, are shared by every handler,
 * and are emptied when the game enters Pregame.
 */
using System.Collections.Generic;
using BepInEx;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.DoorBellItem;

public sealed class DoorBellItem : Item
{
    public override void Spawned()
    {
        base.Spawned();
        // One charge combined with destroyWhenEmpty lets the item be used once, for a single
        // attach; the delays and animation time are set to zero.
        initialQuantity = 1;
        triggerDelay = 0f;
        resetDelay = 0f;
        animationDuration = 0f;
        destroyWhenEmpty = true;
        itemCollider = GetComponentInChildren<Collider>();
        // Renderers already assigned are kept, and a search of the children, inactive ones
        // included, runs only when none are set.
        if (meshRenderers == null || meshRenderers.Length == 0)
        {
            meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
        }
        sprite = Plugin.IconSprite;
        // Only the state authority writes the networked quantity.
        if (HasStateAuthority)
        {
            ItemQuantity = 1;
        }
    }

    public override bool CanUseItem()
    {
        PlayerController player = PlayerRegistry.GetPlayer(Owner);
        // Usable only in the Play state and with a door in reach; a missing player also yields
        // false, because NearestDoor returns null for it.
        return GameManager.LocalGameState == GameState.EGameState.Play && Plugin.NearestDoor(player) != null;
    }

    public override void ItemTriggered()
    {
        PlayerController player = PlayerRegistry.GetPlayer(Owner);
        // The door is looked up again at trigger time, since the player may have moved after
        // CanUseItem passed.
        Door door = Plugin.NearestDoor(player);
        // Only the state authority goes on, so the attach broadcast goes out once per use.
        if (player == null || door == null || !HasStateAuthority)
        {
            return;
        }
        Plugin.Attach(door, player);
    }

    public override void ItemCollected()
    {
    }

    public override void ItemCancelled()
    {
    }

    public override void AnimationStarted()
    {
    }

    public override void AnimationCancelled()
    {
    }

    public override void AnimationEnded()
    {
    }
}

/// <summary>Marks a clickable bell attached to a door.</summary>
internal sealed class DoorBellTag : MonoBehaviour
{
    /// <summary>
    /// Door the bell hangs on; the target and interact rules use it as the key into Owners.
    /// </summary>
    public Door Door;
}

[BepInPlugin("lycans.item.doorbell", "Lycans Door Bell Item", "1.0.1")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lycans.item.doorbell";
    public const string Name = "Lycans Door Bell Item";
    public const string Version = "1.0.1";
    public const string Status = "stable";
    /// <summary>
    /// Maps a door to its owner's player index; a door being present here is what marks it as
    /// belled.
    /// </summary>
    static readonly Dictionary<Door, int> Owners = new Dictionary<Door, int>();
    /// <summary>
    /// Maps a door to its bell object; the entry is absent when the bell is hidden by config.
    /// </summary>
    static readonly Dictionary<Door, GameObject> Visuals = new Dictionary<Door, GameObject>();
    const string AttachAction = "doorbell.attach";
    const string RingAction = "doorbell.ring";
    const string RemoveAction = "doorbell.remove";
    const string DetachAction = "doorbell.detach";
    const int InteractPriority = 68;
    const int ObjectTargetPriority = 68;
    const int PregamePriority = 111;
    /// <summary>
    /// Greatest horizontal distance used by NearestDoor, and greatest aim distance for the bell
    /// prompt.
    /// </summary>
    const float Reach = 2.5f;
    static BepInEx.Configuration.ConfigEntry<bool> _enabled;
    static BepInEx.Configuration.ConfigEntry<bool> _visible;
    private static Sprite _icon;

    public static Sprite IconSprite
    {
        // Builds the icon once, on first read, and caches it.
        get { return _icon != null ? _icon : (_icon = MakeIcon()); }
    }

    private void Awake()
    {
        LycansMods.Shared.Log.Use(Logger);
        // If the guard fails, Awake returns here, after the logger is set up but before anything
        // is bound or registered.
        if (!LycansMods.Shared.DevMode.Guard(this, Name, Status))
            return;
        // The item is disabled by default, and CustomItems.Define uses this value to gate it.
        _enabled = Config.Bind<bool>("Général", "Active", false, "Désactivé par défaut (nouvel objet).");

        _visible = Config.Bind<bool>("Général", "Visible", true, "La clochette se voit sur la porte.");
        LycansMods.Shared.AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
        LycansMods.Shared.Translations.Add("DOORBELL_UI_TAKE", "Retirer la clochette", "Take back the bell",
            "Glocke abnehmen", "Quitar la campanilla", "Zili geri al", "Togli il campanello");
        LycansMods.Shared.Translations.Add("DOORBELL_UI_SILENT", "Décrocher en silence", "Unhook silently",
            "Leise abhängen", "Descolgar en silencio", "Sessizce çıkar", "Sgancia in silenzio");
        LycansMods.Shared.Translations.Add("DOORBELL_UI_RIP", "Arracher la clochette", "Rip off the bell",
            "Glocke abreißen", "Arrancar la campanilla", "Zili kopar", "Strappa il campanello");
        LycansMods.Shared.ModRegistry.Register(Guid, "item:doorbell");
        LycansMods.Shared.ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
            .Chapter("items", "Une clochette à accrocher à une porte : elle te prévient quand on l'ouvre.")
            .Wiki("<b>Nouvel objet</b>\n" +
                  "La <b>Clochette de porte</b> : utilise-la <b>près d'une porte</b> pour l'y accrocher.\n" +
                  "• Quand quelqu'un d'autre <b>ouvre cette porte</b>, la clochette tinte : <b>tu l'entends où que tu sois</b>.\n" +
                  "• Les joueurs près de la porte l'entendent aussi : le visiteur sait qu'il s'est fait repérer.\n" +
                  "• En <b>visant la clochette</b> : son propriétaire la <b>récupère en main</b> " +
                  "(l'objet qu'il tenait tombe à ses pieds) ; un autre joueur l'<b>arrache</b> : elle se brise " +
                  "avec un bruit de casse, que son propriétaire entend où qu'il soit.\n" +
                  "• Une clochette par porte, jusqu'à la fin de la partie.")
            .AddBool("Clochette visible", () => _visible.Value, v => _visible.Value = v,
                "La clochette se voit sur la porte.");
        LycansMods.Shared.ModConfigPanel.EnsureInstalled();
        LycansMods.Shared.CustomItems.Define("DoorBellItem", typeof(DoorBellItem), BuildVisual, 1f,
            () => _enabled.Value);
        LycansMods.Shared.CustomItems.DefineInfo("DoorBellItem", () => IconSprite, "Clochette", "Door bell");
        // Action handlers receive the sender, an int mode and a position; doors are passed by
        // position and resolved again by FindDoor.
        LycansMods.Shared.ActionRequests.Register(AttachAction, (owner, _, position) => OnAttached(FindDoor(position), owner));
        LycansMods.Shared.ActionRequests.Register(RingAction, (owner, _, position) => OnRing(owner, position));
        LycansMods.Shared.GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority, Name, ctx => Clear());
        LycansMods.Shared.ActionRequests.Register(RemoveAction,
            (player, _, position) => ServerRemove(player, FindDoor(position)));
        LycansMods.Shared.ActionRequests.Register(DetachAction,
            (owner, mode, position) => OnDetached(FindDoor(position), owner, mode == 1));
        LycansMods.Shared.ObjectTargetRules.Offer(ObjectTargetPriority, Name, ctx =>
        {
            DoorBellTag tag = ctx.Target != null ? ctx.Target.GetComponent<DoorBellTag>() : null;
            // The prompt appears only for a bell whose door is still in Owners and which is within
            // Reach of the aim.
            if (tag == null || tag.Door == null || !Owners.TryGetValue(tag.Door, out int ownerIndex) ||
                ctx.Distance > Reach)
            {
                return false;
            }
            bool mine = ownerIndex == ctx.Player.Index;
            // The owner sees the take prompt, a silent saboteur sees the silent one, and anyone
            // else sees the rip prompt.
            GameManager.Instance.gameUI.UpdateInteraction(
                mine ? "DOORBELL_UI_TAKE"
                     : LycansMods.Shared.RoleHooks.IsSilentSaboteur(ctx.Player) ? "DOORBELL_UI_SILENT" : "DOORBELL_UI_RIP",
                Color.white, Managers.InputActionName.Interact);
            return true;
        });
        LycansMods.Shared.InteractRules.Before(InteractPriority, Name, ctx =>
        {
            DoorBellTag tag = ctx.Target != null ? ctx.Target.GetComponent<DoorBellTag>() : null;
            if (tag == null || tag.Door == null || !Owners.ContainsKey(tag.Door) || GameManager.State.Current != GameState.EGameState.Play)
            {
                return;
            }
            // The interaction is marked handled before the send check, so the default door
            // interaction is skipped even on a peer that does not send the request.
            ctx.Handled = true;
            if (LycansMods.Shared.ActionRequests.ShouldSendFrom(ctx.Player))
            {
                // The request carries only the door position; the host rechecks distance, life and
                // ownership in ServerRemove.
                LycansMods.Shared.ActionRequests.Request(RemoveAction, ctx.Player, 0, tag.Door.transform.position);
            }
        });
        // The host rings when someone other than the owner opens a belled door: the owner hears it
        // wherever he is, the players near the door hear it there.
        On.Door.Rpc_Interact += (orig, self, actor) =>
        {
            // IsOpen is read before orig runs, so that only a closed-to-open change rings, not a
            // close.
            bool wasOpen = self.IsOpen;
            orig(self, actor);
            PlayerController opener = PlayerRegistry.GetPlayer(actor);
            if (wasOpen || !self.IsOpen || opener == null || self.Runner == null || !self.Runner.IsServer ||
                !Owners.TryGetValue(self, out int ownerIndex) || ownerIndex == opener.Index)
            {
                return;
            }
            GameManager.Rpc_BroadcastFollowSound(self.Runner, "DOORBELL", self.transform.position, 10f, 0.7f);
            // The ring is addressed to the owner's player; OnRing plays it only on that player's
            // own client.
            LycansMods.Shared.ActionRequests.Broadcast(RingAction, LycansMods.Shared.PlayerLookup.ByIndex(ownerIndex), 0, self.transform.position);
        };
        Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
    }

    /// <summary>Closest door the player can plausibly tap, in the player's forward cone.</summary>
    internal static Door NearestDoor(PlayerController player)
    {
        if (player == null)
        {
            return null;
        }
        Door best = null;
        // The search starts at Reach, so a door is accepted only if it is closer than 2.5 and
        // closer than the best door found so far.
        float distance = Reach;
        foreach (Door door in Object.FindObjectsOfType<Door>())
        {
            Vector3 delta = door.transform.position - player.transform.position;
            delta.y = 0f;
            float span = delta.magnitude;
            // Within 0.8 a door counts in any direction; farther out it must lie inside roughly
            // 78° of the facing direction (dot above 0.2), so a door 1.5 behind is skipped while
            // one 0.5 behind still counts.
            if (span < distance && (span < 0.8f || Vector3.Dot(player.transform.forward, delta.normalized) > 0.20f))
            {
                best = door;
                distance = span;
            }
        }
        return best;
    }

    static Door FindDoor(Vector3 position)
    {
        Door best = null;
        // Only a door within 0.5 of the sent position matches, the closest one wins, and null is
        // returned when none is that close.
        float distance = 0.5f;
        foreach (Door door in Object.FindObjectsOfType<Door>())
        {
            float span = Vector3.Distance(door.transform.position, position);
            if (span < distance)
            {
                best = door;
                distance = span;
            }
        }
        return best;
    }

    /// <summary>Called by the item when its trigger fires.</summary>
    internal static void Attach(Door door, PlayerController owner)
    {
        // The door's position is sent instead of the door itself, and each receiver resolves it
        // again with FindDoor.
        LycansMods.Shared.ActionRequests.Broadcast(AttachAction, owner, 0, door.transform.position);
        LycansMods.Shared.Log.Info("[DoorBell] " + owner.PlayerData.Username + " accroche une clochette à une porte.");
    }

    static void OnAttached(Door door, PlayerController owner)
    {
        if (door == null || owner == null)
        {
            return;
        }
        // Attaching to a belled door replaces the owner, and the old bell object is destroyed, so
        // each door keeps at most one bell.
        Owners[door] = owner.Index;
        GameObject old;
        if (Visuals.TryGetValue(door, out old) && old != null)
        {
            Object.Destroy(old);
        }
        Visuals.Remove(door);
        // With the bell hidden, ownership is still recorded and rings still happen, but no tagged
        // object exists for a player to aim at or remove.
        if (!_visible.Value)
        {
            return;
        }
        GameObject bell = new GameObject("DoorBell");
        Bounds bounds = DoorBounds(door);
        // The bell hangs at the horizontal center of the door's render bounds, 0.12 below their
        // top, and keeps that world position once it is parented to the door.
        bell.transform.position = new Vector3(bounds.center.x, bounds.max.y - 0.12f, bounds.center.z);
        bell.transform.SetParent(door.transform, true);
        ItemVisuals.AddPart(bell.transform, new ItemVisuals.Part(PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.09f, new Color(0.95f, 0.75f, 0.2f)));
        ItemVisuals.AddPart(bell.transform, new ItemVisuals.Part(PrimitiveType.Capsule, new Vector3(0f, 0.07f, 0f), new Vector3(0.015f, 0.04f, 0.015f), new Color(0.35f, 0.25f, 0.15f)));
        // A trigger sphere of radius 0.15 gives the aim something to hit; the primitive parts have
        // their own colliders removed.
        SphereCollider col = bell.AddComponent<SphereCollider>();
        col.radius = 0.15f;
        col.isTrigger = true;
        DoorBellTag tag = bell.AddComponent<DoorBellTag>();
        tag.Door = door;
        Collider anyCol = door.GetComponentInChildren<Collider>();
        if (anyCol != null)
        {
            // The bell and its parts all take the layer of the door's first collider.
            foreach (Transform t in bell.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = anyCol.gameObject.layer;
            }
        }
        Visuals[door] = bell;
    }

    static void ServerRemove(PlayerController player, Door door)
    {
        int ownerIndex;
        // The host ignores dead players, unbelled doors and senders more than 4 from the door.
        if (player == null || player.IsDead || door == null || !Owners.TryGetValue(door, out ownerIndex) ||
            Vector3.Distance(player.transform.position, door.transform.position) > 4f)
        {
            return;
        }
        PlayerController owner = LycansMods.Shared.PlayerLookup.ByIndex(ownerIndex);
        bool mine = owner == player;
        // Only someone other than the owner can remove the bell silently.
        bool silent = !mine && LycansMods.Shared.RoleHooks.IsSilentSaboteur(player);
        if (mine)
        {
            // The owner gets the item back in hand, and whatever they held is dropped at their
            // feet.
            LycansMods.Shared.ItemHands.Give(player, "DoorBellItem");
        }
        else if (!silent)
        {
            // A rip plays a break sound at the door, but a silent removal plays none there.
            GameManager.Rpc_BroadcastFollowSound(door.Runner, "BELL_BREAK", door.transform.position, 10f, 0.7f);
        }
        // If the owner index no longer resolves to a player, the remover is sent instead; the mode
        // is 1 for the owner, 2 for silent and 0 for a rip.
        LycansMods.Shared.ActionRequests.Broadcast(DetachAction, owner ?? player, mine ? 1 : (silent ? 2 : 0), door.transform.position);
        LycansMods.Shared.Log.Info("[DoorBell] " + player.PlayerData.Username + (mine ? " récupère sa clochette." : " arrache une clochette."));
    }

    static void OnDetached(Door door, PlayerController owner, bool retrieved)
    {
        if (door == null)
        {
            return;
        }
        Owners.Remove(door);
        GameObject old;
        if (Visuals.TryGetValue(door, out old) && old != null)
        {
            Object.Destroy(old);
        }
        Visuals.Remove(door);
        // Because retrieved is true only for mode 1, the owner's client plays the break sound for
        // both rips and silent removals.
        if (!retrieved && owner != null && owner == PlayerController.Local)
        {
            AudioManager.Play("BELL_BREAK", AudioManager.MixerTarget.UI, 0.8f);
        }
    }

    static Bounds DoorBounds(Door door)
    {
        Renderer[] renderers = door.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            // With no renderers, a 2-unit cube centered one unit above the door's pivot is used.
            return new Bounds(door.transform.position + Vector3.up, Vector3.one * 2f);
        }
        // The union starts from the first renderer's bounds, so the world origin is never pulled
        // into the box.
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer renderer in renderers)
        {
            bounds.Encapsulate(renderer.bounds);
        }
        return bounds;
    }

    static void OnRing(PlayerController owner, Vector3 position)
    {
        if (owner == null || owner != PlayerController.Local)
        {
            return;
        }
        AudioManager.Play("DOORBELL", AudioManager.MixerTarget.UI, 0.8f);
    }

    /// <summary>
    /// Destroys every bell and forgets all owners; it runs on entering Pregame.
    /// </summary>
    static void Clear()
    {
        foreach (GameObject visual in Visuals.Values)
        {
            if (visual != null)
            {
                Object.Destroy(visual);
            }
        }
        Visuals.Clear();
        Owners.Clear();
    }

    static GameObject BuildVisual()
    {
        // Builds the model used for the held and dropped item: a gold sphere with a small brown
        // capsule above it.
        return ItemVisuals.Build(
            "DoorBellVisual",
            new ItemVisuals.Part(PrimitiveType.Sphere, new Vector3(0f, 0.06f, 0f), Vector3.one * 0.12f, new Color(0.95f, 0.75f, 0.2f)),
            new ItemVisuals.Part(PrimitiveType.Capsule, new Vector3(0f, 0.14f, 0f), new Vector3(0.02f, 0.04f, 0.02f), new Color(0.35f, 0.25f, 0.15f)));
    }

    static Sprite MakeIcon()
    {
        return ItemVisuals.Icon((x, y) =>
        {
            // Coordinates are centered at (0.5, 0.45); for example, the pixel at (0.5, 0.45) gives
            // p = (0, 0), which lies inside the body because |0| < 0.12 + 0.22 × 0.45.
            Vector2 p = new Vector2(x - 0.5f, y - 0.45f);
            // The body widens downward, from a half-width of 0.12 at p.y = 0.22 to about 0.30 at
            // p.y = −0.18, and is cut off at radius 0.33.
            bool body = p.y > -0.18f && p.y < 0.22f && Mathf.Abs(p.x) < 0.12f + (0.22f - p.y) * 0.45f && p.magnitude < 0.33f;
            bool rim = p.y > -0.24f && p.y <= -0.18f && Mathf.Abs(p.x) < 0.30f;
            bool clapper = new Vector2(p.x, p.y + 0.29f).magnitude < 0.05f;
            // The handle is a ring of radius 0.05 and half-thickness 0.018, centered 0.28 above
            // the origin.
            bool handle = Mathf.Abs(new Vector2(p.x, p.y - 0.28f).magnitude - 0.05f) < 0.018f;
            if (rim || body)
            {
                // Body and rim pixels left of −0.05 and above −0.10 get a paler highlight, and the
                // rest get the main gold.
                return p.x < -0.05f && p.y > -0.10f ? new Color(1f, 0.92f, 0.55f) : new Color(0.93f, 0.70f, 0.15f);
            }
            return clapper || handle ? new Color(0.45f, 0.32f, 0.12f) : Color.clear;
        });
    }
}
