// Stand-in for Il2CppInterop.Runtime and Il2CppSystem: the wrapper base class, arrays and type handles.
// There is no IL2CPP runtime here; every object is a plain managed object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x1000;
        readonly IntPtr _ptr;

        public Il2CppObjectBase() { _ptr = (IntPtr)Interlocked.Add(ref _next, 16); }
        /// <summary>
        /// The pointer argument is ignored in this stub, and the object gets a fresh address from
        /// the counter instead, unlike Il2CppInterop, which wraps the native object at the given
        /// pointer.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) : this() { }

        // A unique address per object, as the native object's would be.
        public IntPtr Pointer => _ptr;

        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to {typeof(T).Name}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        /// <summary>
        /// In this stub the conversion returns the backing array itself, so writes through the
        /// result change this array, unlike Il2CppInterop, which copies the elements into a new
        /// managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
        public static implicit operator Il2CppArrayBase<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime
{
    // A type handle as the game's runtime gives it; here it wraps the managed type.
    public class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed classes need no registration here.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        // No method here has native method info.
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) => null;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => Type.From(GetType());
    }

    public class Type : Object
    {
        public readonly System.Type Managed;
        Type(System.Type t) { Managed = t; }
        static readonly Dictionary<System.Type, Type> _all = new Dictionary<System.Type, Type>();
        public static Type From(System.Type t)
        {
            lock (_all) { if (!_all.TryGetValue(t, out var r)) _all[t] = r = new Type(t); return r; }
        }
        public string Name => Managed.Name;
    }

    public class Action<T> : Object
    {
        readonly System.Action<T> _call;
        public Action(System.Action<T> call) { _call = call; }
        public void Invoke(T arg) => _call?.Invoke(arg);
        public static implicit operator Action<T>(System.Action<T> call) => call == null ? null : new Action<T>(call);
    }
}
