// Stand-in for Jotunn's DragWindowCntrl (not the real Jotunn): when a drag begins it takes the
// window's offset from the pointer; each drag then puts the window at the pointer plus that offset,
// kept on the screen.
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jotunn.GUI
{
    public class DragWindowCntrl : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private Vector2 m_offset;

        public void OnBeginDrag(PointerEventData eventData) => m_offset = (Vector2)transform.position - eventData.position;

        public void OnDrag(PointerEventData eventData)
        {
            var corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            Vector2 at = transform.position;
            Vector2 target = eventData.position + m_offset;
            // The window's bottom-left and top-right corners stay inside the screen.
            target.x = Mathf.Clamp(target.x, at.x - corners[0].x, Screen.width - (corners[2].x - at.x));
            target.y = Mathf.Clamp(target.y, at.y - corners[0].y, Screen.height - (corners[2].y - at.y));
            transform.position = target;
        }
    }
}
