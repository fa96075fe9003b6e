// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro: canvases, rect layout in screen pixels, graphics and texts.
// Nothing is drawn; layout, alpha and text extents are computed so that placement can be measured.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(.5f, .5f), m_AnchorMax = new Vector2(.5f, .5f), m_Pivot = new Vector2(.5f, .5f), m_SizeDelta = new Vector2(100, 100), m_Anchored;
        internal void CopyRect(RectTransform o) { m_AnchorMin = o.m_AnchorMin; m_AnchorMax = o.m_AnchorMax; m_Pivot = o.m_Pivot; m_SizeDelta = o.m_SizeDelta; m_Anchored = o.m_Anchored; }
        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        bool Laid => parent is RectTransform || RootCanvas != null;
        public Vector2 anchoredPosition
        {
            get { return Laid ? m_Anchored : new Vector2(localPosition.x, localPosition.y); }
            set { if (Laid) m_Anchored = value; else localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        Canvas RootCanvas { get { Canvas c = GetComponent<Canvas>(); return c && c.renderMode != RenderMode.WorldSpace && !(parent is RectTransform) ? c : null; } }
        static Rect ParentRect(Transform p) => p is RectTransform r ? r.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                Canvas root = RootCanvas; Vector2 size;
                if (root) { float s = root.scaleFactor; size = new Vector2(Screen.width / s, Screen.height / s); }
                else { Rect pr = ParentRect(parent); size = new Vector2(m_SizeDelta.x + pr.width * (m_AnchorMax.x - m_AnchorMin.x), m_SizeDelta.y + pr.height * (m_AnchorMax.y - m_AnchorMin.y)); }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        internal override Vector3 LayoutPosition
        {
            get
            {
                Canvas root = RootCanvas; if (root) return new Vector3(Screen.width * .5f, Screen.height * .5f, 0);
                if (!(parent is RectTransform)) return base.LayoutPosition;
                Rect pr = ParentRect(parent);
                float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x, ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
                return new Vector3(pr.x + pr.width * ax + m_Anchored.x, pr.y + pr.height * ay + m_Anchored.y, base.LayoutPosition.z);
            }
        }
        internal override Vector3 LayoutScale { get { Canvas root = RootCanvas; return root ? Vector3.one * root.scaleFactor : base.LayoutScale; } }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => cam ? (Vector2)cam.WorldToScreenPoint(world) : new Vector2(world.x, world.y);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode; public int sortingOrder; public Camera worldCamera;
        [NonSerialized] float m_ScaleFactor = 1;
        public float scaleFactor
        {
            get { CanvasScaler s = GetComponent<CanvasScaler>(); return s && s.enabled && renderMode != RenderMode.WorldSpace ? s.ScaleFor(Screen.width, Screen.height) : m_ScaleFactor; }
            set { m_ScaleFactor = value; }
        }
    }

    public sealed class CanvasGroup : Behaviour { public float alpha = 1; public bool interactable = true, blocksRaycasts = true, ignoreParentGroups; }

    public sealed class CanvasRenderer : Component
    {
        public bool cull;
        public float GetInheritedAlpha()
        {
            float a = 1;
            for (Transform t = transform; t; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>(); if (g && g.enabled) { a *= g.alpha; if (g.ignoreParentGroups) break; }
            }
            return a;
        }
    }

}

namespace UnityEngine.EventSystems { public class UIBehaviour : MonoBehaviour { } }

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode; public Vector2 referenceResolution = new Vector2(800, 600); public ScreenMatchMode screenMatchMode; public float matchWidthOrHeight, scaleFactor = 1;
        internal float ScaleFor(float w, float h)
        {
            // ConstantPhysicalSize returns the plain scaleFactor here, while Unity works it out
            // from the screen DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float lw = (float)Math.Log(w / referenceResolution.x, 2), lh = (float)Math.Log(h / referenceResolution.y, 2);
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(w / referenceResolution.x, h / referenceResolution.y);
                case ScreenMatchMode.Shrink: return Math.Max(w / referenceResolution.x, h / referenceResolution.y);
                default: return (float)Math.Pow(2, lw + (lh - lw) * matchWidthOrHeight);
            }
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : EventSystems.UIBehaviour
    {
        public Color m_Color = Color.white; public bool raycastTarget = true; public Material material;
        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class Text : MaskableGraphic { public string text = ""; }
}

namespace TMPro
{
    using UnityEngine;
    /// <summary>
    /// In these stub texts only the flags 1, 4, 256 and 1024 of an alignment matter, and only to
    /// place textBounds.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Justified = 520 }
    public class TMP_FontAsset : ScriptableObject { }

    /// <summary>Text extents come from the visible characters: each glyph half as wide as the font size, one line tall.</summary>
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string m_text = ""; public TMP_FontAsset font; public float fontSize = 36; public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public int maxVisibleCharacters = 99999; public Color outlineColor = Color.black; public float outlineWidth; public bool enableWordWrapping = true, richText = true;
        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }
        internal abstract float Unit { get; }
        public int VisibleCount => Math.Min(m_text.Length, Math.Max(0, maxVisibleCharacters));
        /// <summary>
        /// Empty here: TextMeshPro rebuilds the text mesh and its text data on this call, while
        /// this stub works out textBounds anew on every read.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public Bounds textBounds
        {
            get
            {
                int n = m_text.Length; if (n == 0) return new Bounds();
                float w = n * fontSize * 0.5f * Unit, h = fontSize * Unit; RectTransform r = rectTransform; Rect box = r ? r.rect : new Rect(-w / 2, -h / 2, w, h);
                int a = (int)alignment; float x = (a & 1) != 0 ? box.xMin + w / 2 : (a & 4) != 0 ? box.xMax - w / 2 : box.x + box.width / 2;
                float y = (a & 256) != 0 ? box.yMax - h / 2 : (a & 1024) != 0 ? box.yMin + h / 2 : box.y + box.height / 2;
                return new Bounds(new Vector3(x, y, 0), new Vector3(w, h, 0));
            }
        }
    }
    public class TextMeshProUGUI : TMP_Text { internal override float Unit => 1f; }
    public class TextMeshPro : TMP_Text { internal override float Unit => 0.1f; }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;
    /// <summary>The keyboard device; the host sets which keys are held.</summary>
    public class Keyboard
    {
        /// <summary>
        /// Settable here so that a host can fake input; in the Input System, Keyboard.current and
        /// KeyControl.isPressed are read-only and follow the device state.
        /// </summary>
        public static Keyboard current { get; set; }
        public KeyControl tabKey { get; } = new KeyControl();
    }
}
namespace UnityEngine.InputSystem.Controls { public class KeyControl { public bool isPressed { get; set; } } }
