// Stand-in for Unity's UI (UnityEngine.UI and UnityEngine.EventSystems): graphics, images,
// buttons (a click is onClick.Invoke()) and the grid layout's settings. Nothing is drawn and
// nothing is laid out: the components hold what the code sets.
using System;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class EventSystem : UIBehaviour
    {
        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Graphic() { }
        public Graphic(IntPtr pointer) : base(pointer) { }

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }

        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// The flag is only stored, and setting it to false changes nothing else here; Unity's
        /// Selectable also moves its target graphic to the disabled state.
        /// </summary>
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public Button() { }
        public Button(IntPtr pointer) : base(pointer) { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        protected LayoutGroup() { }
        protected LayoutGroup(IntPtr pointer) : base(pointer) { }

        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public GridLayoutGroup() { }
        public GridLayoutGroup(IntPtr pointer) : base(pointer) { }

        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }
}
