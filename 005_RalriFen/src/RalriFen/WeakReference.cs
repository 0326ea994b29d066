/*
 * Typed wrapper over the non-generic weak reference that exposes Target as T and keeps its
 * constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace RalriFen
{
    [Serializable]
    public class WeakReference<T> : WeakReference
        where T : class
    {
        public WeakReference(T target)
            : base(target)
        { }

        public WeakReference(T target, bool trackResurrection)
            : base(target, trackResurrection)
        { }

        protected WeakReference(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public new T Target
        {
            // Gives null once the target has been collected, because a null reference cast to a
            // class type stays null.
            get { return (T)base.Target; }
            set { base.Target = value; }
        }
    }
}
