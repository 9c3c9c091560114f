// Stand-in for Jotunn's DragWindowCntrl (not the real Jotunn): dragging moves this object's
// RectTransform with the pointer.
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jotunn.GUI
{
    public class DragWindowCntrl : MonoBehaviour, IDragHandler
    {
        public void OnDrag(PointerEventData eventData)
        {
            var rect = GetComponent<RectTransform>();
            if (rect != null) rect.anchoredPosition += eventData.delta;
        }
    }
}
