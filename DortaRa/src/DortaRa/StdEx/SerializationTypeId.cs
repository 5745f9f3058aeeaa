using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DortaRa.StdEx
{
    /// <summary>
    /// Names a type in saved data. Aliases are older ids that still read back as this type. A
    /// subclass does not inherit the id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SerializationTypeIdAttribute : Attribute
    {
        public SerializationTypeIdAttribute(string id, params string[] aliases)
        {
            Id = id;
            Aliases = aliases ?? Array.Empty<string>();
        }

        public string Id { get; }

        public IReadOnlyList<string> Aliases { get; }
    }

    /// <summary>
    /// Maps ids to types and back for the types carrying [SerializationTypeId]. Each id or alias
    /// may be claimed by one type only.
    /// </summary>
    public class SerializationTypeIdRegistry
    {
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly Dictionary<Type, string> _ids = new Dictionary<Type, string>();

        /// <summary>
        /// Registers every type of the given assemblies that carries the attribute, public or not.
        /// Throws InvalidOperationException when two types claim the same id or alias.
        /// </summary>
        public SerializationTypeIdRegistry(params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types)
                {
                    var attr = type.GetCustomAttribute<SerializationTypeIdAttribute>(false);
                    if (attr != null)
                        Register(type, attr);
                }
            }
        }

        private void Register(Type type, SerializationTypeIdAttribute attr)
        {
            foreach (var id in attr.Aliases.Prepend(attr.Id))
            {
                if (_types.TryGetValue(id, out var other))
                    throw new InvalidOperationException($"Serialization type id \"{id}\" of {type} is already taken by {other}.");
                _types.Add(id, type);
            }
            _ids.Add(type, attr.Id);
        }

        /// <summary>
        /// The type registered under id or one of its aliases, or null.
        /// </summary>
        public Type GetType(string id) => id != null && _types.TryGetValue(id, out var type) ? type : null;

        /// <summary>
        /// The primary id of type, or null when it has none.
        /// </summary>
        public string GetId(Type type) => _ids.TryGetValue(type, out var id) ? id : null;
    }
}
