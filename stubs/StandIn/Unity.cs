// Stand-in for Unity.Entities, Unity.Collections and UnityEngine: a small in-memory ECS and object model. Not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }

    public readonly struct NativeArray<T>(T[] items) : IDisposable
    {
        public int Length => items.Length;
        public T this[int index] => items[index];
        /// <summary>
        /// Frees nothing here, whereas in Unity an array from the Persistent allocator leaks unless
        /// it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public readonly struct NativeKeyValueArrays<TKey, TValue>(NativeArray<TKey> keys, NativeArray<TValue> values) : IDisposable
    {
        public NativeArray<TKey> Keys => keys;
        public NativeArray<TValue> Values => values;
        public int Length => keys.Length;
        public void Dispose() { }
    }

    public class NativeParallelHashMap<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _items = [];

        public TValue this[TKey key] { set => _items[key] = value; }
        public bool TryGetValue(TKey key, out TValue item) => _items.TryGetValue(key, out item);
        public NativeArray<TKey> GetKeyArray(Allocator allocator) => new([.. _items.Keys]);
        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) => new(new([.. _items.Keys]), new([.. _items.Values]));
    }

    public readonly struct FixedString128Bytes(string source)
    {
        /// <summary>
        /// Holds a string of any length, while Unity's type holds at most 125 bytes of UTF-8.
        /// </summary>
        public override string ToString() => source ?? "";
    }
}

namespace Unity.Entities
{
    public readonly record struct Entity(int Index, int Version);

    public readonly struct ComponentType(Il2CppSystem.Type type, ComponentType.AccessMode accessModeType)
    {
        public enum AccessMode { ReadWrite, ReadOnly }

        public Type Type => type.SystemType;
        public AccessMode AccessModeType => accessModeType;
    }

    /// <summary>Reads and writes the entity's own list, so a set element stays set.</summary>
    public readonly struct DynamicBuffer<T>(List<T> items)
    {
        public int Length => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T element) => items.Add(element);
    }

    public class EntityManager
    {
        private readonly Dictionary<Entity, Dictionary<Type, object>> _entities = [];

        public Entity CreateEntity()
        {
            Entity entity = new(_entities.Count + 1, 1);
            _entities[entity] = [];
            return entity;
        }

        public bool Exists(Entity entity) => _entities.ContainsKey(entity);
        public bool HasComponent(Entity entity, ComponentType componentType) => _entities.TryGetValue(entity, out Dictionary<Type, object> components) && components.ContainsKey(componentType.Type);
        public T GetComponentData<T>(Entity entity) => (T)_entities[entity][typeof(T)];
        public void SetComponentData<T>(Entity entity, T componentData) => _entities[entity][typeof(T)] = componentData;
        public void AddComponentData<T>(Entity entity, T componentData) => SetComponentData(entity, componentData);
        public DynamicBuffer<T> GetBuffer<T>(Entity entity) => new((List<T>)_entities[entity][typeof(T)]);

        public DynamicBuffer<T> AddBuffer<T>(Entity entity)
        {
            _entities[entity][typeof(T)] = new List<T>();
            return GetBuffer<T>(entity);
        }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
    }

    public abstract class SystemBase : ComponentSystemBase { }

    public class World : IDisposable
    {
        public static readonly Il2CppSystem.Collections.Generic.List<World> s_AllWorlds = [];
        private static ulong _lastSequenceNumber;
        private readonly Dictionary<Type, ComponentSystemBase> _systems = [];

        public World(string name)
        {
            Name = name;
            SequenceNumber = ++_lastSequenceNumber;
            s_AllWorlds.Add(this);
        }

        public string Name { get; }
        public ulong SequenceNumber { get; }
        public bool IsCreated { get; private set; } = true;
        public EntityManager EntityManager { get; } = new();

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => _systems.TryGetValue(typeof(T), out ComponentSystemBase system) ? (T)system : null;

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            T system = new() { World = this };
            _systems[typeof(T)] = system;
            return system;
        }

        public void Dispose()
        {
            IsCreated = false;
            s_AllWorlds.Remove(this);
        }
    }
}

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == follows Unity: a destroyed object equals null
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = [];
        private bool _destroyed;

        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public string name { get; set; }

        /// <summary>The live objects of the type.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) => new([.. Live.Where(type.SystemType.IsInstanceOfType)]);

        /// <summary>
        /// Destroys at once, whereas Unity destroys at the end of the current frame, so there the
        /// object still compares unequal to null until then.
        /// </summary>
        public static void Destroy(Object obj) => obj.Destroyed();

        /// <summary>Copies the object and its components, last among parent's children.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new(original.name + "(Clone)");
            copy.transform.parent = parent;
            copy.SetActive(original.activeSelf);
            // Only this object's own components are copied, each as a shallow copy of its fields,
            // and its child objects are left out; Unity's Instantiate copies the whole hierarchy.
            foreach (Component component in original.Components)
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.Pointer = NewPointer();
                clone.gameObject = copy;
                Live.Add(clone);
                copy.Components.Add(clone);
            }
            return copy;
        }

        protected virtual void Destroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        public static bool operator ==(Object x, Object y) => x is null || x._destroyed ? y is null || y._destroyed : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = [];
        private bool _active = true;

        public GameObject(string name) : base(NewPointer())
        {
            this.name = name;
            transform = new Transform(this);
        }

        public Transform transform { get; }

        public bool activeSelf => Alive()._active;

        public void SetActive(bool value) => Alive()._active = value;

        /// <summary>Like Unity, a destroyed object throws when used.</summary>
        private GameObject Alive() => this != null ? this : throw new NullReferenceException($"{name} was destroyed");

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>Made through the type's IntPtr constructor, as for a type injected into IL2CPP.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), NewPointer());
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        protected override void Destroyed()
        {
            base.Destroyed();
            Components.ForEach(Destroy);
            transform.Children.ToList().ForEach(child => Destroy(child.gameObject));
            transform.parent = null;
        }
    }

    /// <summary>
    /// Neither a Component nor an Object here, unlike Unity's Transform.
    /// </summary>
    public sealed class Transform(GameObject gameObject)
    {
        internal readonly List<Transform> Children = [];
        private Transform _parent;

        public GameObject gameObject { get; } = gameObject;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }

        /// <summary>
        /// A root object reports 0 here and SetSiblingIndex on it throws, while Unity places root
        /// objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this);
        }
    }

    public class Component(IntPtr pointer) : Object(pointer)
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour(IntPtr pointer) : Component(pointer)
    {
        public bool enabled { get; set; } = true;
    }

    public static class Time
    {
        /// <summary>
        /// These change only when set from inside this assembly, whereas in Unity they advance each
        /// frame by themselves.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }
}

namespace UnityEngine.UI
{
    public class Image(IntPtr pointer) : Component(pointer)
    {
        public float fillAmount { get; set; }
    }
}
