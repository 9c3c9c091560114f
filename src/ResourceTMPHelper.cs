/*
 * Chooses one TMP font and applies it to text the mod creates or restyles. It tries Jotunn's
 * AveriaSansLibre first, then the first TextMeshProUGUI font found under InventoryGui, then TMP's
 * default. It also sets the chosen font as TMP's global default. CreateText builds a wrapping,
 * rich-text label that ignores raycasts under a parent, and ApplyFont restyles an existing label.
 */
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimResourceInventoryMod
{
    internal static class ResourceTMPHelper
    {
        private static TMP_FontAsset cachedFont;
        private static bool initialized;

        public static void EnsureInitialized()
        {
            // The early return needs both a finished run and a font, so calls keep retrying until
            // a font is found.
            if (initialized && cachedFont != null) return;

            initialized = true;

            if (GUIManager.Instance != null && GUIManager.Instance.TMP_AveriaSansLibre != null)
            {
                cachedFont = GUIManager.Instance.TMP_AveriaSansLibre;
            }

            if (cachedFont == null && InventoryGui.instance != null)
            {
                var fallbackText = InventoryGui.instance.GetComponentInChildren<TextMeshProUGUI>(true);
                if (fallbackText != null && fallbackText.font != null)
                {
                    cachedFont = fallbackText.font;
                }
            }

            if (cachedFont == null && TMP_Settings.defaultFontAsset != null)
            {
                cachedFont = TMP_Settings.defaultFontAsset;
            }

            if (cachedFont != null)
            {
                // Setting the global default also affects any TMP text created afterwards without
                // an explicit font.
                TMP_Settings.defaultFontAsset = cachedFont;
            }
        }

        public static TextMeshProUGUI CreateText(string name, Transform parent)
        {
            EnsureInitialized();

            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var text = go.AddComponent<TextMeshProUGUI>();

            if (cachedFont != null)
            {
                text.font = cachedFont;
                if (cachedFont.material != null)
                {
                    text.fontSharedMaterial = cachedFont.material;
                }
            }

            text.text = string.Empty;
            // Labels ignore raycasts, so they do not block clicks on the slots or buttons beneath
            // them.
            text.raycastTarget = false;
            text.richText = true;
            text.enableAutoSizing = false;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Overflow;

            return text;
        }

        public static void ApplyFont(TMP_Text text)
        {
            EnsureInitialized();
            // If no font was found, the text keeps whatever font it already had.
            if (text == null || cachedFont == null) return;

            text.font = cachedFont;
            if (cachedFont.material != null)
            {
                text.fontSharedMaterial = cachedFont.material;
            }
        }
    }
}
