/*
 * Defines the fixed set of chapters shown in the book. Each chapter has a title, a tab label, a
 * description and a quote, all given in six languages. Every text is resolved through
 * Translations.Text each time a property is read, so no chosen language is stored here. The
 * constructor is private, so the static All array is the only source of instances. It lists the
 * summary chapter first, then six rule chapters with plain ids, then the council and presets
 * chapters. Code that walks All can tell the special pages from the rule chapters with IsSummary,
 * IsCouncil, IsPresets and HoldsMods.
 */
using LycansMods.Shared;

namespace LycansMod.Grimoire
{
    // A chapter of the book. Council and Presets are not about a rule.
    internal sealed class Chapter
    {
        /// <summary>
        /// The three special ids start with a NUL character, so none of them can equal the plain
        /// lowercase ids given to the rule chapters in All, such as "roles". The Is properties rely
        /// on that difference.
        /// </summary>
        public const string CouncilId  = "\0council";
        /// <summary>
        /// Marks the presets chapter, which describes a page rather than a rule, like the council
        /// chapter, so HoldsMods is false for it.
        /// </summary>
        public const string PresetsId  = "\0presets";
        /// <summary>
        /// Marks the summary chapter, the first entry of All; HoldsMods is false for it as well.
        /// </summary>
        public const string SummaryId  = "\0summary";

        /// <summary>
        /// Compared by value in the Is properties. For rule chapters it is the plain string passed
        /// in All; for special chapters it is one of the constants above.
        /// </summary>
        public readonly string Id;

        /// <summary>
        /// Each array holds the same text in six languages, in the order fr, en, de, es, tr, it
        /// that Pick passes to Translations.Text. An array with fewer than six entries makes Pick
        /// throw IndexOutOfRangeException when the property is read, not when the chapter is built.
        /// </summary>
        private readonly string[] _title, _tab, _description, _quote;

        /// <summary>
        /// Private, so the entries of All are the only chapters that exist; the arrays are kept by
        /// reference.
        /// </summary>
        private Chapter(string id, string[] title, string[] tab, string[] description, string[] quote)
        {
            // No argument is checked for null. A null array fails only later, with
            // NullReferenceException, when the matching property calls Pick.
            Id = id;
            _title = title; _tab = tab; _description = description; _quote = quote;
        }

        /// <summary>
        /// Each read calls Pick again, so the text returned follows whatever Translations.Text
        /// picks at that moment; nothing is cached.
        /// </summary>
        public string Title       { get { return Pick(_title); } }
        /// <summary>
        /// Tab is a shorter form than Title for most entries. For example, the summary chapter
        /// gives "Game" in English where its title is "This Game". Some entries, like "Roles", use
        /// the same word for both.
        /// </summary>
        public string Tab         { get { return Pick(_tab); } }
        /// <summary>
        /// Description and Quote go through the same Pick path as Title, so a short array breaks
        /// only its own property.
        /// </summary>
        public string Description { get { return Pick(_description); } }
        public string Quote       { get { return Pick(_quote); } }

        /// <summary>
        /// Uses ordinal string equality on Id. At most one of IsCouncil, IsPresets and IsSummary
        /// can be true, and when none is, HoldsMods is true. For example, the chapter with id
        /// "potions" gives false for all three checks and true for HoldsMods.
        /// </summary>
        public bool IsCouncil  { get { return Id == CouncilId; } }
        public bool IsPresets  { get { return Id == PresetsId; } }
        /// <summary>
        /// HoldsMods is built from these three checks. A chapter whose id matches none of the
        /// constants is therefore treated as a rule chapter, so a new special page needs its own
        /// constant and check.
        /// </summary>
        public bool IsSummary  { get { return Id == SummaryId; } }

        // A rule chapter.
        public bool HoldsMods  { get { return !IsCouncil && !IsPresets && !IsSummary; } }

        // fr, en, de, es, tr, it.
        private static string Pick(string[] t) { return Translations.Text(t[0], t[1], t[2], t[3], t[4], t[5]); }

        /// <summary>
        /// Any loop over All sees this order: summary, roles, potions, items, world, rules,
        /// players, council, presets. readonly fixes only the array reference, so its elements
        /// could still be replaced.
        /// </summary>
        public static readonly Chapter[] All =
        {
            new Chapter(SummaryId,
                new[] { "La Partie", "This Game", "Die Partie", "La Partida", "Bu Oyun", "La Partita" },
                new[] { "Partie", "Game", "Partie", "Partida", "Oyun", "Partita" },
                new[] { "Toutes les règles actives de cette partie, d'un coup d'œil. Clique sur un mod pour lire son explication.",
                        "Every active rule of this game at a glance. Click a mod to read how it works.",
                        "Alle aktiven Regeln dieser Partie auf einen Blick. Klicke auf einen Mod, um seine Erklärung zu lesen.",
                        "Todas las reglas activas de esta partida de un vistazo. Haz clic en un mod para leer su explicación.",
                        "Bu oyundaki tüm etkin kurallar tek bakışta. Açıklamasını okumak için bir moda tıkla.",
                        "Tutte le regole attive di questa partita a colpo d'occhio. Clicca su una mod per leggerne la spiegazione." },
                new[] { "« Nul n'est censé ignorer la loi du village. »",
                        "“No one may ignore the village law.”",
                        "„Unkenntnis des Dorfgesetzes schützt nicht.“",
                        "«Nadie puede ignorar la ley de la aldea.»",
                        "“Köyün yasasını kimse bilmezlikten gelemez.”",
                        "«Nessuno può ignorare la legge del villaggio.»" }),
            new Chapter("roles",
                new[] { "Les Rôles", "Roles", "Die Rollen", "Los Roles", "Roller", "I Ruoli" },
                new[] { "Rôles", "Roles", "Rollen", "Roles", "Roller", "Ruoli" },
                new[] { "Chaque manche, des villageois et des loups reçoivent un rôle secret qui change leur façon de jouer.",
                        "Each game, some villagers and wolves receive a secret role that changes the way they play.",
                        "In jeder Partie erhalten einige Dorfbewohner und Wölfe eine geheime Rolle, die ihre Spielweise verändert.",
                        "En cada partida, algunos aldeanos y lobos reciben un rol secreto que cambia su forma de jugar.",
                        "Her oyunda bazı köylüler ve kurtlar, oynama şekillerini değiştiren gizli bir rol alır.",
                        "In ogni partita, alcuni abitanti e lupi ricevono un ruolo segreto che cambia il loro modo di giocare." },
                new[] { "« Nul ne sait qui se cache derrière le visage de son voisin. »",
                        "“No one knows who hides behind their neighbour's face.”",
                        "„Niemand weiß, wer sich hinter dem Gesicht seines Nachbarn verbirgt.“",
                        "«Nadie sabe quién se esconde tras el rostro de su vecino.»",
                        "“Kimse komşusunun yüzünün ardında kimin saklandığını bilmez.”",
                        "«Nessuno sa chi si nasconde dietro il volto del proprio vicino.»" }),
            new Chapter("potions",
                new[] { "Les Potions", "Potions", "Die Tränke", "Las Pociones", "İksirler", "Le Pozioni" },
                new[] { "Potions", "Potions", "Tränke", "Pociones", "İksirler", "Pozioni" },
                new[] { "Les fioles trouvées au village peuvent sauver… ou condamner celui qui les boit.",
                        "The vials found in the village can save… or doom whoever drinks them.",
                        "Die im Dorf gefundenen Fläschchen können retten… oder den verdammen, der sie trinkt.",
                        "Los frascos encontrados en la aldea pueden salvar… o condenar a quien los bebe.",
                        "Köyde bulunan şişeler içeni kurtarabilir… ya da mahvedebilir.",
                        "Le fiale trovate nel villaggio possono salvare… o condannare chi le beve." },
                new[] { "« Bois, et découvre ce que la nuit t'a réservé. »",
                        "“Drink, and discover what the night has in store for you.”",
                        "„Trink, und entdecke, was die Nacht für dich bereithält.“",
                        "«Bebe, y descubre lo que la noche te reserva.»",
                        "“İç ve gecenin sana neler sakladığını keşfet.”",
                        "«Bevi, e scopri cosa ti riserva la notte.»" }),
            new Chapter("items",
                new[] { "Les Objets", "Items", "Die Gegenstände", "Los Objetos", "Eşyalar", "Gli Oggetti" },
                new[] { "Objets", "Items", "Gegenstände", "Objetos", "Eşyalar", "Oggetti" },
                new[] { "Outils et trouvailles qui aident à survivre, à se cacher ou à chasser.",
                        "Tools and finds that help you survive, hide or hunt.",
                        "Werkzeuge und Fundstücke, die beim Überleben, Verstecken oder Jagen helfen.",
                        "Herramientas y hallazgos que ayudan a sobrevivir, esconderse o cazar.",
                        "Hayatta kalmaya, saklanmaya ya da avlanmaya yardım eden aletler ve buluntular.",
                        "Strumenti e scoperte che aiutano a sopravvivere, nascondersi o cacciare." },
                new[] { "« Une lanterne allumée rassure. Éteinte, elle protège. »",
                        "“A lit lantern reassures. Put out, it protects.”",
                        "„Eine brennende Laterne beruhigt. Gelöscht beschützt sie.“",
                        "«Un farol encendido tranquiliza. Apagado, protege.»",
                        "“Yanan bir fener insanı rahatlatır. Sönmüşse korur.”",
                        "«Una lanterna accesa rassicura. Spenta, protegge.»" }),
            new Chapter("world",
                new[] { "Le Monde", "The World", "Die Welt", "El Mundo", "Dünya", "Il Mondo" },
                new[] { "Monde", "World", "Welt", "Mundo", "Dünya", "Mondo" },
                new[] { "La nuit, le ciel et le brouillard décident de ce que chacun peut voir.",
                        "Night, sky and fog decide what everyone can see.",
                        "Nacht, Himmel und Nebel bestimmen, was jeder sehen kann.",
                        "La noche, el cielo y la niebla deciden lo que cada uno puede ver.",
                        "Gece, gökyüzü ve sis herkesin neyi görebileceğine karar verir.",
                        "La notte, il cielo e la nebbia decidono ciò che ognuno può vedere." },
                new[] { "« Lorsque la lune se lève, les règles changent. »",
                        "“When the moon rises, the rules change.”",
                        "„Wenn der Mond aufgeht, ändern sich die Regeln.“",
                        "«Cuando sale la luna, las reglas cambian.»",
                        "“Ay doğduğunda kurallar değişir.”",
                        "«Quando sorge la luna, le regole cambiano.»" }),
            new Chapter("rules",
                new[] { "Les Règles", "The Rules", "Die Regeln", "Las Reglas", "Kurallar", "Le Regole" },
                new[] { "Règles", "Rules", "Regeln", "Reglas", "Kurallar", "Regole" },
                new[] { "Ce que chacun a le droit de faire, de jour comme de nuit.",
                        "What everyone is allowed to do, by day and by night.",
                        "Was jeder tun darf, bei Tag und bei Nacht.",
                        "Lo que cada uno puede hacer, de día y de noche.",
                        "Herkesin gündüz ve gece neler yapabileceği.",
                        "Ciò che ognuno può fare, di giorno e di notte." },
                new[] { "« La loi du village vaut aussi pour les loups. »",
                        "“The village law applies to wolves too.”",
                        "„Das Gesetz des Dorfes gilt auch für die Wölfe.“",
                        "«La ley de la aldea también vale para los lobos.»",
                        "“Köyün yasası kurtlar için de geçerlidir.”",
                        "«La legge del villaggio vale anche per i lupi.»" }),
            new Chapter("players",
                new[] { "Les Joueurs", "Players", "Die Spieler", "Los Jugadores", "Oyuncular", "I Giocatori" },
                new[] { "Joueurs", "Players", "Spieler", "Jugadores", "Oyuncular", "Giocatori" },
                new[] { "L'apparence et les outils personnels de chaque joueur.",
                        "Each player's look and personal tools.",
                        "Aussehen und persönliche Werkzeuge jedes Spielers.",
                        "La apariencia y las herramientas personales de cada jugador.",
                        "Her oyuncunun görünümü ve kişisel araçları.",
                        "L'aspetto e gli strumenti personali di ogni giocatore." },
                new[] { "« Chacun se montre tel qu'il veut être vu. »",
                        "“Everyone shows themselves as they wish to be seen.”",
                        "„Jeder zeigt sich so, wie er gesehen werden will.“",
                        "«Cada uno se muestra como quiere ser visto.»",
                        "“Herkes kendini görülmek istediği gibi gösterir.”",
                        "«Ognuno si mostra come vuole essere visto.»" }),

            new Chapter(CouncilId,
                new[] { "Le Conseil", "The Council", "Der Rat", "El Consejo", "Konsey", "Il Consiglio" },
                new[] { "Conseil", "Council", "Rat", "Consejo", "Konsey", "Consiglio" },
                new[] { "Chaque joueur peut suggérer une nouvelle règle. Mais seul l'Hôte possède le pouvoir d'autoriser sa mise au vote.",
                        "Every player can suggest a new rule. But only the Host has the power to put it to the vote.",
                        "Jeder Spieler kann eine neue Regel vorschlagen. Aber nur der Gastgeber darf sie zur Abstimmung stellen.",
                        "Cualquier jugador puede proponer una nueva regla. Pero solo el Anfitrión puede someterla a votación.",
                        "Her oyuncu yeni bir kural önerebilir. Ama onu oylamaya yalnızca Ev Sahibi sunabilir.",
                        "Ogni giocatore può proporre una nuova regola. Ma solo l'Host può metterla ai voti." },
                new[] { "« Une proposition n'est qu'une idée. L'Hôte ouvre le débat. Le village décide. »",
                        "“A proposal is only an idea. The Host opens the debate. The village decides.”",
                        "„Ein Vorschlag ist nur eine Idee. Der Gastgeber eröffnet die Debatte. Das Dorf entscheidet.“",
                        "«Una propuesta es solo una idea. El Anfitrión abre el debate. La aldea decide.»",
                        "“Bir öneri sadece bir fikirdir. Ev Sahibi tartışmayı açar. Köy karar verir.”",
                        "«Una proposta è solo un'idea. L'Host apre il dibattito. Il villaggio decide.»" }),
            new Chapter(PresetsId,
                new[] { "Les Préréglages", "Presets", "Voreinstellungen", "Preajustes", "Hazır Ayarlar", "Preimpostazioni" },
                new[] { "Préréglages", "Presets", "Vorlagen", "Preajustes", "Hazır", "Preimpostazioni" },
                new[] { "Enregistre les règles de ta partie pour les retrouver d'un clic, ou partage-les avec tes amis.",
                        "Save your game's rules to load them in one click, or share them with your friends.",
                        "Speichere die Regeln deiner Partie, um sie mit einem Klick zu laden, oder teile sie mit Freunden.",
                        "Guarda las reglas de tu partida para cargarlas con un clic, o compártelas con tus amigos.",
                        "Oyununun kurallarını tek tıkla yüklemek için kaydet ya da arkadaşlarınla paylaş.",
                        "Salva le regole della tua partita per ricaricarle con un clic, o condividile con gli amici." },
                new[] { "« Chaque village a ses coutumes. »",
                        "“Every village has its customs.”",
                        "„Jedes Dorf hat seine Bräuche.“",
                        "«Cada aldea tiene sus costumbres.»",
                        "“Her köyün kendi gelenekleri vardır.”",
                        "«Ogni villaggio ha le sue usanze.»" }),
        };
    }
}
