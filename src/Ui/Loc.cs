/*
 * Translates the mod's Portuguese UI strings into the game's current language and reports whether
 * that language uses the pixel font. Refresh polls the game's language code at most once a second
 * and caches the chosen column and the font flag; PixelFontLanguage, T and F all call it first.
 * Init lazily splits Table into a dictionary of whole-string keys and a list of regex templates
 * built from rows with placeholders. T tries the dictionary, then the templates, translating
 * captured arguments recursively. F picks a format string by its Portuguese key and translates
 * string arguments before formatting. Text with no entry comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AtomicropsOnline.Ui
{
    /// <summary>
    /// Tradução dos menus embutidos da mod. A fonte (pixel/acento) segue o jogo: troca junto com ele pelo FuryLanguageManager.IsLanguagePixelFont.
    /// A tabela cobre as telas e mensagens do mod; o que não estiver nela passa em PT-BR.
    /// </summary>
    internal static class Loc
    {
        /// <summary>
        /// Declaration order is the column order of every Table row: (int)_lang is used directly as
        /// the array index, so Pt is column 0 (the key), En column 1 and so on. A new language
        /// needs a member here and a cell in the same position in every row.
        /// </summary>
        private enum L { Pt, En, Es, Fr, De }

        /// <summary>
        /// These defaults hold until the first Refresh succeeds; while _lang is Pt, T and F return
        /// the Portuguese text untouched.
        /// </summary>
        private static L _lang = L.Pt;
        private static bool _pixelFont = true;
        /// <summary>
        /// Starts at 0, so the first Refresh always queries the game, since unscaled time is never
        /// below zero.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// Both collections stay null until Init runs; _exact being null is the only "not built
        /// yet" marker.
        /// </summary>
        private static Dictionary<string, string[]> _exact;
        private static List<KeyValuePair<Regex, string[]>> _templates;

        private static void Init()
        {
            // Builds the tables once; later calls return here immediately.
            if (_exact != null)
            {
                return;
            }
            _exact = new Dictionary<string, string[]>();
            _templates = new List<KeyValuePair<Regex, string[]>>();
            foreach (var row in Table)
            {
                // Only rows whose key contains "{0}" become templates. Every other row, including
                // one that used only higher placeholders, is matched as a whole string.
                if (row[0].Contains("{0}"))
                {
                    // Regex.Escape turns "{0}" into "\{0}", and the replacement swaps each such
                    // escaped placeholder for a named lazy group. For example, "Conectado a {0}!"
                    // becomes "^Conectado\ a\ (?<a0>.*?)!$", so "Conectado a Bob!" yields a0 =
                    // "Bob". The anchors make the lazy group still take everything between the
                    // fixed parts.
                    var pattern = "^" + Regex.Replace(Regex.Escape(row[0]), @"\\\{(\d)\}", "(?<a$1>.*?)") + "$";
                    // Singleline lets a captured argument contain line breaks. Templates keep
                    // Table order, which is the order T tries them in.
                    _templates.Add(new KeyValuePair<Regex, string[]>(new Regex(pattern, RegexOptions.Singleline), row));
                }
                else
                {
                    // Keyed by the exact Portuguese text, case included. "janela" and "Janela" are
                    // separate entries, and a repeated key would keep the later row.
                    _exact[row[0]] = row;
                }
            }
        }

        /// <summary>Fonte do jogo no idioma atual: é ela que diz se a tela usa as letras pixel com acento (os botões do título já a seguem)</summary>
        internal static bool PixelFontLanguage
        {
            get
            {
                // Refreshing here lets AtomiStyle.Ensure, which compares this flag with the one it
                // loaded, notice a language switch within about a second.
                Refresh();
                return _pixelFont;
            }
        }

        // o jogo pode trocar o idioma com o mod aberto: reavalio toda segundo, baratamente
        private static void Refresh()
        {
            // Uses unscaled time so the check keeps running while the game is paused with
            // timeScale at 0.
            if (UnityEngine.Time.unscaledTime < _nextCheck)
            {
                return;
            }
            // The next check is scheduled before the game call, so a throwing call is also retried
            // only once a second.
            _nextCheck = UnityEngine.Time.unscaledTime + 1f;
            try
            {
                // A null code becomes "", which falls through to English below.
                var code = FurySmarterLocalization.FuryLanguageManager.GetCurrentLanguageCode() ?? "";
                var c = code.ToLowerInvariant();
                // Matches by lowercase prefix: "pt-BR" gives Pt and "fr-FR" gives Fr. Any other
                // code, including an empty one, gives En.
                _lang = c.StartsWith("pt") ? L.Pt : c.StartsWith("es") ? L.Es : c.StartsWith("fr") ? L.Fr : c.StartsWith("de") ? L.De : L.En;
                // The font flag is asked with the code as the game returned it, not the lowercased
                // copy.
                _pixelFont = FurySmarterLocalization.FuryLanguageManager.IsLanguagePixelFont(code);
            }
            catch
            {
                // se o jogo falhar, fica o idioma anterior
            }
        }

        // texto livre (rótulos vindos do sistema, motivos de reprovação…): traduz o que couber, o resto passa
        internal static string T(string pt)
        {
            // Null and empty strings return as they are, before any refresh or lookup.
            if (string.IsNullOrEmpty(pt))
            {
                return pt;
            }
            Refresh();
            if (_lang == L.Pt)
            {
                // In Portuguese nothing is looked up, so Table is never split while the game stays
                // in PT.
                return pt;
            }
            Init();
            // Column index into the row, following the enum order.
            int i = (int)_lang;
            if (_exact.TryGetValue(pt, out var row))
            {
                return row[i];
            }
            // Templates are tried in Table order and the first regex that matches wins.
            foreach (var pair in _templates)
            {
                var m = pair.Key.Match(pt);
                if (!m.Success)
                {
                    continue;
                }
                var translated = pair.Value[i];
                // Looks for groups a0 to a9; a group absent from this pattern reports Success
                // false and is skipped.
                for (int g = 0; g < 10; g++)
                {
                    var capture = m.Groups["a" + g];
                    if (capture.Success)
                    {
                        // Each captured argument goes through T again. In English, "Diferente do
                        // host: tela cheia" matches the template, the capture "tela cheia" hits
                        // the exact row, and the result is "Differs from host: fullscreen".
                        translated = translated.Replace("{" + g + "}", T(capture.Value));
                    }
                }
                return translated;
            }
            // No exact key and no template matched, so the Portuguese text passes through.
            return pt;
        }

        // modelo PT com argumentos no estilo string.Format: o modelo do idioma é formatado com os mesmos argumentos
        internal static string F(string ptTemplate, params object[] args)
        {
            Refresh();
            // The Portuguese template is the fallback format when the language is PT or the key is
            // not in Table.
            var fmt = ptTemplate;
            if (_lang != L.Pt)
            {
                Init();
                // The key must equal a template row's Portuguese text character for character.
                // This is a plain string comparison; the regex is not used here.
                foreach (var pair in _templates)
                {
                    if (pair.Value[0] == ptTemplate)
                    {
                        fmt = pair.Value[(int)_lang];
                        break;
                    }
                }
                // Checked after the templates. Init puts each key in only one of the two
                // collections, so at most one of these lookups hits.
                if (_exact.TryGetValue(ptTemplate, out var row))
                {
                    fmt = row[(int)_lang];
                }
            }
            // argumentos string vindos do sistema (nomes de golpe, modificador de linha…) também são traduzidos
            for (int a = 0; a < args.Length; a++)
            {
                // This writes into the caller's args array. Strings that equal or fit a table
                // entry are translated; numbers and other objects pass unchanged. In German,
                // F("Vídeo: {0}x{1} ({2})", 1920, 1080, "janela") gives "Video: 1920x1080
                // (Fenster)".
                args[a] = args[a] is string s ? T(s) : args[a];
            }
            // Each translated cell should use the same placeholders as its Portuguese key.
            // string.Format throws FormatException if a cell refers to an argument index that was
            // not supplied.
            return string.Format(fmt, args);
        }

        /// <summary>
        /// Each row holds exactly five cells in enum order, and cell 0 is the lookup key. Placing
        /// "{0}" in the key makes Init treat the row as a template. Rows are grouped by the screen
        /// or system that produces the text.
        /// </summary>
        private static readonly string[][] Table =
        {
            // ---------- status de rede ----------
            new[] {"Aguardando a Steam...", "Waiting for Steam...", "Esperando a Steam...", "En attente de Steam...", "Warte auf Steam..."},
            new[] {"Rede", "Network", "Red", "Réseau", "Netzwerk"},
            new[] {"Parceiro", "Partner", "Compañero", "Partenaire", "Partner"},
            new[] {"desconectado", "offline", "desconectado", "hors ligne", "getrennt"},
            new[] {"esperando o parceiro", "waiting for partner", "esperando al compañero", "en attente du partenaire", "warte auf Partner"},
            new[] {"conectado", "connected", "conectado", "connecté", "verbunden"},
            new[] {"conectando", "connecting", "conectando", "connexion", "verbinde"},
            new[] {"(host)", "(host)", "(anfitrión)", "(hôte)", "(Host)"},
            new[] {"(convidado)", "(guest)", "(invitado)", "(invité)", "(Gast)"},
            new[] {"— IP direto", "— direct IP", "— IP directa", "— IP directe", "— direkte IP"},
            // ---------- Menu (modo online do título) ----------
            new[] {"Hospedar partida (Steam)", "Host game (Steam)", "Hospedar partida (Steam)", "Héberger (Steam)", "Spiel hosten (Steam)"},
            new[] {"Para entrar: aceite o convite do seu amigo na Steam.", "To join: accept your friend's Steam invite.", "Para unirte: acepta la invitación de tu amigo en Steam.", "Pour rejoindre : acceptez l'invitation Steam de votre ami.", "Zum Beitreten: Steam-Einladung deines Freundes annehmen."},
            new[] {"Hospedar por IP (porta {0})", "Host by IP (port {0})", "Hospedar por IP (puerto {0})", "Héberger par IP (port {0})", "Per IP hosten (Port {0})"},
            new[] {"Entrar", "Join", "Unirse", "Rejoindre", "Beitreten"},
            new[] {"Convidar amigo (Steam)", "Invite friend (Steam)", "Invitar amigo (Steam)", "Inviter un ami (Steam)", "Freund einladen (Steam)"},
            new[] {"Parar de hospedar", "Stop hosting", "Dejar de hospedar", "Arrêter d'héberger", "Hosten beenden"},
            new[] {"Fechar lobby", "Close lobby", "Cerrar lobby", "Fermer le salon", "Lobby schließen"},
            new[] {"Desconectar", "Disconnect", "Desconectar", "Déconnecter", "Trennen"},
            new[] {"Cancelar", "Cancel", "Cancelar", "Annuler", "Abbrechen"},
            // ---------- Lobby (janela de estatísticas) ----------
            new[] {"Detalhes", "Details", "Detalles", "Détails", "Details"},
            new[] {"Esconder detalhes", "Hide details", "Ocultar detalles", "Masquer les détails", "Details ausblenden"},
            new[] {"Janela", "Window", "Ventana", "Fenêtre", "Fenster"},
            new[] {"Vídeo: {0}x{1} ({2})", "Video: {0}x{1} ({2})", "Vídeo: {0}x{1} ({2})", "Vidéo : {0}x{1} ({2})", "Video: {0}x{1} ({2})"},
            // o ciclo de vídeo completa o texto passado *entre parênteses* — que, fora do pt, vira palavra solta
            new[] {"tela cheia", "fullscreen", "pantalla completa", "plein écran", "Vollbild"},
            new[] {"janela", "window", "ventana", "fenêtre", "Fenster"},
            new[] {"v{0}   ·   F8 esconde   ·   F11 tela cheia", "v{0}   ·   F8 hides   ·   F11 fullscreen", "v{0}   ·   F8 oculta   ·   F11 pantalla completa", "v{0}   ·   F8 masque   ·   F11 plein écran", "v{0}   ·   F8 ausblenden   ·   F11 Vollbild"},
            new[] {"{0} patch(es) falharam — veja o LogOutput.log", "{0} patch(es) failed — see LogOutput.log", "{0} parche(s) fallaron — mira LogOutput.log", "{0} patch(s) en échec — voir LogOutput.log", "{0} Patch(es) fehlgeschlagen — siehe LogOutput.log"},
            new[] {"{0} jogadores — vida dos monstros {1}x, chefões {2}x, quantidade {3}x", "{0} players — monster health {1}x, bosses {2}x, amount {3}x", "{0} jugadores — vida de monstruos {1}x, jefes {2}x, cantidad {3}x", "{0} joueurs — vie des monstres {1}x, boss {2}x, nombre {3}x", "{0} Spieler — Monsterleben {1}x, Bosse {2}x, Anzahl {3}x"},
            new[] {"Mundo igual ao do host", "World matches the host", "Mundo igual al del anfitrión", "Monde identique à l'hôte", "Welt stimmt mit Host überein"},
            new[] {"Diferente do host: {0}", "Differs from host: {0}", "Distinto del anfitrión: {0}", "Différent de l'hôte : {0}", "Weicht vom Host ab: {0}"},
            // ---------- banners do Patch (FarmScreen.Update) ----------
            new[] {"Você é o host. Parceiro no mesmo mundo.", "You are the host. Partner in the same world.", "Eres el anfitrión. Compañero en el mismo mundo.", "Vous êtes l'hôte. Partenaire dans le même monde.", "Du bist Host. Partner in derselben Welt."},
            new[] {"Você é o host. Aguardando o parceiro carregar.", "You are the host. Waiting for partner to load.", "Eres el anfitrión. Esperando a que cargue el compañero.", "Vous êtes l'hôte. En attente du chargement du partenaire.", "Du bist Host. Warte, bis der Partner geladen hat."},
            new[] {"Você é o host. Inicie ou continue uma partida.", "You are the host. Start or continue a run.", "Eres el anfitrión. Empieza o continúa una partida.", "Vous êtes l'hôte. Lancez ou continuez une partie.", "Du bist Host. Starte oder setze einen Lauf fort."},
            new[] {"Convidado no mundo do host.", "Guest in the host's world.", "Invitado en el mundo del anfitrión.", "Invité dans le monde de l'hôte.", "Gast in der Welt des Hosts."},
            new[] {"Carregando o mundo do host...", "Loading the host's world...", "Cargando el mundo del anfitrión...", "Chargement du monde de l'hôte...", "Lade die Welt des Hosts..."},
            new[] {"Convidado: aguardando o host entrar numa partida.", "Guest: waiting for the host to start a run.", "Invitado: esperando a que el anfitrión entre en una partida.", "Invité : en attente que l'hôte lance une partie.", "Gast: warte, bis der Host einen Lauf startet."},
            // ---------- Network (status do canal) ----------
            new[] {"Criando lobby...", "Creating lobby...", "Creando lobby...", "Création du salon...", "Lobby wird erstellt..."},
            new[] {"Entrando no lobby...", "Joining lobby...", "Entrando al lobby...", "Connexion au salon...", "Lobby wird betreten..."},
            new[] {"Aguardando conexão direta na porta {0}...", "Waiting for direct connection on port {0}...", "Esperando conexión directa en el puerto {0}...", "En attente de connexion directe sur le port {0}...", "Warte auf direkte Verbindung auf Port {0}..."},
            new[] {"Conectando a {0}...", "Connecting to {0}...", "Conectando a {0}...", "Connexion à {0}...", "Verbinde mit {0}..."},
            new[] {"Desconectado.", "Disconnected.", "Desconectado.", "Déconnecté.", "Getrennt."},
            new[] {"Lobby criado. Convide seu amigo.", "Lobby created. Invite your friend.", "Lobby creado. Invita a tu amigo.", "Salon créé. Invitez votre ami.", "Lobby erstellt. Lade deinen Freund ein."},
            new[] {"Conectado a {0}!", "Connected to {0}!", "¡Conectado a {0}!", "Connecté à {0} !", "Verbunden mit {0}!"},
            new[] {"{0} entrou!", "{0} joined!", "¡{0} entró!", "{0} a rejoint !", "{0} ist beigetreten!"},
            new[] {"Conexão perdida (timeout).", "Connection lost (timeout).", "Conexión perdida (tiempo agotado).", "Connexion perdue (délai dépassé).", "Verbindung verloren (Zeitüberschreitung)."},
            // ---------- mensagens de jogo (barra topo-direita das lutas e da fazenda) ----------
            new[] {"Recebendo mundo do host... {0}%", "Receiving the host's world... {0}%", "Recibiendo el mundo del anfitrión... {0}%", "Réception du monde de l'hôte... {0} %", "Empfange die Welt des Hosts... {0}%"},
            new[] {"Aguardando o parceiro carregar a fazenda...", "Waiting for partner to load the farm...", "Esperando a que el compañero cargue la granja...", "En attente du chargement de la ferme par le partenaire...", "Warte, bis der Partner die Farm geladen hat..."},
            new[] {"Você caiu! Revive no próximo dia (se o parceiro sobreviver).", "You're down! You revive next day (if your partner survives).", "¡Caíste! Revives al día siguiente (si tu compañero sobrevive).", "Vous êtes à terre ! Vous revenez le lendemain (si votre partenaire survit).", "Du bist am Boden! Du kehrst am nächsten Tag zurück (wenn dein Partner überlebt)."},
            new[] {"Seu parceiro caiu! Sobreviva até o amanhecer.", "Your partner is down! Survive until dawn.", "¡Tu compañero cayó! Sobrevive hasta el amanecer.", "Votre partenaire est à terre ! Survivez jusqu'à l'aube.", "Dein Partner ist am Boden! Überlebe bis zum Morgengrauen."},
            new[] {"Aguardando o host iniciar ou continuar uma partida.", "Waiting for the host to start or continue a run.", "Esperando a que el anfitrión empiece o continúe una partida.", "En attente que l'hôte lance ou continue une partie.", "Warte, bis der Host einen Lauf startet oder fortsetzt."},
            new[] {"+{0} Cornucópias salvas no seu perfil!", "+{0} Cornucopias saved to your profile!", "¡+{0} Cornucopias guardadas en tu perfil!", "+{0} Cornes d'abondance enregistrées dans votre profil !", "+{0} Füllhörner in deinem Profil gespeichert!"},
            new[] {"Vitória! +{0} Cornucópias e progresso salvos!", "Victory! +{0} Cornucopias and progress saved!", "¡Victoria! ¡+{0} Cornucopias y progreso guardados!", "Victoire ! +{0} Cornes d'abondance et progression enregistrées !", "Sieg! +{0} Füllhörner und Fortschritt gespeichert!"},
            new[] {"Vitória! Progresso e novo ano salvos!", "Victory! Progress and new year saved!", "¡Victoria! ¡Progreso y nuevo año guardados!", "Victoire ! Progression et nouvelle année enregistrées !", "Sieg! Fortschritt und neues Jahr gespeichert!"},
            new[] {"Você caiu! Se o parceiro sobreviver até o fim do dia, você volta.", "You're down! If your partner survives the day, you come back.", "¡Caíste! Si tu compañero sobrevive hasta el final del día, vuelves.", "Vous êtes à terre ! Si votre partenaire survit à la journée, vous revenez.", "Du bist am Boden! Wenn dein Partner den Tag übersteht, kehrst du zurück."},
            new[] {"{0} caiu!", "{0} is down!", "¡{0} cayó!", "{0} est à terre !", "{0} ist am Boden!"},
            new[] {"Você está conectado como convidado: o host é quem inicia a partida.", "You're connected as a guest: the host starts the run.", "Estás conectado como invitado: el anfitrión inicia la partida.", "Vous êtes connecté en invité : c'est l'hôte qui lance la partie.", "Du bist als Gast verbunden: Der Host startet den Lauf."},
            new[] {"Conexão com o host perdida.", "Lost connection to the host.", "Se perdió la conexión con el anfitrión.", "Connexion à l'hôte perdue.", "Verbindung zum Host verloren."},
            new[] {"Você morreu.", "You died.", "Moriste.", "Vous êtes mort.", "Du bist gestorben."},
            new[] {"Fim de jogo: os dois caíram.", "Game over: both players are down.", "Fin del juego: los dos cayeron.", "Partie terminée : les deux joueurs sont à terre.", "Spiel vorbei: Beide sind am Boden."},
            new[] {"Vitória! A partida terminou.", "Victory! The run is over.", "¡Victoria! La partida terminó.", "Victoire ! La partie est terminée.", "Sieg! Der Lauf ist vorbei."},
            new[] {"O host saiu da partida.", "The host left the run.", "El anfitrión salió de la partida.", "L'hôte a quitté la partie.", "Der Host hat den Lauf verlassen."},
            new[] {"Só o host pode voltar para a fazenda; você vai junto quando ele for.", "Only the host can return to the farm; you go along when they do.", "Solo el anfitrión puede volver a la granja; vas con él cuando vaya.", "Seul l'hôte peut retourner à la ferme ; vous le suivez quand il y va.", "Nur der Host kann zur Farm zurück; du kommst mit, wenn er geht."},
            new[] {"Só o host pode iniciar a batalha final.", "Only the host can start the final battle.", "Solo el anfitrión puede iniciar la batalla final.", "Seul l'hôte peut lancer la bataille finale.", "Nur der Host kann den Endkampf starten."},
            new[] {"Resolução: {0}x{1} ({2})", "Resolution: {0}x{1} ({2})", "Resolución: {0}x{1} ({2})", "Résolution : {0}x{1} ({2})", "Auflösung: {0}x{1} ({2})"},
            new[] {"Tela Cheia", "Fullscreen", "Pantalla completa", "Plein écran", "Vollbild"},
            // ---------- mensagens do sistema herdado: motivos de reprovação e eventos da loja ----------
            new[] {"O parceiro está usando", "Your partner is using it", "Tu compañero lo está usando", "Votre partenaire l'utilise", "Dein Partner benutzt es"},
            new[] {"O parceiro foi mais rápido", "Your partner was faster", "Tu compañero fue más rápido", "Votre partenaire a été plus rapide", "Dein Partner war schneller"},
            new[] {"Loja fechada hoje!", "Shop closed today!", "¡Tienda cerrada hoy!", "Boutique fermée aujourd'hui !", "Laden heute geschlossen!"},
            new[] {"Armas roletadas! (-{0})", "Guns rerolled! (-{0})", "¡Armas cambiadas! (-{0})", "Armes relancées ! (-{0})", "Waffen neu gewürfelt! (-{0})"},
        };
    }
}
