using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ObriNia
{
    // Builds the mods' interface from the game's own pieces, so it looks like the game.
    internal static class UiKit
    {
        /// <summary>
        /// A no-op until a caller assigns it, so Discover can always call Warn without a null
        /// check.
        /// </summary>
        internal static Action<string> Warn = delegate(string text) { };

        /// <summary>
        /// Caches misses too: a name stored as null is searched again on the next call, since only
        /// a live sprite counts as a hit.
        /// </summary>
        internal static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        // The game's skin, taken from the largest plain image around the crafting panel.
        internal static Sprite panelSprite;
        /// <summary>
        /// These defaults stand until Discover finds a skin image, and they are kept as they were
        /// when it finds none.
        /// </summary>
        internal static Image.Type panelType = Image.Type.Simple;
        internal static Material panelMaterial;
        /// <summary>
        /// Used as the panel tint when no skin image is found; a found image's own colour replaces
        /// it.
        /// </summary>
        internal static Color panelColor = new Color(0.25f, 0.17f, 0.1f, 0.97f);
        internal static float panelPpu = 1f;

        // Orange for headings, white for what is written on them.
        internal static Color titleColor = new Color(1f, 0.63f, 0.235f);
        internal static Color bodyColor = new Color(0.98f, 0.95f, 0.9f);

        // The game's craft button, copied for every mod button.
        internal static Button buttonTemplate;

        // The game's own font, so mod text sits on the parchment as the game's
        // does. Discovered from the recipe description; other fonts are fallbacks.
        internal static TMP_FontAsset font;
        // The game's title face. Null when not found.
        internal static TMP_FontAsset titleFont;

        // True when the game's skin was found this session. False: panels
        // fall back to plain colours.
        internal static bool skin;

        /// <summary>
        /// Retries discovery only while no font is known; once one is found it is kept until
        /// Discover runs again.
        /// </summary>
        internal static TMP_FontAsset BodyFont()
        {
            if (font == null) Discover(); // a font found after the window opened still applies
            return font;
        }

        internal static Sprite FindSprite(string name)
        {
            Sprite cached;
            // The null check also catches a cached sprite that Unity has since destroyed, so it is
            // looked up afresh.
            if (sprites.TryGetValue(name, out cached) && cached != null) return cached;
            Sprite found = null;
            // Scans every loaded sprite, including inactive and asset-only ones; the first match
            // by exact name wins.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s != null && s.name == name) { found = s; break; }
            }
            sprites[name] = found;
            return found;
        }

        // A font only ships the glyphs it was built with.
        internal static bool Draws(TMP_FontAsset f)
        {
            if (f == null) return false;
            // 'A', 'g' and '7' stand for capitals, descenders and digits; a font missing any of
            // them, or throwing, is not used.
            try { return f.HasCharacter('A', true, true) && f.HasCharacter('g', true, true) && f.HasCharacter('7', true, true); }
            catch { return false; }
        }

        // Finds the game's fonts, its panel skin and its craft button.
        internal static void Discover()
        {
            // Cleared first so a failed or partial discovery never leaves the last session's skin
            // or button behind.
            skin = false;
            panelSprite = null;
            buttonTemplate = null;
            InventoryGui igui = InventoryGui.instance;

            TMP_FontAsset descriptionFont = null;
            try
            {
                // The recipe description's colour also becomes bodyColor, so mod text matches the
                // game's text.
                descriptionFont = igui != null && igui.m_recipeDecription != null
                    ? igui.m_recipeDecription.font : null;
                if (igui != null && igui.m_recipeDecription != null)
                {
                    bodyColor = igui.m_recipeDecription.color;
                }
            }
            catch { }
            try
            {
                titleFont = igui != null && igui.m_recipeName != null
                    && Draws(igui.m_recipeName.font) ? igui.m_recipeName.font : null;
            }
            catch { titleFont = null; }
            // Fallback order: the description font, then any font named like Averia, then
            // TextMeshPro's default, then any font that draws the test glyphs.
            TMP_FontAsset usableFont = Draws(descriptionFont) ? descriptionFont : null;
            if (usableFont == null)
            {
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0
                        && Draws(f)) { usableFont = f; break; }
                }
            }
            if (usableFont == null)
            {
                try
                {
                    TMP_FontAsset d = TMP_Settings.defaultFontAsset;
                    if (Draws(d)) usableFont = d;
                }
                catch { }
            }
            if (usableFont == null)
            {
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (Draws(f)) { usableFont = f; break; }
                }
            }
            // When no font passes Draws, the description font is still used even though it may
            // lack glyphs; it may itself be null.
            font = usableFont != null ? usableFont : descriptionFont; // else the first found, better than nothing

            // Without the crafting panel, skin stays false and buttons fall back to plain boxes,
            // though the fonts above still apply.
            if (igui == null || igui.m_crafting == null) return;
            try
            {
                List<Image> candidates = igui.m_crafting.GetComponentsInChildren<Image>(true).ToList();
                // Up to three ancestors are checked too, since the panel's backing image may sit
                // above the crafting transform.
                Transform up = igui.m_crafting.parent;
                for (int up_i = 0; up_i < 3 && up != null; up_i++, up = up.parent)
                {
                    Image pi = up.GetComponent<Image>();
                    if (pi != null) candidates.Add(pi);
                }

                // Leaves out decoration and control images by name, so only a plain backdrop can
                // win. Only images that have a sprite reach here.
                Func<Image, bool> bad = delegate(Image i)
                {
                    string p = (i.name + " " + i.sprite.name).ToLowerInvariant();
                    foreach (string w in new[] { "darken", "blob", "shadow", "glow", "select",
                        "icon", "scroll", "handle", "bar", "highlight", "button", "tab" })
                    {
                        if (p.Contains(w)) return true;
                    }
                    return false;
                };
                // The largest mostly opaque image wins; for example, 400×300 beats 500×200, since
                // 120000 is more than 100000.
                Image best = candidates
                    .Where(i => i.sprite != null && !bad(i) && i.color.a > 0.5f)
                    .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                    .FirstOrDefault();
                if (best != null)
                {
                    panelSprite = best.sprite;
                    panelType = best.type;
                    panelColor = best.color;
                    panelPpu = best.pixelsPerUnitMultiplier;
                    panelMaterial = best.material;
                }
                buttonTemplate = igui.m_craftButton;
                // skin only requires a panel sprite; MakeButton also checks buttonTemplate on its
                // own, because the craft button may be null.
                skin = panelSprite != null;
            }
            catch (Exception e)
            {
                Warn("ObriNia: the game's skin was not found (" + e.Message + "), plain colours are used.");
            }
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            // A new object is put on the UI layer, so UI cameras and raycasts treat it like the
            // game's own interface.
            RectTransform rt = new GameObject(name, typeof(RectTransform)) { layer = LayerMask.NameToLayer("UI") }.GetComponent<RectTransform>();
            // worldPositionStays false keeps the given anchors and offsets relative to the parent
            // rather than world space.
            rt.SetParent(parent, false);
            rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = oMin; rt.offsetMax = oMax;
            return rt;
        }

        internal static Image Box(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, Color color)
        {
            Image img = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        internal static TMP_Text Label(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax,
            string text, float size, Color color, TextAlignmentOptions align, bool ellipsis = false)
        {
            // The object stays inactive while the text is set up.
            GameObject go = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject;
            // The text is set up while the object is inactive, so TextMeshPro does not build its
            // mesh with the default font first.
            go.SetActive(false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
            // Labels never block clicks meant for the button beneath them.
            t.raycastTarget = false; t.enableWordWrapping = false;
            t.overflowMode = ellipsis ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            go.SetActive(true);
            return t;
        }

        // What a copied game button keeps: what it looks like, how it is
        // clicked and how it is laid out.
        internal static bool Keep(Component c)
        {
            // Everything else on a copied button is a behaviour, and it is removed.
            return c is Graphic || c is Selectable || c is Mask || c is RectMask2D
                || c is LayoutGroup || c is ContentSizeFitter || c is LayoutElement
                || c is BaseMeshEffect;
        }

        // The game's own button when its skin was found, a plain box otherwise.
        internal static Button MakeButton(string name, Transform parent, Vector2 aMin, Vector2 aMax,
            Vector2 oMin, Vector2 oMax, string text, Color colour, Action click, out TMP_Text labelOut,
            float size = 30f, bool edge = false)
        {
            Button button;
            Image background;
            if (skin && buttonTemplate != null)
            {
                // The game's button, less the game's own behaviours and its
                // selectables, which are replaced by a fresh button.
                GameObject go = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, parent, false);
                go.name = name;
                go.SetActive(true); // the template sits on the game's hidden panel
                // The transition, colours and sprite states are read from the template, because
                // the copy's selectables are destroyed before the new Button is added.
                Selectable.Transition trans = buttonTemplate.transition;
                ColorBlock blocks = buttonTemplate.colors;
                SpriteState spr = buttonTemplate.spriteState;
                // The list is copied before destroying, so the loop does not walk components while
                // they are removed.
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true).ToList())
                {
                    if (b != null && !Keep(b)) UnityEngine.Object.DestroyImmediate(b);
                }
                // Keep retains selectables, so they are removed here; otherwise the game's own
                // click handlers would stay on the copy.
                foreach (Selectable s in go.GetComponentsInChildren<Selectable>(true).ToList())
                {
                    if (s != null) UnityEngine.Object.DestroyImmediate(s);
                }
                // If the root has no Image, background is null and the label call below fails.
                background = go.GetComponent<Image>();
                button = go.AddComponent<Button>();
                button.targetGraphic = background;
                button.transition = trans;
                button.colors = blocks;
                button.spriteState = spr;
                // The copied texts are hidden; the mod's label is added below.
                foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true)) t.gameObject.SetActive(false);
                RectTransform grt = (RectTransform)go.transform;
                grt.anchorMin = aMin; grt.anchorMax = aMax;
                grt.offsetMin = oMin; grt.offsetMax = oMax;
            }
            else
            {
                background = Box(name, parent, aMin, aMax, oMin, oMax, new Color(0.1f, 0.07f, 0.04f, 0.9f));
                button = background.gameObject.AddComponent<Button>();
                button.targetGraphic = background;
            }
            // The sound plays before the mod's action, so it is heard even if the action throws.
            button.onClick.AddListener(delegate { ClickSound(); click(); });
            TMP_Text label = Label("text", background.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                text, size, colour, TextAlignmentOptions.Center);

            // An optional edge in the button's colour, shown while it can be clicked.
            GameObject edgeObj = null;
            if (edge)
            {
                RectTransform er = Rect("edge", button.transform, Vector2.zero, Vector2.one,
                    new Vector2(-1f, -1f), new Vector2(1f, 1f));
                Image ei = er.gameObject.AddComponent<Image>();
                ei.raycastTarget = false;
                Sprite frame = FindSprite("selection_frame");
                // Slicing is used only when the sprite has borders; a frame without borders would
                // stretch as one flat picture.
                if (frame != null && frame.border.sqrMagnitude > 0f)
                {
                    ei.sprite = frame;
                    ei.type = Image.Type.Sliced;
                    ei.color = new Color(colour.r, colour.g, colour.b, 0.95f);
                }
                else
                {
                    // nothing to slice with this skin: an outline draws the edge
                    ei.color = new Color(colour.r, colour.g, colour.b, 0f);
                    Outline o = er.gameObject.AddComponent<Outline>();
                    o.effectColor = new Color(colour.r, colour.g, colour.b, 0.9f);
                    o.effectDistance = new Vector2(2f, -2f);
                }
                // First sibling is drawn first, so the edge sits behind the label.
                er.SetAsFirstSibling(); // drawn behind the label
                edgeObj = er.gameObject;
            }

            var tint = button.gameObject.AddComponent<UiButtonTint>();
            tint.Target = button; tint.Label = label; tint.Colour = colour; tint.Edge = edgeObj;
            labelOut = label;
            return button;
        }

        // The game's own click sound, played at the camera.
        internal static void ClickSound()
        {
            // Each click creates a new instance of the game's sound prefab at the camera. Without
            // a scene or a camera there is no sound.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
            if (go != null && Utils.GetMainCamera() != null)
            {
                UnityEngine.Object.Instantiate(go, Utils.GetMainCamera().transform.position, Quaternion.identity);
            }
        }

        // A white sprite for tinted fills: the image takes the colour.
        internal static Sprite flat;

        internal static Sprite FlatSprite()
        {
            if (flat != null) return flat;
            // The texture and sprite are hidden and never saved, so scene changes do not unload
            // them. They are made once and then reused.
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < 16; i++) pixels[i] = new Color32(255, 255, 255, 255);
            t.SetPixels32(pixels);
            // Makes the texture no longer readable, freeing its memory copy after the upload.
            t.Apply(false, true);
            flat = Sprite.Create(t, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            flat.hideFlags = HideFlags.HideAndDontSave;
            return flat;
        }
    }

    // Re-tints a mod button's label and, when it exists, shows or hides its
    // edge from whether the button can be clicked.
    public sealed class UiButtonTint : MonoBehaviour
    {
        public Button Target;
        public TMP_Text Label;
        public Color Colour;
        public GameObject Edge;

        void Update()
        {
            if (Target == null) return;
            bool on = Target.interactable;
            // Disabled buttons show a fixed grey label, whatever the mod's colour is.
            if (Label != null) Label.color = on ? Colour : new Color(0.5f, 0.48f, 0.45f, 1f);
            // The edge is switched only when its state changes, to avoid setting it active every
            // frame.
            if (Edge != null && Edge.activeSelf != on) Edge.SetActive(on);
        }
    }
}
