// Stand-in for UnityEngine.Events: UnityAction (made from a System.Action, as Il2Cpp code does)
// and UnityEvent, a list of listeners that Invoke calls in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityAction : Il2CppSystem.Object
    {
        private readonly Action _action;

        public UnityAction(Action action) { _action = action; }

        public void Invoke() => _action?.Invoke();

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        /// <summary>A new event with the same listeners, for a copy made by Instantiate.</summary>
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call)
        {
            if (call != null) _listeners.Add(call);
        }

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call.Invoke();
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy._listeners = new List<UnityAction>(_listeners);
            return copy;
        }
    }
}
