// Stand-in for LabFusion (multiplayer): synced entities, their extenders and the component-to-entity cache.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Entities
{
    public interface IEntityExtender { }

    public abstract class EntityComponentArrayExtender<T> : IEntityExtender where T : Component
    {
        public T[] Components { get; internal set; }
    }

    public class NetworkEntity
    {
        internal readonly List<IEntityExtender> Extenders = new();
        internal NetworkEntity(ushort id) { ID = id; }
        public ushort ID { get; }

        public T GetExtender<T>() where T : IEntityExtender
        {
            foreach (var e in Extenders)
                if (e is T t) return t;
            return default;
        }
    }

    public class EntityRegistry
    {
        internal readonly Dictionary<ushort, NetworkEntity> Entities = new();
        public NetworkEntity GetEntity(ushort id) => Entities.TryGetValue(id, out var e) ? e : null;
    }

    public class EntityIDManager
    {
        public EntityRegistry RegisteredEntities { get; } = new();
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new();
    }
}

namespace LabFusion.Utilities
{
    public class FusionComponentCache<TSource, TComponent> where TSource : Object where TComponent : class
    {
        internal readonly Dictionary<TSource, TComponent> Map = new();
        public TComponent Get(TSource source) => source != null && Map.TryGetValue(source, out var c) ? c : null;
    }
}

namespace LabFusion.Marrow.Extenders
{
    public class GunExtender : EntityComponentArrayExtender<Gun>
    {
        public static FusionComponentCache<Gun, NetworkEntity> Cache { get; } = new();
    }
}
