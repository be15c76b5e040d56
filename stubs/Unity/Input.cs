// Stand-in for Unity's Input System (not the real package): actions with keyboard bindings, pressed through InputSystem.SetKey.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string path { get; set; }
    }

    public sealed class InputAction
    {
        readonly List<InputBinding> _bindings = new();
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            // The name and type are dropped, unlike Unity's InputAction, which keeps both.
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { path = binding });
        }

        public void Enable() { if (!enabled) { enabled = true; InputSystem.actions.Add(this); } }
        public void Disable() { enabled = false; InputSystem.actions.Remove(this); }

        public string GetBindingDisplayString()
        {
            string p = _bindings.Count > 0 ? _bindings[0].path ?? "" : "";
            string k = p.Substring(p.LastIndexOf('/') + 1);
            return k.Length <= 1 ? k.ToUpperInvariant() : char.ToUpperInvariant(k[0]) + k.Substring(1);
        }

        internal void Press(bool down)
        {
            var ctx = new CallbackContext();
            if (down) { started?.Invoke(ctx); performed?.Invoke(ctx); }
            else canceled?.Invoke(ctx);
        }

        public struct CallbackContext { }
    }

    public sealed class InputActionMap
    {
        public InputActionMap(string name = null) { }
        /// <summary>
        /// The map stores neither its name nor the actions it makes, whereas Unity's map lists them
        /// and enables them together.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = default, string binding = null) => new(name, type, binding);
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> actions = new();

        public static void SetKey(string key, bool down)
        {
            foreach (var a in actions.ToArray())
                if (a.enabled && a.bindings.Any(b => string.Equals(b.path, "<Keyboard>/" + key, StringComparison.OrdinalIgnoreCase)))
                    a.Press(down);
        }
    }
}
