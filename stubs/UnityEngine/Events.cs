// Stand-ins for UnityEngine.Events.UnityEvent and UnityEvent<T>: listeners called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action listener) => listeners.Add(listener);

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray())
                listener();
        }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> listener) => listeners.Add(listener);

        public void Invoke(T value)
        {
            foreach (var listener in listeners.ToArray())
                listener(value);
        }
    }
}
