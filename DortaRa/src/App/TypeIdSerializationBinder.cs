/*
 * Maps .NET types to short ids as the type names Newtonsoft.Json writes and reads, looking each
 * type or id up in a registry first. Anything the registry does not know is passed to a fallback
 * binder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DortaRa.StdEx;

namespace App;

class TypeIdSerializationBinder : ISerializationBinder
{
    private readonly SerializationTypeIdRegistry _registry;
    private readonly ISerializationBinder _defaultBinder;

    public TypeIdSerializationBinder(SerializationTypeIdRegistry modelTypeIdRegistry, ISerializationBinder? defaultBinder=null)
    {
        _registry = modelTypeIdRegistry;
        // With no binder supplied, it takes the binder of a new JsonSerializer, which is
        // Newtonsoft's default binder.
        _defaultBinder = defaultBinder ??  new JsonSerializer().SerializationBinder;  // everytime creates new instance 
    }

    public SerializationTypeIdRegistry TypeIdRegistry() => _registry;
    public ISerializationBinder FallbackBinder() => _defaultBinder;
    

    public Type BindToType(string? assemblyName, string typeName)
    {
        // A registry id is resolved without using assemblyName, and only an unknown id reaches the
        // fallback.
        return TypeIdRegistry().GetType(typeName) ?? FallbackBinder().BindToType(assemblyName, typeName);
    }

    public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
    {
        var name = TypeIdRegistry().GetId(serializedType);
        if (name == null)
        {
            FallbackBinder().BindToName(serializedType, out assemblyName, out typeName);
            return;
        }

        // A null assembly name leaves only the registry id in the JSON.
        assemblyName = null;
        typeName = name;
    }
}
