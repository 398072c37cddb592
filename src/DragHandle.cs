/*
 * Moves a RectTransform as the pointer drags it and reports the final position through a callback
 * when the drag ends.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CrewStats
{
    // Lets the window be dragged around the canvas; a double click resets it.
    internal class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        internal RectTransform target;
        internal Canvas canvas;
        internal Action<Vector2> moved;
        internal Action reset;
        internal bool dragging;

        public void OnBeginDrag(PointerEventData e)
        {
            dragging = true;
        }

        public void OnDrag(PointerEventData e)
        {
            if (target == null || canvas == null) return;
            // The pointer delta is in screen pixels, and dividing by the canvas scale gives canvas
            // units: a 10-pixel move at scale 2 moves 5 units. The 0.01 floor prevents division by
            // zero.
            Vector2 pos = target.anchoredPosition + e.delta / Mathf.Max(0.01f, canvas.scaleFactor);
            // Each axis of the anchored position is kept within half the canvas size on either
            // side.
            Vector2 half = ((RectTransform)canvas.transform).rect.size * 0.5f;
            pos.x = Mathf.Clamp(pos.x, -half.x, half.x);
            pos.y = Mathf.Clamp(pos.y, -half.y, half.y);
            target.anchoredPosition = pos;
        }

        public void OnEndDrag(PointerEventData e)
        {
            dragging = false;
            // Fires once per drag, with the clamped position.
            if (moved != null) moved(target.anchoredPosition);
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.clickCount >= 2 && reset != null) reset();
        }
    }
}
