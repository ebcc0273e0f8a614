// Stand-in for Steamworks.NET's Callback<T> and CallResult<T>: delivered only inside SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> _live = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            _live.Add(callback);
            return callback;
        }

        public void Dispose() => _live.Remove(this);

        internal static void Raise(T data)
        {
            foreach (Callback<T> callback in _live.ToArray())
                callback._func(data);
        }
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> _live = new List<CallResult<T>>();
        private APIDispatchDelegate _func;
        private ulong _call;

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            var result = new CallResult<T> { _func = func };
            _live.Add(result);
            return result;
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _call = hAPICall.m_SteamAPICall;
        }

        public void Dispose() => _live.Remove(this);

        internal static void Raise(ulong call, T data)
        {
            foreach (CallResult<T> result in _live.ToArray())
            {
                if (result._call != call) continue;
                result._call = 0;
                // The IO-failure flag is always false here, unlike Steamworks.NET, which passes
                // true when the call failed, so a handler's failure path never runs against this
                // stub.
                result._func?.Invoke(data, false);
            }
        }
    }

    // Queue of what the next RunCallbacks delivers.
    internal static class Dispatch
    {
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static ulong _lastCall;

        internal static void Post<T>(T data) => _queue.Enqueue(() => Callback<T>.Raise(data));

        internal static SteamAPICall_t PostResult<T>(T data)
        {
            ulong call = ++_lastCall;
            _queue.Enqueue(() => CallResult<T>.Raise(call, data));
            return new SteamAPICall_t(call);
        }

        // What a handler posts waits for the next run.
        internal static void Run()
        {
            for (int n = _queue.Count; n > 0; n--)
                _queue.Dequeue()();
        }
    }
}
