/*
 * Holds the grimoire's interface text. Each static member, on every read, hands six literal
 * translations to the shared Translations.Text helper through T and returns whatever that helper
 * picks. Nothing is stored, so each access calls the helper again. Members that take numbers or a
 * name splice those values into all six strings before the call, while ColorValue and Player
 * append theirs after it, so the value lands in the same spot in every language. Active alone
 * bypasses the helper and reads the same in every language.
 */
using LycansMods.Shared;

namespace LycansMod.Grimoire
{
    internal static class S
    {
        #region Helpers
        /// <summary>
        /// Arguments always go in the order French, English, German, Spanish, Turkish, Italian,
        /// passed unchanged to Translations.Text. All six are plain strings, so swapping two in a
        /// call still compiles and simply shows one language's text under another.
        /// </summary>
        private static string T(string fr, string en, string de, string es, string tr, string it)
        {
            return LycansMods.Shared.Translations.Text(fr, en, de, es, tr, it);
        }
        #endregion

        #region Barre du haut
        /// <summary>
        /// This is expression-bodied, like every property in this class, so T runs again on each
        /// read. Copying the result into a field would keep whichever text the helper returned at
        /// that moment.
        /// </summary>
        public static string Chapter => T("CHAPITRE", "CHAPTER", "KAPITEL", "CAPÍTULO", "BÖLÜM", "CAPITOLO");
        public static string Previous => T("← Précédent", "← Previous", "← Zurück", "← Anterior", "← Önceki", "← Precedente");
        public static string Next => T("Suivant →", "Next →", "Weiter →", "Siguiente →", "Sonraki →", "Successivo →");
        public static string Close => T("Fermer", "Close", "Schließen", "Cerrar", "Kapat", "Chiudi");
        public static string Language => T("Langue", "Language", "Sprache", "Idioma", "Dil", "Lingua");
        /// <summary>
        /// Each language names its own cancel key label inside the prompt. This member only
        /// supplies the words and does no key handling itself.
        /// </summary>
        public static string KeysPress => T("Appuie sur une touche… (Échap : annuler)",
            "Press a key… (Esc: cancel)", "Taste drücken… (Esc: abbrechen)",
            "Pulsa una tecla… (Esc: cancelar)", "Bir tuşa bas… (Esc: iptal)",
            "Premi un tasto… (Esc: annulla)");
        /// <summary>
        /// The sentence tells the reader that red marks a shared key. The colour itself is not
        /// chosen here; Palette offers Red and RedLight.
        /// </summary>
        public static string KeysDuplicate => T("Rouge : touche aussi utilisée par un autre mod.",
            "Red: key also used by another mod.", "Rot: Taste wird auch von einem anderen Mod benutzt.",
            "Rojo: tecla también usada por otro mod.", "Kırmızı: tuş başka bir modda da kullanılıyor.",
            "Rosso: tasto usato anche da un altro mod.");
        public static string AppearanceTab => T("Apparence", "Look", "Aussehen", "Apariencia", "Görünüm", "Aspetto");
        public static string NoSkinColors => T("Ce skin n'a pas de variantes de couleur : ta couleur se voit sur ton nom.",
            "This skin has no colour variants: your colour shows on your name.",
            "Dieser Skin hat keine Farbvarianten: Deine Farbe zeigt sich an deinem Namen.",
            "Esta skin no tiene variantes de color: tu color se ve en tu nombre.",
            "Bu görünümün renk seçenekleri yok: rengin adında görünür.",
            "Questa skin non ha varianti di colore: il tuo colore si vede sul nome.");
        public static string AppearanceTitle => T("Ton apparence", "Your look", "Dein Aussehen", "Tu apariencia", "Görünümün", "Il tuo aspetto");
        public static string AppearanceReadOnly => T("La partie a commencé : l'apparence se change dans le salon.",
            "The game has started: your look can be changed in the lobby.",
            "Die Partie läuft: Das Aussehen wird in der Lobby geändert.",
            "La partida ha empezado: la apariencia se cambia en la sala.",
            "Oyun başladı: görünüm lobide değiştirilir.",
            "La partita è iniziata: l'aspetto si cambia nella lobby.");
        public static string AppearanceNoGame => T("Rejoins une partie pour voir ton personnage.",
            "Join a game to see your character.", "Tritt einer Partie bei, um deine Figur zu sehen.",
            "Únete a una partida para ver tu personaje.", "Karakterini görmek için bir oyuna katıl.",
            "Entra in una partita per vedere il tuo personaggio.");
        public static string PreviewLobbyOnly => T("Aperçu disponible dans le salon.", "Preview available in the lobby.",
            "Vorschau in der Lobby verfügbar.", "Vista previa disponible en la sala.",
            "Önizleme lobide kullanılabilir.", "Anteprima disponibile nella lobby.");
        public static string Villager => T("Villageois", "Villager", "Dorfbewohner", "Aldeano", "Köylü", "Abitante");
        public static string Wolf => T("Loup", "Wolf", "Wolf", "Lobo", "Kurt", "Lupo");
        public static string VillagerSkin => T("Skin de villageois", "Villager skin", "Dorfbewohner-Skin", "Skin de aldeano", "Köylü görünümü", "Skin da abitante");
        public static string WolfSkin => T("Skin de loup", "Wolf skin", "Wolfs-Skin", "Skin de lobo", "Kurt görünümü", "Skin da lupo");
        public static string GameLook => T("Apparence du jeu", "Game look", "Spiel-Aussehen", "Apariencia del juego", "Oyun görünümü", "Aspetto del gioco");
        /// <summary>
        /// Inside S, the simple name Color resolves to this string property. Any code added to this
        /// class that needs UnityEngine.Color must therefore qualify it.
        /// </summary>
        public static string Color => T("Couleur", "Colour", "Farbe", "Color", "Renk", "Colore");
        /// <summary>
        /// Only the word goes through T; the numbers are appended afterwards in the same layout for
        /// every language. With English, n = 2 and count = 5 give "Colour 2 / 5". Neither value is
        /// checked, so the caller decides whether n starts at 1.
        /// </summary>
        public static string ColorValue(int n, int count) =>
            T("Couleur ", "Colour ", "Farbe ", "Color ", "Renk ", "Colore ") + n + " / " + count;
        public static string Hat => T("Chapeau", "Hat", "Hut", "Sombrero", "Şapka", "Cappello");
        public static string NoHat => T("Aucun chapeau", "No hat", "Kein Hut", "Sin sombrero", "Şapka yok", "Nessun cappello");
        /// <summary>
        /// Four languages share the same word and only Turkish differs. It still goes through T so
        /// that every entry is read the same way.
        /// </summary>
        public static string Auto => T("Auto", "Auto", "Auto", "Auto", "Otomatik", "Auto");

        public static string HowItWorks => T("Comment ça marche", "How it works",
            "So funktioniert es", "Cómo funciona", "Nasıl çalışır", "Come funziona");
        /// <summary>
        /// Each language's five numbered steps are joined with + into one string, and \n breaks the
        /// lines. Every step in one language must keep its place relative to the other languages'
        /// steps, because only one whole block is returned.
        /// </summary>
        public static string CouncilSteps => T(
            "1. Un joueur modifie un réglage : il devient un brouillon.\n" +
            "2. Il l'envoie à l'Hôte.\n" +
            "3. L'Hôte ouvre le vote, ou le rejette.\n" +
            "4. Le village vote ; l'Hôte clôt le vote.\n" +
            "5. Acceptée : la règle s'applique pour tous.",
            "1. A player changes a setting: it becomes a draft.\n" +
            "2. They send it to the Host.\n" +
            "3. The Host opens the vote, or rejects it.\n" +
            "4. The village votes; the Host closes the vote.\n" +
            "5. Accepted: the rule applies to everyone.",
            "1. Ein Spieler ändert eine Einstellung: Sie wird zum Entwurf.\n" +
            "2. Er schickt sie an den Gastgeber.\n" +
            "3. Der Gastgeber eröffnet die Abstimmung oder lehnt ab.\n" +
            "4. Das Dorf stimmt ab; der Gastgeber beendet die Abstimmung.\n" +
            "5. Angenommen: Die Regel gilt für alle.",
            "1. Un jugador cambia un ajuste: se convierte en borrador.\n" +
            "2. Lo envía al Anfitrión.\n" +
            "3. El Anfitrión abre la votación o la rechaza.\n" +
            "4. La aldea vota; el Anfitrión cierra la votación.\n" +
            "5. Aceptada: la regla se aplica a todos.",
            "1. Bir oyuncu bir ayarı değiştirir: taslak olur.\n" +
            "2. Onu Ev Sahibine gönderir.\n" +
            "3. Ev Sahibi oylamayı açar ya da reddeder.\n" +
            "4. Köy oy verir; Ev Sahibi oylamayı kapatır.\n" +
            "5. Kabul edildi: kural herkes için geçerli olur.",
            "1. Un giocatore modifica un'impostazione: diventa una bozza.\n" +
            "2. La invia all'Host.\n" +
            "3. L'Host apre la votazione, o la rifiuta.\n" +
            "4. Il villaggio vota; l'Host chiude la votazione.\n" +
            "5. Accettata: la regola vale per tutti.");
        public static string Contents => T("Sommaire", "Contents", "Inhalt", "Índice", "İçindekiler", "Indice");
        #endregion

        #region Placements
        public static string NoModInChapter =>
            T("Aucun mod installé dans ce chapitre.", "No mod installed in this chapter.",
                "Kein Mod in diesem Kapitel installiert.", "Ningún mod instalado en este capítulo.",
                "Bu bölümde yüklü mod yok.", "Nessuna mod installata in questo capitolo.");
        /// <summary>
        /// Lowercase in every language, unlike Enabled further down.
        /// </summary>
        public static string Disabled => T("désactivé", "disabled", "deaktiviert", "desactivado", "kapalı", "disattivata");

        public static string Footer =>
            T("Grimoire des règles", "Book of Rules", "Buch der Regeln", "Grimorio de las reglas", "Kurallar Kitabı", "Grimorio delle regole");
        /// <summary>
        /// This is one of three banners, alongside BannerPlayer and BannerReadOnly, each worded for
        /// one situation. The three are: the host whose edits apply at once, a player whose edits
        /// become Council proposals, and a player who can only read because the Council mod is
        /// absent. Choosing between them happens outside this class.
        /// </summary>
        public static string BannerHost => T("Hôte — tes changements s'appliquent tout de suite, pour tous.",
            "Host — your changes apply right away, for everyone.",
            "Gastgeber — deine Änderungen gelten sofort für alle.",
            "Anfitrión — tus cambios se aplican al instante, para todos.",
            "Ev Sahibi — değişikliklerin hemen herkes için geçerli olur.",
            "Host — le tue modifiche si applicano subito, per tutti.");
        public static string BannerPlayer => T("Joueur — tes changements deviennent des propositions pour le Conseil.",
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
        /// Uppercase in every language; Spanish and English share the same word.
        /// </summary>
        public static string Error => T("ERREUR", "ERROR", "FEHLER", "ERROR", "HATA", "ERRORE");
        public static string BlankPage => T("Page blanche", "Blank page", "Leere Seite", "Página en blanco", "Boş sayfa", "Pagina bianca");
        public static string NoModHere => T("Aucun mod de ce chapitre n'est installé.", "No mod from this chapter is installed.",
            "Kein Mod dieses Kapitels ist installiert.", "Ningún mod de este capítulo está instalado.",
            "Bu bölümden hiçbir mod yüklü değil.", "Nessuna mod di questo capitolo è installata.");
        public static string Enabled => T("Activé", "Enabled", "Aktiviert", "Activado", "Etkin", "Attivata");
        public static string EnabledDescription => T("Active ou désactive ce mod pour la partie.", "Turns this mod on or off for the game.",
            "Schaltet diesen Mod für die Partie ein oder aus.", "Activa o desactiva este mod para la partida.",
            "Bu modu oyun için açar ya da kapatır.", "Attiva o disattiva questa mod per la partita.");
        /// <summary>
        /// German is the only language where Yes differs in its first letter. Spanish and Italian
        /// reuse the English "No" for No below.
        /// </summary>
        public static string Yes => T("Oui", "Yes", "Ja", "Sí", "Evet", "Sì");
        public static string No => T("Non", "No", "Nein", "No", "Hayır", "No");
        #endregion

        #region Vote
        public static string Proposed => T("Proposé", "Proposed", "Vorgeschlagen", "Propuesto", "Önerilen", "Proposto");
        /// <summary>
        /// Lowercase, like Disabled, in contrast with the capitalised Proposed above it.
        /// </summary>
        public static string Current => T("actuel", "current", "aktuell", "actual", "şu anki", "attuale");
        public static string ProposedChange => T("Modification proposée", "Proposed change", "Vorgeschlagene Änderung", "Cambio propuesto", "Önerilen değişiklik", "Modifica proposta");
        public static string Cancel => T("Annuler", "Cancel", "Abbrechen", "Cancelar", "İptal", "Annulla");
        public static string SendToHost => T("Envoyer à l'Hôte", "Send to the Host", "An den Gastgeber senden", "Enviar al Anfitrión", "Ev Sahibine gönder", "Invia all'Host");
        /// <summary>
        /// The count is concatenated into each language's text before T is called, so all six
        /// strings are built on every call. In English, n = 3 gives "… and 3 more". Only French
        /// marks a possible plural, and Italian moves the number to the end.
        /// </summary>
        public static string AndMore(int n) => T("… et " + n + " autre(s)", "… and " + n + " more", "… und " + n + " weitere", "… y " + n + " más", "… ve " + n + " tane daha", "… e altri " + n);

        public static string VillageCouncil => T("Conseil du Village", "Village Council", "Dorfrat", "Consejo de la Aldea", "Köy Konseyi", "Consiglio del Villaggio");
        /// <summary>
        /// Each language wraps the mod name in its own quotation marks: French and Spanish « »,
        /// German „ “, and curly quotes elsewhere. The name itself stays untranslated.
        /// </summary>
        public static string CouncilMissing => T("Le mod « Lycans Council » n'est pas installé.",
            "The “Lycans Council” mod is not installed.", "Der Mod „Lycans Council“ ist nicht installiert.",
            "El mod «Lycans Council» no está instalado.", "“Lycans Council” modu yüklü değil.",
            "La mod «Lycans Council» non è installata.");
        public static string NoProposal => T("Aucune proposition en cours. Modifie un réglage dans un chapitre pour en préparer une.",
            "No proposal yet. Change a setting in a chapter to prepare one.",
            "Noch keine Vorschläge. Ändere eine Einstellung in einem Kapitel, um einen vorzubereiten.",
            "Ninguna propuesta en curso. Cambia un ajuste en un capítulo para preparar una.",
            "Henüz öneri yok. Bir öneri hazırlamak için bir bölümde ayar değiştir.",
            "Nessuna proposta in corso. Modifica un'impostazione in un capitolo per prepararne una.");
        /// <summary>
        /// This and the next three labels name the proposal stages described in CouncilSteps:
        /// waiting for the host, voting, accepted and rejected.
        /// </summary>
        public static string PendingHost => T("En attente de l'Hôte", "Waiting for the Host", "Wartet auf den Gastgeber", "Esperando al Anfitrión", "Ev Sahibi bekleniyor", "In attesa dell'Host");
        public static string Voting => T("Au vote", "Voting", "Abstimmung läuft", "En votación", "Oylamada", "In votazione");
        public static string Accepted => T("Acceptée", "Accepted", "Angenommen", "Aceptada", "Kabul edildi", "Accettata");
        public static string Rejected => T("Rejetée", "Rejected", "Abgelehnt", "Rechazada", "Reddedildi", "Rifiutata");
        public static string ProposedBy => T("Proposée par", "Proposed by", "Vorgeschlagen von", "Propuesta por", "Öneren", "Proposta da");
        /// <summary>
        /// The id is appended after translation, so only the prefix changes by language. In
        /// English, id 4 gives "player #4", and French gives "le joueur #4".
        /// </summary>
        public static string Player(int id) => T("le joueur #", "player #", "Spieler #", "el jugador #", "oyuncu #", "il giocatore #") + id;
        public static string Reject => T("Rejeter", "Reject", "Ablehnen", "Rechazar", "Reddet", "Rifiuta");
        public static string OpenVote => T("Ouvrir le vote", "Open the vote", "Abstimmung starten", "Abrir la votación", "Oylamayı aç", "Apri la votazione");
        public static string CloseVote => T("Clore le vote", "Close the vote", "Abstimmung beenden", "Cerrar la votación", "Oylamayı kapat", "Chiudi la votazione");
        /// <summary>
        /// Both counts are spliced into all six strings before T picks one. In English, yes = 3 and
        /// no = 1 give "3 for · 1 against". Negative or zero counts are printed as they are.
        /// </summary>
        public static string Votes(int yes, int no) => T(
            yes + " pour · " + no + " contre", yes + " for · " + no + " against",
            yes + " dafür · " + no + " dagegen", yes + " a favor · " + no + " en contra",
            yes + " evet · " + no + " hayır", yes + " a favore · " + no + " contro");
        /// <summary>
        /// Turkish reuses the same words as Yes and No for For and Against, while the other
        /// languages use separate wording.
        /// </summary>
        public static string For => T("Pour", "For", "Dafür", "A favor", "Evet", "A favore");
        public static string Against => T("Contre", "Against", "Dagegen", "En contra", "Hayır", "Contro");
        #endregion

        #region Préréglages
        public static string SavedPresets => T("Préréglages enregistrés", "Saved presets", "Gespeicherte Vorlagen", "Preajustes guardados", "Kayıtlı hazır ayarlar", "Preimpostazioni salvate");
        public static string GamePresets => T("Préréglages de partie", "Game presets", "Spielvorlagen", "Preajustes de partida", "Oyun hazır ayarları", "Preimpostazioni di partita");
        public static string SaveCurrent => T("Enregistrer les réglages actuels", "Save the current settings", "Aktuelle Einstellungen speichern",
            "Guardar los ajustes actuales", "Mevcut ayarları kaydet", "Salva le impostazioni attuali");
        public static string PresetName => T("Nom du préréglage…", "Preset name…", "Name der Vorlage…", "Nombre del preajuste…", "Hazır ayar adı…", "Nome della preimpostazione…");
        public static string Save => T("Enregistrer", "Save", "Speichern", "Guardar", "Kaydet", "Salva");
        /// <summary>
        /// The name is placed between each language's own quotation marks. In English, "Quick"
        /// gives “Quick” saved. A null name concatenates as an empty string, which leaves empty
        /// quotes.
        /// </summary>
        public static string Saved(string name) => T("« " + name + " » enregistré.", "“" + name + "” saved.",
            "„" + name + "“ gespeichert.", "«" + name + "» guardado.", "“" + name + "” kaydedildi.", "«" + name + "» salvato.");
        public static string Load => T("Charger", "Load", "Laden", "Cargar", "Yükle", "Carica");
        /// <summary>
        /// There is no special case for zero, so n = 0 reads "0 setting(s) changed." in English.
        /// Plurals are handled by "(s)" or "/e" suffixes rather than by branching on n.
        /// </summary>
        public static string Loaded(int n) => T(n + " réglage(s) changé(s).", n + " setting(s) changed.", n + " Einstellung(en) geändert.",
            n + " ajuste(s) cambiado(s).", n + " ayar değişti.", n + " impostazione/i modificata/e.");
        public static string ProposeAll => T("Préparer en propositions", "Prepare as proposals", "Als Vorschläge vorbereiten",
            "Preparar como propuestas", "Öneri olarak hazırla", "Prepara come proposte");
        public static string Delete => T("Supprimer", "Delete", "Löschen", "Eliminar", "Sil", "Elimina");
        public static string BuiltIn => T("intégré", "built-in", "eingebaut", "integrado", "yerleşik", "integrato");
        public static string Vanilla => T("Jeu de base (aucun mod)", "Base game (no mods)", "Basisspiel (keine Mods)",
            "Juego base (sin mods)", "Temel oyun (mod yok)", "Gioco base (nessuna mod)");
        /// <summary>
        /// In English, n = 2 and total = 5 give "2 / 5 mods enabled". The values are printed
        /// without any check that n does not exceed total.
        /// </summary>
        public static string ModsEnabled(int n, int total) => T(n + " / " + total + " mods activés", n + " / " + total + " mods enabled",
            n + " / " + total + " Mods aktiviert", n + " / " + total + " mods activados", n + " / " + total + " mod etkin", n + " / " + total + " mod attivate");
        /// <summary>
        /// Unlike Loaded, zero gets its own sentence, so an identical preset reads as "Same as the
        /// current settings." instead of a count.
        /// </summary>
        public static string Differences(int n)
        {
            if (n == 0)
                return T("Identique aux réglages actuels.", "Same as the current settings.",
                    "Entspricht den aktuellen Einstellungen.", "Igual a los ajustes actuales.",
                    "Mevcut ayarlarla aynı.", "Uguale alle impostazioni attuali.");
            // The non-zero text ends with a colon, so it reads as a lead-in to what follows.
            // Turkish places the number mid-sentence, which is why the count is inserted per
            // language rather than prefixed once.
            return T(n + " différence(s) avec les réglages actuels :", n + " difference(s) from the current settings:",
                n + " Unterschied(e) zu den aktuellen Einstellungen:",
                n + " diferencia(s) con los ajustes actuales:", "Mevcut ayarlarla " + n + " fark:",
                n + " differenza/e rispetto alle impostazioni attuali:");
        }
        public static string ChoosePreset => T("Choisis un préréglage à gauche.", "Pick a preset on the left.",
                    "Wähle links eine Vorlage.", "Elige un preajuste a la izquierda.",
                    "Soldan bir hazır ayar seç.", "Scegli una preimpostazione a sinistra.");
        /// <summary>
        /// Addressed to a non-host player. It pairs the refusal to load with the alternative
        /// offered by ProposeAll.
        /// </summary>
        public static string HostOnlyLoad => T("Seul l'Hôte charge un préréglage ; toi, tu peux le préparer en propositions.",
            "Only the Host loads a preset; you can prepare it as proposals.",
            "Nur der Gastgeber lädt eine Vorlage; du kannst sie als Vorschläge vorbereiten.",
            "Solo el Anfitrión carga un preajuste; tú puedes prepararlo como propuestas.",
            "Hazır ayarı yalnızca Ev Sahibi yükler; sen öneri olarak hazırlayabilirsin.",
            "Solo l'Host carica una preimpostazione; tu puoi prepararla come proposte.");
        /// <summary>
        /// This covers settings during a game, while AppearanceReadOnly covers the character's
        /// look. The two are separate members with their own wording.
        /// </summary>
        public static string ReadOnly => T("Partie en cours — consultation seulement : les réglages se changent avant la partie.",
            "Game in progress — read only: settings are changed before the game.",
            "Partie läuft — nur Ansicht: Einstellungen werden vor der Partie geändert.",
            "Partida en curso — solo consulta: los ajustes se cambian antes de la partida.",
            "Oyun sürüyor — yalnızca görüntüleme: ayarlar oyundan önce değiştirilir.",
            "Partita in corso — solo consultazione: le impostazioni si cambiano prima della partita.");
        #endregion

        #region Fiches dans le chapitre
        /// <summary>
        /// The English text "How it works" is the same as HowItWorks, even though the other
        /// languages use a different word here.
        /// </summary>
        public static string Explanation => T("Explications", "How it works", "Erklärung", "Explicación", "Açıklama", "Spiegazione");
        public static string NoWiki => T("Pas encore d'explication pour ce mod.", "No explanation for this mod yet.",
            "Noch keine Erklärung für diesen Mod.", "Todavía no hay explicación para este mod.",
            "Bu mod için henüz açıklama yok.", "Ancora nessuna spiegazione per questa mod.");
        #endregion

        #region Liste des mods (journal)
        public static string GameRules => T("Règles de la partie", "Rules of this game", "Regeln dieser Partie",
            "Reglas de la partida", "Bu oyunun kuralları", "Regole della partita");
        public static string ActiveMods => T("Mods actifs", "Active mods", "Aktive Mods", "Mods activos", "Etkin modlar", "Mod attive");
        public static string NoActive => T("Aucun mod actif : partie du jeu de base.", "No active mod: base game.",
            "Kein aktiver Mod: Basisspiel.", "Ningún mod activo: juego base.", "Etkin mod yok: temel oyun.", "Nessuna mod attiva: gioco base.");
        /// <summary>
        /// Never translated, because the value is only two numbers and a slash. For example, 3 and
        /// 7 give "3 / 7" in every language.
        /// </summary>
        public static string Active(int n, int total) => n + " / " + total;
        /// <summary>
        /// NativeGroup and ModdedGroup below are the two group headings in the mod list. German
        /// renders this one as "Original".
        /// </summary>
        public static string NativeGroup => T("Natives", "Native", "Original", "Nativas", "Orijinal", "Native");
        public static string GameRoles => T("Rôles du jeu", "Game roles", "Spielrollen", "Roles del juego", "Oyun rolleri", "Ruoli del gioco");
        public static string PrimaryRoles => T("Rôles principaux", "Main roles", "Hauptrollen", "Roles principales", "Ana roller", "Ruoli principali");
        public static string SecondaryRoles => T("Rôles secondaires", "Secondary roles", "Nebenrollen", "Roles secundarios", "İkincil roller", "Ruoli secondari");
        public static string PrimaryRoleTag => T("RÔLE PRINCIPAL", "MAIN ROLE", "HAUPTROLLE", "ROL PRINCIPAL", "ANA ROL", "RUOLO PRINCIPALE");
        /// <summary>
        /// Unlike PrimaryRoleTag, the tag also says that the role is added on top of the main role.
        /// Every language keeps the uppercase and the middle dot separator.
        /// </summary>
        public static string SecondaryRoleTag => T("RÔLE SECONDAIRE · S'AJOUTE AU RÔLE PRINCIPAL",
            "SECONDARY ROLE · ADDED ON TOP OF THE MAIN ROLE", "NEBENROLLE · ZUSÄTZLICH ZUR HAUPTROLLE",
            "ROL SECUNDARIO · SE SUMA AL ROL PRINCIPAL", "İKİNCİL ROL · ANA ROLE EKLENİR",
            "RUOLO SECONDARIO · SI AGGIUNGE AL RUOLO PRINCIPALE");
        /// <summary>
        /// Plural and feminine forms are used in French and Italian, to match the group name
        /// NativeGroup uses.
        /// </summary>
        public static string ModdedGroup => T("Moddées", "Modded", "Gemoddet", "Modificadas", "Modlu", "Moddate");
        #endregion
    }
}
