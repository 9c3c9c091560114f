// Stand-in for Unity's UnityEngine.EventSystems (not the real one): once a frame the EventSystem
// raycasts the mouse position against the UI (the topmost active raycast-target Graphic under a
// canvas, inside every RectMask2D above it, with no CanvasGroup above it that blocks raycasts) and
// delivers the handler calls as Unity does: enter/exit on moves, down/click, begin/drag/end drags (a
// drag begins once the pointer is past the drag threshold, 10 px, from where it was pressed),
// wheel scroll, and selection (ISelectHandler/IDeselectHandler) on press.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        internal Vector2 pressPosition { get; set; }
        internal Vector2 scrollDelta { get; set; }
        internal GameObject pointerPress { get; set; }
        internal GameObject pointerDrag { get; set; }
        public bool dragging { get; set; }
    }

    public static class ExecuteEvents
    {
        /// <summary>Calls the handler on every enabled component of the object that implements it.</summary>
        public static bool Execute<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = target.m_components.OfType<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
            foreach (var h in handlers)
            {
                try { call(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        /// <summary>The object itself or its nearest parent that handles T.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root?.transform; t != null; t = t.parent)
                if (t.gameObject.m_components.OfType<T>().Any(h => !(h is Behaviour b) || b.isActiveAndEnabled))
                    return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, Action<T> call) where T : IEventSystemHandler
        {
            var go = GetEventHandler<T>(root);
            Execute(go, call);
            return go;
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private const float DragThreshold = 10f;

        private GameObject m_selected;
        private GameObject m_hovered;
        private Vector2 m_lastPosition;
        private readonly Dictionary<PointerEventData.InputButton, PointerEventData> m_presses =
            new Dictionary<PointerEventData.InputButton, PointerEventData>();

        internal GameObject currentSelectedGameObject => m_selected;

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_selected == selected) return;
            var old = m_selected;
            m_selected = selected;
            var data = new BaseEventData();
            ExecuteEvents.Execute<IDeselectHandler>(old, h => h.OnDeselect(data));
            ExecuteEvents.Execute<ISelectHandler>(selected, h => h.OnSelect(data));
        }

        /// <summary>The topmost raycast-target graphic under the screen point, or null.</summary>
        private GameObject RaycastTop(Vector2 point)
        {
            GameObject top = null;
            // Every active root object with a Canvas is hit, with or without a GraphicRaycaster,
            // and ranked by sortingOrder alone, the last graphic walked winning ties; Unity
            // raycasts only canvases that carry a raycaster and also ranks by sorting layer and
            // depth.
            var roots = Engine.Roots().Where(g => g.activeInHierarchy && g.GetComponent<Canvas>() != null)
                .OrderBy(g => g.GetComponent<Canvas>().sortingOrder);
            foreach (var root in roots)
                foreach (var go in Engine.Walk(root))
                {
                    var graphic = go.GetComponent<Graphic>();
                    if (graphic != null && graphic.raycastTarget && graphic.isActiveAndEnabled && Hits(go, point)) top = go;
                }
            return top;
        }

        private static bool Hits(GameObject go, Vector2 point)
        {
            if (!(go.transform is RectTransform rt) || !rt.ContainsScreenPoint(point)) return false;
            for (var t = go.transform; t != null; t = t.parent)
            {
                // Every CanvasGroup and RectMask2D up to the root is checked here; Unity stops
                // climbing at a canvas with overrideSorting and lets a group with
                // ignoreParentGroups shut out the groups above it.
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts) return false;
                if (t.GetComponent<RectMask2D>() != null && !((RectTransform)t).ContainsScreenPoint(point)) return false;
            }
            return true;
        }

        private static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            for (var t = go?.transform; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }

        /// <summary>Delivers this frame's pointer events (called by Engine.Step).</summary>
        internal void Process()
        {
            Vector2 pos = Input.mousePosition;
            var delta = pos - m_lastPosition;
            m_lastPosition = pos;
            var hit = RaycastTop(pos);

            var enter = new PointerEventData { position = pos };
            var oldChain = Chain(m_hovered);
            var newChain = Chain(hit);
            foreach (var go in oldChain.Where(g => g != null && !newChain.Contains(g)))
                ExecuteEvents.Execute<IPointerExitHandler>(go, h => h.OnPointerExit(enter));
            foreach (var go in newChain.Where(g => !oldChain.Contains(g)))
                ExecuteEvents.Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(enter));
            m_hovered = hit;

            foreach (PointerEventData.InputButton button in Enum.GetValues(typeof(PointerEventData.InputButton)))
            {
                var key = KeyCode.Mouse0 + (int)button;
                if (Input.GetKeyDown(key))
                {
                    var data = new PointerEventData { button = button, position = pos, pressPosition = pos };
                    if (button == PointerEventData.InputButton.Left)
                        SetSelectedGameObject(ExecuteEvents.GetEventHandler<ISelectHandler>(hit));
                    data.pointerPress = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(hit, h => h.OnPointerDown(data))
                        ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                    data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(hit);
                    m_presses[button] = data;
                }

                if (!m_presses.TryGetValue(button, out var press)) continue;
                press.position = pos;
                if (Input.GetKey(key) && press.pointerDrag != null && delta != Vector2.zero)
                {
                    if (!press.dragging && (pos - press.pressPosition).magnitude >= DragThreshold)
                    {
                        press.dragging = true;
                        ExecuteEvents.Execute<IBeginDragHandler>(press.pointerDrag, h => h.OnBeginDrag(press));
                    }
                    if (press.dragging) ExecuteEvents.Execute<IDragHandler>(press.pointerDrag, h => h.OnDrag(press));
                }

                if (!Input.GetKey(key))
                {
                    m_presses.Remove(button);
                    var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                    // Any drag cancels the click here, and no pointer-up or drop is sent; Unity
                    // still clicks after a drag when one object took both the press and the drag.
                    if (!press.dragging && click != null && click == press.pointerPress)
                        ExecuteEvents.Execute<IPointerClickHandler>(click, h => h.OnPointerClick(press));
                    if (press.dragging)
                        ExecuteEvents.Execute<IEndDragHandler>(press.pointerDrag, h => h.OnEndDrag(press));
                }
            }

            if (Input.mouseScrollDelta != Vector2.zero)
            {
                var data = new PointerEventData { position = pos, scrollDelta = Input.mouseScrollDelta };
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(hit, h => h.OnScroll(data));
            }
        }
    }
}
