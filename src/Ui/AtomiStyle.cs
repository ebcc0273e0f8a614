using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AtomicropsOnline.Ui
{
    /// <summary>
    /// Estilo do jogo: a caixa de diálogo pergaminho reta e ela — nine-slices do atlas (mesmas, bordas-âncora) —,
    /// fonte Helvegica-White e ouro da fonte Atomitype-Gold; pixel art amplificada. Tudo do próprio jogo. Os menus
    /// embutidos da mod seguem isto (Lobby, Stats dos dois jogadores, Rede, Menu, banners).
    /// </summary>
    internal static class AtomiStyle
    {
        internal static readonly Color Lime = new Color32(202, 238, 0, 255);
        internal static readonly Color Green = new Color32(7, 155, 0, 255);
        internal static readonly Color Cream = new Color32(248, 255, 191, 255);
        internal static readonly Color Pink = new Color32(238, 81, 210, 255);
        internal static readonly Color Night = new Color32(19, 25, 40, 255);

        internal static readonly Color Red = new Color32(255, 107, 91, 255);

        /// <summary>
        /// Keyed by sprite so each atlas cut is read back from the GPU only once. An entry whose
        /// texture was destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<Sprite, Texture2D> Cache = new Dictionary<Sprite, Texture2D>();

        /// <summary>
        /// These stay null until Ensure succeeds, so callers check Loaded before using them, as Btn
        /// does.
        /// </summary>
        internal static GUIStyle Panel, Title, Label, Small, Button, Field, Box;

        private static bool _tried;
        private static float _nextRetry;
        /// <summary>
        /// Holds the pixel-font flag of the language the current styles were built for. A change in
        /// that flag forces a rebuild in Ensure.
        /// </summary>
        private static bool _pixelFontWhenLoaded;

        internal static bool Loaded { get; private set; }

        /// <summary>Escala inteira do HUD (pixel art nítida): uma unidade a cada 480 px de altura da tela, no mínimo 1.</summary>
        internal static int Scale => Mathf.Max(1, Mathf.FloorToInt(Screen.height / 480f));

        /// <summary>
        /// Meant to be called every GUI frame. It returns at once while loaded; otherwise it
        /// retries at most once every 3 s of unscaled time.
        /// </summary>
        internal static void Ensure()
        {
            if (Loaded && _pixelFontWhenLoaded != Loc.PixelFontLanguage)
            {
                Loaded = false; // o jogo trocou o idioma e eu estava usando a outra fonte: refaço os estilos
            }
            // A failed or incomplete attempt leaves Loaded false. The next try then waits for
            // _nextRetry instead of scanning every loaded asset each frame.
            if (Loaded || (_tried && Time.unscaledTime < _nextRetry))
            {
                return;
            }
            _tried = true;
            _nextRetry = Time.unscaledTime + 3f; // no menu de título os atlas ainda não existem: tento de novo
            try
            {
                var fonts = Resources.FindObjectsOfTypeAll<Font>();
                var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
                // Returns the first font found, in the order the names are given, so earlier names
                // win over the fallbacks.
                Font Named(params string[] names) => names.Select(n => fonts.FirstOrDefault(f => f != null && f.name == n))
                                                          .FirstOrDefault(f => f != null);
                Sprite Sp(string name) => sprites.FirstOrDefault(s => s != null && s.name == name);

                // O jogo só troca a fonte entre a do PT (pixel) e a do EN: os outros idiomas ficam pixel também, mas com acento
                var pixel = Loc.PixelFontLanguage;
                _pixelFontWhenLoaded = pixel;
                // Outside pixel-font languages the fonts stay null, and a GUIStyle with a null
                // font draws with the skin's default font.
                var body = pixel ? Named("Helvegica_White", "Helvegica") : null;
                var gold = pixel ? Named("Atomitype_Gold", "Atomitype_White", "atomitype") : null;
                var buttonBg = Sp("BackgroundPopupDialog");
                var buttonSel = Sp("MenuItemBg");
                var field = Sp("DialogThinBordersGreenA") ?? Sp("InfoRegionBackground");

                // The field sprite is optional. Only the body font (in pixel languages) and the
                // two button sprites are required to build the styles.
                if ((pixel && body == null) || buttonBg == null || buttonSel == null)
                {
                    return;
                }

                Panel = new GUIStyle(GUI.skin.box)
                {
                    normal = { background = TexOf(buttonBg), textColor = Cream },
                    border = BorderOf(buttonBg),
                    padding = new RectOffset(14, 14, 12, 14)
                };
                // Falls back to the body font when no gold font is found; in non-pixel languages
                // both are null.
                Title = Text(gold ?? body, Lime);
                Label = Text(body, Cream);
                Label.wordWrap = true;
                Small = Text(body, Cream);
                Small.wordWrap = true;
                Button = new GUIStyle(GUI.skin.button)
                {
                    font = body,
                    alignment = TextAnchor.MiddleCenter,
                    border = BorderOf(buttonSel),
                    padding = new RectOffset(6, 6, 4, 5),
                    margin = new RectOffset(2, 2, 2, 2),
                    richText = true
                };
                // One texture is shared by every button state, so only the text color marks hover
                // and press.
                var bg = TexOf(buttonSel);
                // o botão do jogo é a pergaminho verde; em vez de "acender" a textura ao passar/clicar (clarear, sublinhar
                // ou engolir o fundo), o estado muda o tom da fonte: creme → azul-noite
                Button.normal.background = bg;
                Button.normal.textColor = Cream;
                Button.hover.background = bg;
                Button.hover.textColor = Night;
                Button.active.background = bg;
                Button.active.textColor = Night;
                Button.focused.background = bg;
                Button.focused.textColor = Cream;
                Field = new GUIStyle(GUI.skin.textField)
                {
                    font = body,
                    padding = new RectOffset(5, 5, 3, 4)
                };
                // Without the field sprite, the text field keeps the skin's default background and
                // border.
                if (field != null)
                {
                    Field.normal.background = TexOf(field);
                    Field.focused.background = TexOf(field);
                    Field.border = BorderOf(field);
                }
                Field.normal.textColor = Cream;
                Field.focused.textColor = Lime;
                Box = new GUIStyle(GUIStyle.none)
                {
                    padding = new RectOffset(6, 6, 5, 6),
                    margin = new RectOffset(0, 0, 3, 3)
                };
                if (field != null)
                {
                    Box.normal.background = TexOf(field);
                    Box.border = BorderOf(field);
                }
                // Set last, so a throw anywhere above leaves the styles unloaded and they are
                // retried after the delay.
                Loaded = true;
                Plugin.Log.LogInfo("[UI] Visual do jogo carregado (fonte " + (body != null ? body.name : "-") + ", títulos " + (gold != null ? gold.name : "-") + ").");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ui-style", "[UI] Não deu para usar o visual do jogo: " + e.Message);
            }
        }

        private static GUIStyle Text(Font f, Color c) => new GUIStyle(GUI.skin.label)
        {
            font = f,
            richText = true,
            normal = { textColor = c },
            padding = new RectOffset(0, 0, 1, 1),
            margin = new RectOffset(0, 0, 2, 2)
        };

        // border do sprite é (esquerda, baixo, direita, cima); RectOffset é (esquerda, direita, cima, baixo)
        private static RectOffset BorderOf(Sprite s)
        {
            // Example: a sprite border of (4, 6, 8, 10) becomes RectOffset(4, 8, 10, 6).
            var b = s.border;
            return new RectOffset((int)b.x, (int)b.z, (int)b.w, (int)b.y);
        }

        // sprite dentro de atlas vira textura propriamente dita (recorte via leitura na GPU)
        private static Texture2D TexOf(Sprite s)
        {
            if (Cache.TryGetValue(s, out var cached) && cached != null)
            {
                return cached;
            }
            var tex = s.texture;
            var rect = s.textureRect;
            // A sprite that covers its whole texture needs no copy. The game's own texture is
            // switched to point filtering and used directly.
            if (Mathf.Approximately(rect.width, tex.width) && Mathf.Approximately(rect.height, tex.height))
            {
                tex.filterMode = FilterMode.Point;
                return Cache[s] = tex;
            }
            // The whole atlas is blitted into a temporary render target so that ReadPixels can
            // copy just the sprite's rectangle into a new texture.
            var tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Graphics.Blit(tex, tmp);
            RenderTexture.active = tmp;
            var copy = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            copy.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
            copy.Apply();
            // The previous render target is restored before the temporary one is released, so
            // rendering after this call is unaffected.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(tmp);
            return Cache[s] = copy;
        }

        // subtom de uma textura do jogo: o recorte do sprite multiplicado pela cor
        private static Texture2D Tinted(Sprite s, Color tint)
        {
            var tex = s.texture;
            var rect = s.textureRect;
            var tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Graphics.Blit(tex, tmp);
            RenderTexture.active = tmp;
            var copy = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            copy.ReadPixels(new Rect(rect.x, tex.height - rect.y - rect.height, rect.width, rect.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(tmp);
            var px = copy.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = new Color(px[i].r * tint.r, px[i].g * tint.g, px[i].b * tint.b, px[i].a);
            }
            copy.SetPixels(px);
            copy.Apply();
            return copy;
        }

        // o som de seleção do menu do jogo, tocado no próprio feixo de som do jogo
        private static Atomicrops.Scripts.Core.Ufmod.SoundItem _select;

        internal static void Click()
        {
            try
            {
                // The sound item is created once and reused. If creation throws, it stays null and
                // is tried again on the next click.
                if (_select == null)
                {
                    var ev = ScriptableObject.CreateInstance<Atomicrops.Scripts.Core.Ufmod.UfEvent>();
                    ev.Path = "event:/Menu/Select";
                    _select = Atomicrops.Scripts.Core.Ufmod.SoundItem.Create(ev);
                }
                var cam = Camera.main;
                // With no main camera there is no sound, but the click still counts.
                if (cam != null)
                {
                    _select.PlayOneShot(cam.transform);
                }
            }
            catch
            {
                // som ausente não atrapalha o clique
            }
        }

        // botão do jogo com texto traduzido; enquanto o visual não carregou cai no GUILayout.Button comum
        internal static bool Btn(string text, params GUILayoutOption[] opts)
        {
            // Translated before measuring, so the button rect fits the text that is actually
            // drawn.
            text = Loc.T(text);
            bool press;
            if (Loaded)
            {
                var content = new GUIContent(text);
                var r = GUILayoutUtility.GetRect(content, Button, opts);
                var hot = r.Contains(Event.current.mousePosition);
                var saved = GUI.backgroundColor;
                // The background color tints the button texture: lime under the mouse, green
                // otherwise. It is restored afterwards so later controls are not tinted.
                GUI.backgroundColor = hot ? Lime : Green;
                press = GUI.Button(r, content, Button);
                GUI.backgroundColor = saved;
            }
            else
            {
                press = GUILayout.Button(text, opts);
            }
            // Every press plays the menu sound, in both the styled path and the fallback path.
            if (press)
            {
                Click();
            }
            return press;
        }
    }
}
