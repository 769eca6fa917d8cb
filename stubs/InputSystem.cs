// Stands in for Unity's Input System and its Rebind UI sample, which are not on these machines: actions with
// bindings and controls, and the host's part, pressing and releasing a control by its path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name, InputActionType type = InputActionType.Value) => this.name = name;

        public string name { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public InputControl[] controls => _bindings.Select(b => InputControl.Get(b.path)).ToArray();

        public event Action<CallbackContext> performed;

        // Each binding gets an id, as in Unity.
        public void AddBinding(InputBinding binding)
        {
            if (binding.id == Guid.Empty) binding.id = Guid.NewGuid();
            _bindings.Add(binding);
        }

        public void Enable()
        {
            if (!enabled) InputSystem.Enabled.Add(this);
            enabled = true;
        }

        public bool IsPressed() => controls.Any(c => c.Down);

        // True in the first frame after a bound control went down.
        public bool WasPressedThisFrame() => controls.Any(c => c.PressedFrame == Host.FrameCount);

        internal void Perform(InputControl control) => performed?.Invoke(new CallbackContext { control = control });

        public struct CallbackContext
        {
            public InputControl control { get; internal set; }
        }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string groups { get; set; }
        public Guid id { get; set; }

        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        // A group mask matches a binding in that group.
        public bool Matches(InputBinding binding) => (binding.groups ?? "").Split(';').Contains(groups);
    }

    public class InputControl
    {
        private static readonly Dictionary<string, InputControl> All = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        internal bool Down;
        internal int PressedFrame = -1;

        internal static InputControl Get(string path)
            => All.TryGetValue(path, out var c) ? c : All[path] = new InputControl();

        internal static IEnumerable<InputControl> Pressed => All.Values.Where(c => c.Down).ToList();
    }

    public class InputActionReference : Object
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) => new InputActionReference { action = action };
    }

    public class InputActionAsset : Object
    {
        public readonly List<InputAction> Actions = new List<InputAction>();
        public InputAction FindAction(string actionNameOrId) => Actions.FirstOrDefault(a => a.name == actionNameOrId);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }

    // The host's part: a press performs each enabled action bound to the control.
    public static class InputSystem
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();

        public static void Press(string path)
        {
            var control = InputControl.Get(path);
            control.Down = true;
            control.PressedFrame = Host.FrameCount + 1;
            foreach (var action in Enabled.Where(a => a.controls.Contains(control)).ToList()) action.Perform(control);
        }

        public static void Release(string path) => InputControl.Get(path).Down = false;

        public static void ReleaseAll()
        {
            foreach (var c in InputControl.Pressed) c.Down = false;
        }
    }
}

namespace UnityEngine.InputSystem.Samples.RebindUI
{
    // A cell of the Controls menu: shows, and would rebind, one binding of one action.
    public class RebindActionUI : MonoBehaviour
    {
        private InputActionReference m_Action;
        private string m_BindingId;

        public TextMeshProUGUI actionLabel;
        public TextMeshProUGUI bindingText;
        public TextMeshProUGUI rebindPrompt;
        public TextMeshProUGUI rebindInfo;
        public GameObject rebindOverlay;

        // The game's menu sets what its cells show, as Unity's serialised fields would.
        internal void Bind(InputAction action, string bindingId)
        {
            m_Action = InputActionReference.Create(action);
            m_BindingId = bindingId;
        }

        public bool ResolveActionAndBinding(out InputAction action, out int bindingIndex)
        {
            action = m_Action != null ? m_Action.action : null;
            bindingIndex = -1;
            if (action == null) return false;
            for (int i = 0; i < action.bindings.Count; i++)
                if (action.bindings[i].id.ToString() == m_BindingId) bindingIndex = i;
            return bindingIndex >= 0;
        }

        public void UpdateBindingDisplay()
        {
            if (bindingText != null && ResolveActionAndBinding(out var action, out int index)) bindingText.text = action.bindings[index].path;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => UpdateBindingDisplay();
    }
}
