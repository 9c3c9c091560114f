// Stand-in for Unity's UnityEngine.UI graphics (not the real UnityEngine): Graphic and Image keep
// their settings (nothing is drawn); the EventSystem stand-in raycasts against raycast-target
// Graphics, clipped by RectMask2D ancestors. Outline, GraphicRaycaster and LayoutRebuilder are
// settings holders or no-ops here.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        // As in Unity, a changed color marks the graphic dirty, which asks the engine whether it is
        // active: a destroyed graphic throws there.
        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                if (m_destroyed) throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
            }
        }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public class Outline : UIBehaviour
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
    }

    /// <summary>Marker: raycasts under it hit only inside its rect.</summary>
    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    public static class LayoutRebuilder
    {
        // No layout components exist here, so there is nothing to rebuild.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
