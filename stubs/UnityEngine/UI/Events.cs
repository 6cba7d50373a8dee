// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent listener lists that invoke
// their listeners in the order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase
    {
        private protected readonly List<Delegate> Listeners = new List<Delegate>();

        /// <summary>Stand-in: what an instantiated copy holds, an event of the same type without the
        /// listeners added at run time (Unity copies only those set in the editor, which the stand-in has not).</summary>
        internal UnityEventBase CopyForClone() => (UnityEventBase)Activator.CreateInstance(GetType(), true);
        private protected void Add(Delegate call) { if (call != null) Listeners.Add(call); }

        /// <summary>Calls the listeners there were when the call began.</summary>
        private protected void Each<TCall>(Action<TCall> call) where TCall : Delegate
        {
            foreach (Delegate listener in Listeners.ToArray()) call((TCall)listener);
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() => Each<UnityAction>(a => a());
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) => Each<UnityAction<T0>>(a => a(arg0));
    }
}
