/*
 * Holds every text shown by the grimoire's interface and pages: Council steps and proposal
 * statuses, preset screens, the home page and role tags. Each property is expression-bodied, so
 * nothing is cached and every read calls Translations.Text again, so a language change shows up on
 * the next read. Members that take numbers or names build all six variants from their arguments
 * first and then pass them through T. Only Active bypasses translation, because its output has no
 * words.
 */
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Grimoire
{
    /// <summary>
    /// Les textes du grimoire, en six langues.
    /// </summary>
    internal static class S
    {
        /// <summary>
        /// Passes the six variants to Translations.Text in a fixed order: French, English, German,
        /// Spanish, Turkish, Italian. Which one comes back is decided there. Every call site below
        /// must keep this argument order. A swapped pair shows the wrong language without any
        /// compile error, since all parameters are strings.
        /// </summary>
        private static string T(string fr, string en, string de, string es, string tr, string it) =>
            Translations.Text(fr, en, de, es, tr, it);

        // ---------------------------------------------------------------
        // Interface

        public static string Chapter        => T("CHAPITRE",     "CHAPTER", "KAPITEL", "CAPÍTULO", "BÖLÜM", "CAPITOLO");
        /// <summary>
        /// The arrows are part of the translated text rather than added by the caller. Previous
        /// keeps its arrow on the left and Next keeps its arrow on the right in every language.
        /// </summary>
        public static string Previous       => T("← Précédent",  "← Previous", "← Zurück", "← Anterior", "← Önceki", "← Precedente");
        public static string Next           => T("Suivant →",    "Next →", "Weiter →", "Siguiente →", "Sonraki →", "Successivo →");
        public static string Close          => T("Fermer",       "Close", "Schließen", "Cerrar", "Kapat", "Chiudi");
        public static string Language       => T("Langue",       "Language", "Sprache", "Idioma", "Dil", "Lingua");
        public static string Auto           => T("Auto",         "Auto", "Auto", "Auto", "Otomatik", "Auto");
        public static string HowItWorks     => T("Comment ça marche", "How it works", "So funktioniert es", "Cómo funciona", "Nasıl çalışır", "Come funziona");
        /// <summary>
        /// The five numbered steps are one string joined by "\n", so the caller gets a single
        /// multi-line block. Changing the number of steps means editing all six variants the same
        /// way to keep the numbering consistent across languages.
        /// </summary>
        public static string CouncilSteps   => T(
            "1. Un joueur modifie un réglage : il devient un brouillon.\n2. Il l'envoie à l'Hôte.\n3. L'Hôte ouvre le vote, ou le rejette.\n4. Le village vote ; l'Hôte clôt le vote.\n5. Acceptée : la règle s'applique pour tous.",
            "1. A player changes a setting: it becomes a draft.\n2. They send it to the Host.\n3. The Host opens the vote, or rejects it.\n4. The village votes; the Host closes the vote.\n5. Accepted: the rule applies to everyone.",
            "1. Ein Spieler ändert eine Einstellung: Sie wird zum Entwurf.\n2. Er schickt sie an den Gastgeber.\n3. Der Gastgeber eröffnet die Abstimmung oder lehnt ab.\n4. Das Dorf stimmt ab; der Gastgeber beendet die Abstimmung.\n5. Angenommen: Die Regel gilt für alle.",
            "1. Un jugador cambia un ajuste: se convierte en borrador.\n2. Lo envía al Anfitrión.\n3. El Anfitrión abre la votación o la rechaza.\n4. La aldea vota; el Anfitrión cierra la votación.\n5. Aceptada: la regla se aplica a todos.",
            "1. Bir oyuncu bir ayarı değiştirir: taslak olur.\n2. Onu Ev Sahibine gönderir.\n3. Ev Sahibi oylamayı açar ya da reddeder.\n4. Köy oy verir; Ev Sahibi oylamayı kapatır.\n5. Kabul edildi: kural herkes için geçerli olur.",
            "1. Un giocatore modifica un'impostazione: diventa una bozza.\n2. La invia all'Host.\n3. L'Host apre la votazione, o la rifiuta.\n4. Il villaggio vota; l'Host chiude la votazione.\n5. Accettata: la regola vale per tutti.");

        public static string Contents       => T("Sommaire",     "Contents", "Inhalt", "Índice", "İçindekiler", "Indice");
        /// <summary>
        /// Near-duplicate of NoModHere with different wording. Both are separate members, so
        /// editing one does not change the other.
        /// </summary>
        public static string NoModInChapter => T(
            "Aucun mod installé dans ce chapitre.",
            "No mod installed in this chapter.",
            "Kein Mod in diesem Kapitel installiert.",
            "Ningún mod instalado en este capítulo.",
            "Bu bölümde yüklü mod yok.",
            "Nessuna mod installata in questo capitolo.");
        /// <summary>
        /// Lower-case, unlike Enabled, which is capitalised. The two are separate strings and are
        /// not derived from each other.
        /// </summary>
        public static string Disabled       => T("désactivé", "disabled", "deaktiviert", "desactivado", "kapalı", "disattivata");
        public static string Footer         => T("Grimoire des règles", "Book of Rules", "Buch der Regeln", "Grimorio de las reglas", "Kurallar Kitabı", "Grimorio delle regole");

        /// <summary>
        /// The three banners cover three cases: the Host, whose changes apply at once; a player
        /// whose changes become Council proposals; and a player without the Council, who can only
        /// read. Choosing among them is left to the caller.
        /// </summary>
        public static string BannerHost => T(
            "Hôte — tes changements s'appliquent tout de suite, pour tous.",
            "Host — your changes apply right away, for everyone.",
            "Gastgeber — deine Änderungen gelten sofort für alle.",
            "Anfitrión — tus cambios se aplican al instante, para todos.",
            "Ev Sahibi — değişikliklerin hemen herkes için geçerli olur.",
            "Host — le tue modifiche si applicano subito, per tutti.");
        public static string BannerPlayer => T(
            "Joueur — tes changements deviennent des propositions pour le Conseil.",
            "Player — your changes become proposals for the Council.",
            "Spieler — deine Änderungen werden zu Vorschlägen für den Rat.",
            "Jugador — tus cambios se convierten en propuestas para el Consejo.",
            "Oyuncu — değişikliklerin Konsey için öneri olur.",
            "Giocatore — le tue modifiche diventano proposte per il Consiglio.");
        public static string BannerReadOnly => T(
            "Joueur — le Conseil n'est pas installé : tu ne peux que consulter les règles.",
            "Player — the Council is not installed: you can only read the rules.",
            "Spieler — der Rat ist nicht installiert: Du kannst die Regeln nur lesen.",
            "Jugador — el Consejo no está instalado: solo puedes consultar las reglas.",
            "Oyuncu — Konsey yüklü değil: kuralları yalnızca okuyabilirsin.",
            "Giocatore — il Consiglio non è installato: puoi solo consultare le regole.");

        /// <summary>
        /// All capitals in every language. Spanish and English share the same spelling here, yet
        /// both slots must still be filled.
        /// </summary>
        public static string Error          => T("ERREUR", "ERROR", "FEHLER", "ERROR", "HATA", "ERRORE");
        public static string BlankPage      => T("Page blanche", "Blank page", "Leere Seite", "Página en blanco", "Boş sayfa", "Pagina bianca");
        public static string NoModHere      => T(
            "Aucun mod de ce chapitre n'est installé.",
            "No mod from this chapter is installed.",
            "Kein Mod dieses Kapitels ist installiert.",
            "Ningún mod de este capítulo está instalado.",
            "Bu bölümden hiçbir mod yüklü değil.",
            "Nessuna mod di questo capitolo è installata.");
        public static string Enabled        => T("Activé", "Enabled", "Aktiviert", "Activado", "Etkin", "Attivata");
        public static string EnabledDescription => T(
            "Active ou désactive ce mod pour la partie.",
            "Turns this mod on or off for the game.",
            "Schaltet diesen Mod für die Partie ein oder aus.",
            "Activa o desactiva este mod para la partida.",
            "Bu modu oyun için açar ya da kapatır.",
            "Attiva o disattiva questa mod per la partita.");
        public static string Yes            => T("Oui", "Yes", "Ja", "Sí", "Evet", "Sì");
        public static string No             => T("Non", "No", "Nein", "No", "Hayır", "No");
        public static string Proposed       => T("Proposé", "Proposed", "Vorgeschlagen", "Propuesto", "Önerilen", "Proposto");
        public static string Current        => T("actuel", "current", "aktuell", "actual", "şu anki", "attuale");
        public static string ProposedChange => T("Modification proposée", "Proposed change", "Vorgeschlagene Änderung", "Cambio propuesto", "Önerilen değişiklik", "Modifica proposta");
        public static string Cancel         => T("Annuler", "Cancel", "Abbrechen", "Cancelar", "İptal", "Annulla");
        public static string SendToHost     => T("Envoyer à l'Hôte", "Send to the Host", "An den Gastgeber senden", "Enviar al Anfitrión", "Ev Sahibine gönder", "Invia all'Host");
        /// <summary>
        /// The count is concatenated before translation, and word order differs by language.
        /// Italian puts n last, so AndMore(3) gives "… e altri 3", while English gives "… and 3
        /// more". Every variant is built on each call, even though only one is shown.
        /// </summary>
        public static string AndMore(int n) => T(
            "… et " + n + " autre(s)",
            "… and " + n + " more",
            "… und " + n + " weitere",
            "… y " + n + " más",
            "… ve " + n + " tane daha",
            "… e altri " + n);

        // ---------------------------------------------------------------
        // Conseil du Village

        public static string VillageCouncil => T("Conseil du Village", "Village Council", "Dorfrat", "Consejo de la Aldea", "Köy Konseyi", "Consiglio del Villaggio");
        /// <summary>
        /// Each language uses its own quotation marks around the mod name: guillemets for French,
        /// Spanish and Italian, „…“ for German, and curly quotes for English and Turkish.
        /// </summary>
        public static string CouncilMissing => T(
            "Le mod « Lycans Council » n'est pas installé.",
            "The “Lycans Council” mod is not installed.",
            "Der Mod „Lycans Council“ ist nicht installiert.",
            "El mod «Lycans Council» no está instalado.",
            "“Lycans Council” modu yüklü değil.",
            "La mod «Lycans Council» non è installata.");
        public static string NoProposal => T(
            "Aucune proposition en cours. Modifie un réglage dans un chapitre pour en préparer une.",
            "No proposal yet. Change a setting in a chapter to prepare one.",
            "Noch keine Vorschläge. Ändere eine Einstellung in einem Kapitel, um einen vorzubereiten.",
            "Ninguna propuesta en curso. Cambia un ajuste en un capítulo para preparar una.",
            "Henüz öneri yok. Bir öneri hazırlamak için bir bölümde ayar değiştir.",
            "Nessuna proposta in corso. Modifica un'impostazione in un capitolo per prepararne una.");

        /// <summary>
        /// The four statuses follow the order of CouncilSteps: waiting for the Host, voting, then
        /// accepted or rejected.
        /// </summary>
        public static string PendingHost    => T("En attente de l'Hôte", "Waiting for the Host", "Wartet auf den Gastgeber", "Esperando al Anfitrión", "Ev Sahibi bekleniyor", "In attesa dell'Host");
        public static string Voting         => T("Au vote", "Voting", "Abstimmung läuft", "En votación", "Oylamada", "In votazione");
        public static string Accepted       => T("Acceptée", "Accepted", "Angenommen", "Aceptada", "Kabul edildi", "Accettata");
        public static string Rejected       => T("Rejetée", "Rejected", "Abgelehnt", "Rechazada", "Reddedildi", "Rifiutata");
        public static string ProposedBy     => T("Proposée par", "Proposed by", "Vorgeschlagen von", "Propuesta por", "Öneren", "Proposta da");
        /// <summary>
        /// The id is appended after T, outside the translated prefix. Every prefix therefore has to
        /// end with "#", and the number lands right after it: Player(7) gives "player #7" in
        /// English and "le joueur #7" in French.
        /// </summary>
        public static string Player(int id) => T("le joueur #", "player #", "Spieler #", "el jugador #", "oyuncu #", "il giocatore #") + id;
        public static string Reject         => T("Rejeter", "Reject", "Ablehnen", "Rechazar", "Reddet", "Rifiuta");
        public static string OpenVote       => T("Ouvrir le vote", "Open the vote", "Abstimmung starten", "Abrir la votación", "Oylamayı aç", "Apri la votazione");
        /// <summary>
        /// Both counts go into each variant before translation. Votes(4, 1) gives "4 for · 1
        /// against" in English, and Turkish gives "4 evet · 1 hayır".
        /// </summary>
        public static string Votes(int yes, int no) => T(
            yes + " pour · " + no + " contre",
            yes + " for · " + no + " against",
            yes + " dafür · " + no + " dagegen",
            yes + " a favor · " + no + " en contra",
            yes + " evet · " + no + " hayır",
            yes + " a favore · " + no + " contro");
        public static string For            => T("Pour", "For", "Dafür", "A favor", "Evet", "A favore");
        public static string Against        => T("Contre", "Against", "Dagegen", "En contra", "Hayır", "Contro");

        // Préréglages de partie
        public static string SavedPresets   => T("Préréglages enregistrés", "Saved presets", "Gespeicherte Vorlagen", "Preajustes guardados", "Kayıtlı hazır ayarlar", "Preimpostazioni salvate");
        public static string GamePresets    => T("Préréglages de partie", "Game presets", "Spielvorlagen", "Preajustes de partida", "Oyun hazır ayarları", "Preimpostazioni di partita");
        public static string SaveCurrent    => T("Enregistrer les réglages actuels", "Save the current settings", "Aktuelle Einstellungen speichern", "Guardar los ajustes actuales", "Mevcut ayarları kaydet", "Salva le impostazioni attuali");
        public static string PresetName     => T("Nom du préréglage…", "Preset name…", "Name der Vorlage…", "Nombre del preajuste…", "Hazır ayar adı…", "Nome della preimpostazione…");
        public static string Save           => T("Enregistrer", "Save", "Speichern", "Guardar", "Kaydet", "Salva");
        /// <summary>
        /// The name is inserted exactly as given, with no trimming or escaping, between the
        /// quotation marks each language uses. Saved("Soirée") gives "“Soirée” saved." in English.
        /// </summary>
        public static string Saved(string name) => T(
            "« " + name + " » enregistré.", "“" + name + "” saved.", "„" + name + "“ gespeichert.", "«" + name + "» guardado.", "“" + name + "” kaydedildi.", "«" + name + "» salvato.");
        public static string Load           => T("Charger", "Load", "Laden", "Cargar", "Yükle", "Carica");
        /// <summary>
        /// One fixed wording serves both singular and plural through "(s)", or "/i … /e" in
        /// Italian. Loaded(1) gives "1 setting(s) changed.", and Loaded(0) gives "0 setting(s)
        /// changed.".
        /// </summary>
        public static string Loaded(int n)  => T(n + " réglage(s) changé(s).", n + " setting(s) changed.", n + " Einstellung(en) geändert.", n + " ajuste(s) cambiado(s).", n + " ayar değişti.", n + " impostazione/i modificata/e.");
        public static string ProposeAll     => T("Préparer en propositions", "Prepare as proposals", "Als Vorschläge vorbereiten", "Preparar como propuestas", "Öneri olarak hazırla", "Prepara come proposte");
        public static string Delete         => T("Supprimer", "Delete", "Löschen", "Eliminar", "Sil", "Elimina");
        public static string BuiltIn        => T("intégré", "built-in", "eingebaut", "integrado", "yerleşik", "integrato");
        /// <summary>
        /// This is only the display label. The built-in preset from Presets.Vanilla keeps its own
        /// fixed name, "Jeu de base", which is set in code and not taken from here.
        /// </summary>
        public static string Vanilla        => T("Jeu de base (aucun mod)", "Base game (no mods)", "Basisspiel (keine Mods)", "Juego base (sin mods)", "Temel oyun (mod yok)", "Gioco base (nessuna mod)");
        /// <summary>
        /// Both numbers are placed into every variant before translation. ModsEnabled(2, 5) gives
        /// "2 / 5 mods enabled" in English.
        /// </summary>
        public static string ModsEnabled(int n, int total) => T(
            n + " / " + total + " mods activés", n + " / " + total + " mods enabled", n + " / " + total + " Mods aktiviert", n + " / " + total + " mods activados", n + " / " + total + " mod etkin", n + " / " + total + " mod attivate");
        /// <summary>
        /// A zero count switches to the "same as current settings" sentence. Any other count picks
        /// the counted sentence, so Differences(0) gives "Same as the current settings." and
        /// Differences(3) gives "3 difference(s) from the current settings:". The Turkish variant
        /// puts the number after its phrase because of word order.
        /// </summary>
        public static string Differences(int n) => n != 0
            ? T(n + " différence(s) avec les réglages actuels :", n + " difference(s) from the current settings:", n + " Unterschied(e) zu den aktuellen Einstellungen:", n + " diferencia(s) con los ajustes actuales:", "Mevcut ayarlarla " + n + " fark:", n + " differenza/e rispetto alle impostazioni attuali:")
            : T("Identique aux réglages actuels.", "Same as the current settings.", "Entspricht den aktuellen Einstellungen.", "Igual a los ajustes actuales.", "Mevcut ayarlarla aynı.", "Uguale alle impostazioni attuali.");
        public static string ChoosePreset   => T("Choisis un préréglage à gauche.", "Pick a preset on the left.", "Wähle links eine Vorlage.", "Elige un preajuste a la izquierda.", "Soldan bir hazır ayar seç.", "Scegli una preimpostazione a sinistra.");
        /// <summary>
        /// This wording assumes two paths: the Host loads a preset directly, and others turn it
        /// into proposals. It contains no count or name, so it can be shown as it stands.
        /// </summary>
        public static string HostOnlyLoad   => T("Seul l'Hôte charge un préréglage ; toi, tu peux le préparer en propositions.", "Only the Host loads a preset; you can prepare it as proposals.", "Nur der Gastgeber lädt eine Vorlage; du kannst sie als Vorschläge vorbereiten.", "Solo el Anfitrión carga un preajuste; tú puedes prepararlo como propuestas.", "Hazır ayarı yalnızca Ev Sahibi yükler; sen öneri olarak hazırlayabilirsin.", "Solo l'Host carica una preimpostazione; tu puoi prepararla come proposte.");
        /// <summary>
        /// Describes the read-only state during a running game; detecting that state is left to the
        /// caller.
        /// </summary>
        public static string ReadOnly       => T("Partie en cours — consultation seulement : les réglages se changent avant la partie.", "Game in progress — read only: settings are changed before the game.", "Partie läuft — nur Ansicht: Einstellungen werden vor der Partie geändert.", "Partida en curso — solo consulta: los ajustes se cambian antes de la partida.", "Oyun sürüyor — yalnızca görüntüleme: ayarlar oyundan önce değiştirilir.", "Partita in corso — solo consultazione: le impostazioni si cambiano prima della partita.");

        // Page d'accueil
        public static string Explanation    => T("Explications", "How it works", "Erklärung", "Explicación", "Açıklama", "Spiegazione");
        public static string NoWiki         => T("Pas encore d'explication pour ce mod.", "No explanation for this mod yet.", "Noch keine Erklärung für diesen Mod.", "Todavía no hay explicación para este mod.", "Bu mod için henüz açıklama yok.", "Ancora nessuna spiegazione per questa mod.");
        public static string GameRules      => T("Règles de la partie", "Rules of this game", "Regeln dieser Partie", "Reglas de la partida", "Bu oyunun kuralları", "Regole della partita");
        public static string ActiveMods     => T("Mods actifs", "Active mods", "Aktive Mods", "Mods activos", "Etkin modlar", "Mod attive");
        public static string NoActive       => T("Aucun mod actif : partie du jeu de base.", "No active mod: base game.", "Kein aktiver Mod: Basisspiel.", "Ningún mod activo: juego base.", "Etkin mod yok: temel oyun.", "Nessuna mod attiva: gioco base.");
        /// <summary>
        /// Not translated. The result is digits and a slash only, so Active(2, 5) is "2 / 5" in
        /// every language.
        /// </summary>
        public static string Active(int n, int total) => n + " / " + total;
        public static string NativeGroup    => T("Natives", "Native", "Original", "Nativas", "Orijinal", "Native");
        public static string GameRoles      => T("Rôles du jeu", "Game roles", "Spielrollen", "Roles del juego", "Oyun rolleri", "Ruoli del gioco");
        public static string PrimaryRoles   => T("Rôles principaux", "Main roles", "Hauptrollen", "Roles principales", "Ana roller", "Ruoli principali");
        public static string SecondaryRoles => T("Rôles secondaires", "Secondary roles", "Nebenrollen", "Roles secundarios", "İkincil roller", "Ruoli secondari");
        /// <summary>
        /// Upper-case tags shown with a role. The secondary tag also tells the reader that such a
        /// role comes on top of a main role, so both tags belong together.
        /// </summary>
        public static string PrimaryRoleTag   => T("RÔLE PRINCIPAL", "MAIN ROLE", "HAUPTROLLE", "ROL PRINCIPAL", "ANA ROL", "RUOLO PRINCIPALE");
        public static string SecondaryRoleTag => T("RÔLE SECONDAIRE · S'AJOUTE AU RÔLE PRINCIPAL", "SECONDARY ROLE · ADDED ON TOP OF THE MAIN ROLE", "NEBENROLLE · ZUSÄTZLICH ZUR HAUPTROLLE", "ROL SECUNDARIO · SE SUMA AL ROL PRINCIPAL", "İKİNCİL ROL · ANA ROLE EKLENİR", "RUOLO SECONDARIO · SI AGGIUNGE AL RUOLO PRINCIPALE");
        /// <summary>
        /// Pairs with NativeGroup to split groups into game-native and modded, in every language.
        /// </summary>
        public static string ModdedGroup    => T("Moddées", "Modded", "Gemoddet", "Modificadas", "Modlu", "Moddate");
        /// <summary>
        /// Counterpart of OpenVote; together they bracket the voting step in CouncilSteps.
        /// </summary>
        public static string CloseVote      => T("Clore le vote", "Close the vote", "Abstimmung beenden", "Cerrar la votación", "Oylamayı kapat", "Chiudi la votazione");
    }
}
