// Stand-in of Unity's UI: canvases, canvas groups, graphics, buttons, layout helpers and UnityEvent.
// Nothing is drawn; rectangles are laid out by RectTransform and AspectRatioFitter arithmetic. A
// screen point maps to the canvas plane with the screen's centre at the world origin.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder;
    }

    /// <summary>
    /// The stub applies none of these values to the children itself, unlike Unity's CanvasGroup.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored and the answer is always true, unlike Unity, which uses the camera and
        /// returns false when the point cannot reach the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x - Screen.width / 2f, screenPoint.y - Screen.height / 2f, 0));
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => this.calls.Add(call);
        public void RemoveListener(UnityAction call) => this.calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in this.calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => this.calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => this.calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in this.calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Material m_Material;
        public Color color = Color.white;
        public RectTransform rectTransform => this.transform as RectTransform;
        public Canvas canvas => this.GetComponentInParent<Canvas>();
        public virtual Material material { get => this.m_Material; set => this.m_Material = value; }
    }

    public class MaskableGraphic : Graphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        public int fontSize = 14;
        public virtual string text { get => this.m_Text; set => this.m_Text = value ?? ""; }
        /// <summary>
        /// Only extents and font size are filled, where Unity's Text also gives font, alignment and
        /// other settings.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings { generationExtents = extents, fontSize = this.fontSize };
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        /// <summary>
        /// Unity's default mode is None. Here only FitInParent lays anything out, and only on
        /// enable or when aspectRatio is set, not when the parent resizes.
        /// </summary>
        public AspectMode aspectMode = AspectMode.FitInParent;
        [SerializeField] private float m_AspectRatio = 1f;

        /// <summary>Setting it lays the rectangle out: in FitInParent, the largest rectangle of this aspect inside the parent, centred.</summary>
        public float aspectRatio { get => this.m_AspectRatio; set { this.m_AspectRatio = value; this.Layout(); } }

        private void OnEnable() => this.Layout();

        private void Layout()
        {
            if (this.aspectMode != AspectMode.FitInParent || !(this.transform.parent is RectTransform parent)) return;
            var rt = (RectTransform)this.transform;
            Rect p = parent.rect;
            float w = p.width, h = w / this.m_AspectRatio;
            if (h > p.height) { h = p.height; w = h * this.m_AspectRatio; }
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w - p.width, h - p.height);
        }
    }

    public class ContentSizeFitter : MonoBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>The stand-in has no layout groups, so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    /// <summary>
    /// referenceResolution is only stored; the canvas is not scaled by it.
    /// </summary>
    public sealed class CanvasScaler : MonoBehaviour
    {
        public Vector2 referenceResolution = new Vector2(800, 600);
    }
}

namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Vector2 generationExtents;
        public int fontSize;
    }

    /// <summary>Lays text out in fixed cells: a character is half the font size wide, a line the font size high.</summary>
    public class TextGenerator
    {
        public int characterCountVisible { get; private set; }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            int perLine = (int)(settings.generationExtents.x / (settings.fontSize * 0.5f));
            int lines = (int)(settings.generationExtents.y / settings.fontSize);
            this.characterCountVisible = Math.Min(str.Length, Math.Max(perLine, 0) * Math.Max(lines, 0));
            return true;
        }
    }
}
