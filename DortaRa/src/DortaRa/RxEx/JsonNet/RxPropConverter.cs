using Newtonsoft.Json;

namespace DortaRa.RxEx.JsonNet
{
    /// <summary>
    /// Writes an RxProp as its bare value. A read into an existing RxProp sets its Value and keeps
    /// the instance, so get-only RxProp members are updated in place; otherwise a new RxProp is
    /// made.
    /// </summary>
    public class RxPropConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => ValueTypeOf(objectType) != null;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var type = value.GetType();
            // The declared value type lets TypeNameHandling.Auto name a value of a derived type.
            serializer.Serialize(writer, type.GetProperty(nameof(RxProp<object>.Value)).GetValue(value), ValueTypeOf(type));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var valueType = ValueTypeOf(objectType);
            var value = serializer.Deserialize(reader, valueType);
            var prop = existingValue ?? Activator.CreateInstance(typeof(RxProp<>).MakeGenericType(valueType));
            prop.GetType().GetProperty(nameof(RxProp<object>.Value)).SetValue(prop, value);
            return prop;
        }

        private static Type ValueTypeOf(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(RxProp<>))
                    return type.GetGenericArguments()[0];
            }
            return null;
        }
    }
}
