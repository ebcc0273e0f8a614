// Game stand-in: a small enum state machine; ChangeState calls the owner's "<State>_Exit" and "<State>_Enter" methods.
using System;
using System.Reflection;
using UnityEngine;

namespace MonsterLove.StateMachine
{
    public partial class StateMachine<T> where T : struct
    {
        private readonly MonoBehaviour _owner;
        public T State { get; private set; }
        public T LastState { get; private set; }
        public event Action<T> Changed;

        public StateMachine() { }
        public StateMachine(MonoBehaviour owner) { _owner = owner; }

        public void ChangeState(T newState)
        {
            LastState = State;
            Call(State + "_Exit");
            State = newState;
            Changed?.Invoke(newState);
            Call(newState + "_Enter");
        }

        /// <summary>
        /// Only Exit and Enter methods run here; MonsterLove's own machine also calls each state's
        /// Update method every frame.
        /// </summary>
        private void Call(string method)
        {
            if (_owner == null) return;
            var m = _owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            var r = m.Invoke(_owner, null);
            if (r is System.Collections.IEnumerator e) _owner.StartCoroutine(e);
        }
    }
}
