// Stand-in for Unity's uGUI components (UnityEngine.UI) with UnityEvent, the EventSystem that tracks the selected UI
// object, TextMeshPro's text and input field (Il2CppTMPro), the NavMesh obstacle (UnityEngine.AI) and
// the scene manager's namespace. They hold their settings; an input field has the keyboard focus while
// its object is the current EventSystem's selected object and it is active and enabled.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (UnityAction a in _calls.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>True while this is the selected object of the current event system and is active and enabled.</summary>
        internal bool Focused => isActiveAndEnabled && interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        internal override void Cloned() => onClick = new ButtonClickedEvent();

        /// <summary>A click: runs onClick when the button is active, enabled and interactable.</summary>
        internal bool Press()
        {
            if (!isActiveAndEnabled || !interactable) return false;
            onClick.Invoke();
            return true;
        }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused => Focused;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>The event system in charge; the first one made takes the post, and the host may set it.</summary>
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        internal override void Awake() { if (current == null) current = this; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public bool carving { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace Il2CppTMPro
{
    using UnityEngine;

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused => Focused;
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
    }
}
