// Stand-in of Unity's UI (UnityEngine, UnityEngine.UI): graphics keep their properties, and a
// graphic marked dirty is rebuilt through OnPopulateMesh at the end of the frame into a
// VertexHelper that stays readable. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>The mesh built at the last rebuild.</summary>
        public VertexHelper? mesh { get; private set; }
        public void SetVerticesDirty() => Engine.dirty.Add(this);
        /// <summary>
        /// Only clears the mesh; Unity's Graphic builds a quad over its rect in its color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            mesh = vh;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        public Sprite? sprite { get; set; }
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture? texture { get; set; }
        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
    }

    public sealed class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font? font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public bool supportRichText { get; set; } = true;
        /// <summary>An estimate: half the font size a character.</summary>
        public float preferredWidth => text.Length * fontSize * .5f;
    }

    public sealed class Button : MonoBehaviour
    {
        public Graphic? targetGraphic { get; set; }
        public ButtonClickedEvent onClick { get; } = new();

        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new();
            /// <summary>
            /// Listeners can only be added here; Unity's UnityEvent can also remove them.
            /// </summary>
            public void AddListener(Action call) => listeners.Add(call);
            /// <summary>Host: a click on the button.</summary>
            public void Invoke() => listeners.ForEach(l => l());
        }
    }

    /// <summary>
    /// Clips nothing here; Unity's RectMask2D clips child graphics to its rect.
    /// </summary>
    public sealed class RectMask2D : MonoBehaviour { }

    public sealed class CanvasScaler : MonoBehaviour
    {
        /// <summary>
        /// Has only this setting; Unity's CanvasScaler also sets the canvas scale from its mode.
        /// </summary>
        public float dynamicPixelsPerUnit { get; set; } = 1f;
    }

    public sealed class VertexHelper
    {
        public List<Vector3> positions { get; } = new();
        public List<Color> colors { get; } = new();
        public List<Vector2> uvs { get; } = new();
        public List<int> indices { get; } = new();
        public int currentVertCount => positions.Count;

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            uvs.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color color, Vector2 uv0)
        {
            positions.Add(position);
            colors.Add(color);
            uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }
}
