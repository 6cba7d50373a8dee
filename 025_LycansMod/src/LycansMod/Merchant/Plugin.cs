/*
 * Runs the Merchant secondary role: once per morning after the first vote, the server picks three
 * offers, freezes the Merchant and lets them buy one item with the village's shared harvest score.
 * If time runs out or the Merchant passes, a tax is taken instead. Server-side Update drives the
 * cycle. Broadcast open and close actions set the static _shopper and show or hide the menu on
 * every client. Buy and pass requests go back through action handlers, and both end in
 * ServerClose, which clears _open.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using static GameState;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Merchant;

/// <summary>
/// Rôle secondaire village : le Marchand.
/// Chaque matin, il tire trois offres au sort ; le Marchand peut en acquérir une contre une somme de
/// récolte. S'il ne prend rien avant la fin du temps imparti, le village paie une taxe (perte de récolte).
/// Pendant qu'il choisit, le Marchand ne peut plus se déplacer.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is also the key passed to ModRegistry.Register.
    /// </summary>
    public const string Guid = "lycans.merchant"; public const string Name = "Lycans Merchant"; public const string Version = "1.0.1";
    public const string Status = "test";

    /// <summary>
    /// These keys pair each Broadcast or Request with its registered handler, so sender and
    /// receiver must use the same string.
    /// </summary>
    private const string OpenAction        = "market.open";
    private const string CloseAction       = "market.close";
    private const string BuyAction         = "market.buy";
    private const string PassAction        = "market.pass";
    private const string TaxAction         = "market.tax";
    /// <summary>
    /// Ordering values passed to CanMoveRules and GameStateRules alongside rules from other mods.
    /// </summary>
    private const int    CanMovePriority   = 170;
    private const int    PregamePriority   = 114;
    private const int    MeetingPriority   = 175;

    private static readonly Color RoleColor = new(0.95f, 0.75f, 0.35f);

    /// <summary>
    /// Static so the static action handlers and Amount can read the settings without an instance.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int>  _pricePercent;
    private static ConfigEntry<int>  _taxPercent;
    private static ConfigEntry<int>  _seconds;

    // État (défini sur le serveur)
    private bool       _openedToday;       // l'ouverture du matin a déjà eu lieu
    private bool       _open;              // le marché du matin est ouvert
    private bool       _afterFirstMeeting;  // l'ouverture du matin ne se joue qu'après le premier vote
    /// <summary>
    /// Compared against Time.time in Update, so it only holds meaning on the server that set it.
    /// </summary>
    private float      _closesAt;          // horodatage de fin de choix
    /// <summary>
    /// Slot index maps to an offer id. ServerBuy refuses any slot whose entry is negative.
    /// </summary>
    private int[] _offers = Array.Empty<int>();

    // Le Marchand en train de choisir
    private static PlayerRef _shopper = PlayerRef.None;

    /// <summary>
    /// Null when DevMode.Guard stops Awake early, which is why every handler reaches it with ?.
    /// </summary>
    private static Plugin _instance;

    private void Awake()
    {
        Log.Use(Logger);
        // When the guard fails, nothing below is bound or registered.
        if (!DevMode.Guard(this, Name, Status)) return;
        _instance = this;
        _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouveau rôle).");
        _pricePercent  = Config.Bind("Général", "PrixPourcent", 3, "Prix d'un objet, en % de l'objectif de récolte.");
        _taxPercent    = Config.Bind("Général", "TaxePourcent", 5, "Taxe si le Marchand ne prend rien, en % de l'objectif de récolte.");
        _seconds = Config.Bind("Général", "DureeSecondes", 30, "Temps pour choisir.");

        Translations.Add("ROLE_MERCHANT", "Marchand", "Merchant", "Händler", "Mercader", "Tüccar", "Mercante");
        ModRegistry.Register(Guid, "role:Merchant");
        ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
            .Chapter("roles", "Rôle secondaire (village) : chaque matin, le Marchand échange la récolte contre un objet.")
            .ForRole("Merchant")
            .Wiki("<b>Rôle secondaire</b> · <b>village</b> · <b>Difficulté :</b> moyenne\nUn joueur du village devient aussi <b>Marchand</b>.\n• <b>Chaque matin</b>, le <b>marché</b> s'ouvre chez lui : <b>trois objets</b> au choix (objets du jeu, potion mystère, objets rares des mods).\n• Chaque objet se paie avec la <b>récolte du village</b> (3 % de l'objectif par défaut).\n• S'il <b>ne prend rien</b>, ou laisse passer le temps, le village paie une <b>taxe</b> (5 % par défaut).\n• Il ne bouge plus pendant qu'il choisit.")
            .AddInt("Prix d'un objet (%)", () => _pricePercent.Value, v => _pricePercent.Value = v, 0, 50, "En % de l'objectif de récolte.")
            .AddInt("Taxe (%)", () => _taxPercent.Value, v => _taxPercent.Value = v, 0, 50, "Si le Marchand ne prend rien, en % de l'objectif de récolte.")
            .AddInt("Temps pour choisir (s)", () => _seconds.Value, v => _seconds.Value = v, 10, 120);
        ModConfigPanel.EnsureInstalled();

        ExtendedRoles.RegisterDisplay(ExtendedRole.Merchant, "ROLE_MERCHANT", RoleColor);
        ExtendedRoles.RegisterSecondary(ExtendedRole.Merchant, ExtendedRoles.SecondaryCamp.Village, () => _enabled.Value);
        RoleDebugRegistry.Register(ExtendedRole.Merchant, _ => _instance?.ResetDebugState());
        gameObject.AddComponent<MarketMenu>();

        // Présentation du marché (tout le monde)
        ActionRequests.Register(OpenAction, (merchant, offer0, data) =>
        {
            // The three offers arrive split up: the first as the int argument and the other two in
            // data.x and data.y, rounded back to ints. The remaining seconds arrive in data.z.
            // Only the Merchant's own client opens the menu.
            if (merchant == null) return;
            _shopper = merchant.Ref;   // le Marchand s'arrête de se déplacer
            if (merchant == PlayerController.Local)
                MarketMenu.Instance?.Show(new[] { offer0, Mathf.RoundToInt(data.x), Mathf.RoundToInt(data.y) },
                                          data.z, Amount(_pricePercent.Value), Amount(_taxPercent.Value));
        });
        ActionRequests.Register(CloseAction, (merchant, _, __) =>
        {
            _shopper = PlayerRef.None;
            MarketMenu.Instance?.Hide();
        });
        ActionRequests.Register(TaxAction, (merchant, amount, _) =>
        {
            ModToast.Show(Translations.Text($"Le Marchand n'a rien acheté : le village paie une taxe de {amount} récolte.",
                                            $"The Merchant bought nothing: the village pays a {amount} harvest tax."), 5f);
        });

        // _open is only set in Update, which returns unless this runner is the server, so
        // elsewhere ServerBuy stops at its first check.
        ActionRequests.Register(BuyAction, (merchant, slot, _) => _instance?.ServerBuy(merchant, slot));
        ActionRequests.Register(PassAction, (merchant, _, __) =>
        {
            // Passing counts only for the player currently shopping, and it closes with the tax as
            // if time had run out.
            if (merchant != null && merchant.Ref == _shopper) _instance?.ServerClose(merchant, tax: true);
        });

        // Le Marchand qui choisit se fige
        CanMoveRules.Decide(CanMovePriority, Name, p =>
            p != null && p.Ref == _shopper ? CanMoveDecision.Deny : CanMoveDecision.NoOpinion);

        // Nouvelle partie : remise à zéro
        GameStateRules.AfterEnter(EGameState.Pregame, PregamePriority, Name, _ =>
        {
            _shopper = PlayerRef.None;
            MarketMenu.Instance?.Hide();
            if (_instance != null) { _instance._open = false; _instance._openedToday = false; _instance._afterFirstMeeting = false; }
        });
        // L'ouverture du matin ne commence qu'après le premier vote.
        GameStateRules.AfterEnter(EGameState.Meeting, MeetingPriority, Name, ctx =>
        {
            // Only the first meeting of a game flips the flag, which Pregame resets. Later
            // meetings leave _openedToday untouched.
            if (ctx.IsServer && _instance != null && !_instance._afterFirstMeeting)
            {
                _instance._afterFirstMeeting = true;
                _instance._openedToday = false;
            }
        });

        Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
    }

    /// <summary>
    /// Converts a percentage of the harvest goal into points, with a floor of 1 when percent is
    /// positive. With MaxScore 200, 3 gives 6 and 5 gives 10. With MaxScore 10, 3 gives 0.3, which
    /// rounds to 0 and is raised to 1. A percent of 0 or a missing GameManager yields 0.
    /// </summary>
    private static int Amount(int percent)
    {
        var gm = GameManager.Instance;
        return gm == null || percent <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(gm.MaxScore * percent / 100f));
    }

    // ======================= API =======================

    internal static void RequestBuy(int slot)
    {
        // The slot is an index into the offers shown. All checks happen in ServerBuy, not here.
        var local = PlayerController.Local;
        if (local != null) ActionRequests.Request(BuyAction, local, slot);
    }

    internal static void RequestPass()
    {
        var local = PlayerController.Local;
        if (local != null) ActionRequests.Request(PassAction, local, 0);
    }

    // ======================= Serveur =======================

    private static PlayerController FindMerchant()
    {
        // Returns the first living player holding the Merchant role in registry order, or null
        // before lookup is ready.
        PlayerController found = null;
        if (PlayerLookup.Ready)
            PlayerRegistry.ForEach(p =>
            {
                if (found == null && p != null && !p.IsDead && ExtendedRoles.Has(p, ExtendedRole.Merchant)) found = p;
            });
        return found;
    }

    private void Update()
    {
        var gm = GameManager.Instance;
        // Everything below only runs on the server and only while the role is enabled.
        if (gm == null || gm.Runner == null || !gm.Runner.IsServer || !_enabled.Value) return;

        var lighting = GameManager.LightingManager;
        bool playing = GameManager.State.Current == EGameState.Play;
        if (lighting == null) return;

        // Night re-arms the daily opening, so the next morning can open the market again.
        if (lighting.IsNight) _openedToday = false;   // de nouveau une ouverture possible au matin suivant

        var merchant = FindMerchant();
        // While open, the market closes without tax if the Merchant dies, a different player now
        // holds the role, play stops or night falls. It closes with tax only when the timer
        // expires. The return keeps a second market from opening the same frame.
        if (_open)
        {
            // Ferme si plus de Marchand, si l'on quitte le matin, ou si le temps est écoulé
            if (merchant == null || merchant.Ref != _shopper || !playing || lighting.IsNight)
                ServerClose(merchant, tax: false);
            else if (Time.time >= _closesAt)
                ServerClose(merchant, tax: true);
            return;
        }

        // The market opens only in daylight outside a transition, during play, after the first
        // vote, once per day, with a living Merchant, and before the game is finished.
        if (!_afterFirstMeeting || _openedToday || !playing || lighting.IsNight || lighting.IsTransition || merchant == null || gm.IsFinished)
            return;

        _openedToday = true; _open = true;
        _offers = Offers.Pick(3, false);
        // The duration is clamped to 10 to 120 seconds here as well as in the config panel, so an
        // edited config file cannot go outside that range.
        _closesAt = Time.time + Mathf.Clamp(_seconds.Value, 10, 120);
        ActionRequests.Broadcast(OpenAction, merchant, _offers[0],
            new Vector3(_offers[1], _offers[2], Mathf.Clamp(_seconds.Value, 10, 120)));
        Log.Info($"[Merchant] Marché ouvert pour {merchant.PlayerData.Username} : {string.Join(", ", _offers)}.");
    }

    private void ServerBuy(PlayerController merchant, int slot)
    {
        // Rejects stale or forged requests: the market must be open, the sender must be the
        // current shopper and alive, and the slot must hold a valid offer.
        if (!_open || merchant == null || merchant.Ref != _shopper || merchant.IsDead
            || slot < 0 || slot >= _offers.Length || _offers[slot] < 0)
            return;

        int price = Amount(_pricePercent.Value);
        var gm = GameManager.Instance;
        // When the harvest is too low, nothing happens and the market stays open, so the Merchant
        // can still pass or wait for the timer.
        if (gm.Score < price) return;

        // The price is taken from the shared village score before the item is given. A price of 0
        // makes the purchase free.
        gm.Score -= price;
        Offers.Give(merchant, _offers[slot]);
        Achievements.ReportTo(merchant, "inc", "shop_purchases", 1);
        Achievements.ReportTo(merchant, "inc", "game.purchases", 1);
        Log.Info($"[Merchant] {merchant.PlayerData.Username} achète l'offre {_offers[slot]} pour {price} récolte.");
        ServerClose(merchant, tax: false);
    }

    /// <summary>Ferme le marché. Si le Marchand n'a rien acheté : taxe pour le village.</summary>
    private void ServerClose(PlayerController merchant, bool tax)
    {
        // Guard makes closing run once even if Update, Pass and Buy race in the same frame.
        if (!_open) return;
        _open = false;

        if (tax)
        {
            int fee = Amount(_taxPercent.Value);
            var gm = GameManager.Instance;
            // The score is clamped at zero, so a 10-point tax on 4 leaves 0. The toast is skipped
            // when the fee is 0.
            gm.Score = Mathf.Max(0, gm.Score - fee);
            if (merchant != null && fee > 0) ActionRequests.Broadcast(TaxAction, merchant, fee);
            Achievements.ReportTo(merchant, "inc", "shop_taxes", 1);
            Log.Info($"[Merchant] Rien acheté : taxe de {fee} récolte.");
        }

        // The close broadcast needs a sender. If the Merchant has already left and there is no
        // local player, only this machine's _shopper is cleared.
        var who = merchant ?? PlayerController.Local;
        if (who != null) ActionRequests.Broadcast(CloseAction, who, 0);
        else _shopper = PlayerRef.None;   // joueur déjà retiré : on coupe l'action à la main
    }

    private void ResetDebugState()
    {
        // _afterFirstMeeting is left as is, so a debug reset mid-game can still reopen the market
        // the next morning.
        _open = _openedToday = false;
        _closesAt = 0f;
        _offers = Array.Empty<int>();
        _shopper = PlayerRef.None;
        MarketMenu.Instance?.Hide();
    }
}
