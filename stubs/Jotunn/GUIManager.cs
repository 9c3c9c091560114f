// Stand-in for Jotunn's GUIManager (not the real Jotunn): the custom GUI front canvas made when the
// game scene "main" loads, blank named sprites for missing art, a font, colors, and input blocking.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; private set; }
        public static GameObject CustomGUIFront { get; private set; }

        // Host side: the state last set by BlockInput.
        public static bool IsInputBlocked { get; private set; }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public TMP_FontAsset TMP_AveriaSansLibre { get; private set; }
        public ColorBlock ValheimButtonColorBlock { get; private set; }

        private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        internal static void Init()
        {
            if (Instance != null) return;
            Instance = new GUIManager();
            SceneManager.sceneLoaded += Instance.OnSceneLoaded;
        }

        private GUIManager()
        {
            TMP_AveriaSansLibre = ScriptableObject.CreateInstance<TMP_FontAsset>();
            TMP_AveriaSansLibre.name = "AveriaSansLibre-Regular";
            ValheimButtonColorBlock = new ColorBlock
            {
                normalColor = new Color(0.82f, 0.82f, 0.82f, 1f),
                highlightedColor = Color.white,
                pressedColor = new Color(0.54f, 0.56f, 0.56f, 1f),
                selectedColor = Color.white,
                disabledColor = new Color(0.57f, 0.57f, 0.57f, 0.5f)
            };
        }

        // The front canvas: a full-screen overlay canvas (the default render mode; the engine sizes a
        // root canvas to the screen), a root object of the game scene.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "main" || CustomGUIFront != null) return;
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            CustomGUIFront.GetComponent<Canvas>().sortingOrder = 30000;
        }

        // Missing art: a blank sprite with the asked name, one per name.
        public Sprite GetSprite(string spriteName)
        {
            if (sprites.TryGetValue(spriteName, out var cached) && cached != null) return cached;
            var texture = new Texture2D(4, 4) { name = spriteName };
            var sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            sprite.name = spriteName;
            sprites[spriteName] = sprite;
            return sprite;
        }

        public static void BlockInput(bool block)
        {
            IsInputBlocked = block;
        }
    }
}
