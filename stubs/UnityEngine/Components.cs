// Stand-in for the Unity engine's assets and built-in components (not the real UnityEngine): textures
// and sprites hold sizes only (nothing is drawn), canvases and canvas groups carry the settings the
// EventSystem stand-in reads, the animator takes its parameters (nothing is animated), and physics
// hits nothing.

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture };
    }

    public class Material : Object { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; }
        public bool overrideSorting { get; set; }
        internal int sortingOrder { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        // Nothing is animated here.
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; }
    }

    public static class Physics
    {
        /// <summary>There is no world geometry here, so a ray hits nothing.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }
    }
}
