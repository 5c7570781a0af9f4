// Stand-in for Jot's Tracker (the Jot package is not served): keeps the configured properties of
// tracked objects in a JsonFileStore and writes them back on Apply/Track.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jot.Storage;

namespace Jot
{
    public sealed class Tracker
    {
        private readonly JsonFileStore _store;
        private readonly ConcurrentDictionary<Type, TrackingConfiguration> _configurations = new();

        public Tracker(JsonFileStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>One configuration per type; configuring again adds to the same one.</summary>
        public TrackingConfiguration<T> Configure<T>()
            => (TrackingConfiguration<T>)_configurations.GetOrAdd(typeof(T), _ => new TrackingConfiguration<T>());

        /// <summary>Applies the stored values to the target.</summary>
        public void Track(object target) => Apply(target);

        /// <summary>Sets each configured property that has a stored value.</summary>
        public void Apply(object target)
        {
            var configuration = FindConfiguration(target);
            var data = _store.GetData(configuration.GetId(target));
            foreach (var property in configuration.GetProperties(target.GetType()))
            {
                if (data.TryGetPropertyValue(property.Name, out var node))
                    property.SetValue(target, node?.Deserialize(property.PropertyType, JsonFileStore.SerializerOptions));
            }
        }

        /// <summary>Stores the current value of each configured property.</summary>
        public void Persist(object target)
        {
            var configuration = FindConfiguration(target);
            var id = configuration.GetId(target);
            var data = _store.GetData(id);
            foreach (var property in configuration.GetProperties(target.GetType()))
                data[property.Name] = JsonSerializer.SerializeToNode(property.GetValue(target), property.PropertyType, JsonFileStore.SerializerOptions);
            _store.SetData(id, data);
        }

        private TrackingConfiguration FindConfiguration(object target)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                if (_configurations.TryGetValue(type, out var configuration))
                    return configuration;
            }
            throw new InvalidOperationException($"No tracking configuration for {target.GetType().FullName}.");
        }
    }

    public abstract class TrackingConfiguration
    {
        private readonly object _sync = new();
        private readonly List<string> _propertyNames = new();

        internal abstract string GetId(object target);

        protected void AddProperties(IEnumerable<string> names)
        {
            lock (_sync)
            {
                foreach (var name in names)
                {
                    if (!_propertyNames.Contains(name))
                        _propertyNames.Add(name);
                }
            }
        }

        internal List<PropertyInfo> GetProperties(Type type)
        {
            lock (_sync)
            {
                return _propertyNames
                    .Select(n => type.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidOperationException($"{type.FullName} has no property {n}."))
                    .ToList();
            }
        }
    }

    public sealed class TrackingConfiguration<T> : TrackingConfiguration
    {
        private Func<T, string> _idFunc = _ => typeof(T).Name;
        private object _namespace;

        /// <summary>The key the values are stored under; a namespace, when given, is put in front.</summary>
        public TrackingConfiguration<T> Id(Func<T, string> idFunc, object @namespace = null)
        {
            _idFunc = idFunc ?? throw new ArgumentNullException(nameof(idFunc));
            _namespace = @namespace;
            return this;
        }

        /// <summary>The properties to track, named by an anonymous object: <c>x => new { x.A, x.B }</c>.</summary>
        public TrackingConfiguration<T> Properties(Expression<Func<T, object>> projection)
        {
            var body = projection.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : projection.Body;
            var names = body switch
            {
                NewExpression created => created.Arguments.Select(MemberName),
                MemberExpression member => new[] { member.Member.Name },
                _ => throw new ArgumentException("Expected x => new { x.A, x.B } or x => x.A.", nameof(projection))
            };
            AddProperties(names.ToList());
            return this;
        }

        internal override string GetId(object target)
        {
            var id = _idFunc((T)target);
            return _namespace == null ? id : $"{_namespace}.{id}";
        }

        private static string MemberName(Expression argument)
            => argument is MemberExpression member
                ? member.Member.Name
                : throw new ArgumentException("Only property accesses can be tracked.");
    }
}
