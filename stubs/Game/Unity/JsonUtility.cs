// Stand-in for UnityEngine.JsonUtility: an object's public fields to JSON and back (Il2Cpp
// lists as JSON arrays, Il2Cpp dictionaries as JSON objects). As in Unity, properties are not
// written, and references to Unity objects are not carried (a copy made through JSON leaves them
// unset).
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// Only public fields are written and read; Unity's JsonUtility also serializes private
        /// fields marked [SerializeField] and skips fields marked [NonSerialized], and this stub
        /// checks neither attribute.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            IncludeFields = true,
            Converters = { new Il2CppListConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        for (int i = info.Properties.Count - 1; i >= 0; i--)
                            if (!(info.Properties[i].AttributeProvider is FieldInfo f) ||
                                typeof(Object).IsAssignableFrom(f.FieldType))
                                info.Properties.RemoveAt(i);
                    },
                },
            },
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

        private sealed class Il2CppListConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type type)
                => type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>) ||
                                          type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.Dictionary<,>));

            public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
                => (JsonConverter)Activator.CreateInstance(
                    (type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>)
                        ? typeof(ListConverter<>)
                        : typeof(DictionaryConverter<,>)).MakeGenericType(type.GetGenericArguments()));
        }

        private sealed class ListConverter<T> : JsonConverter<Il2CppSystem.Collections.Generic.List<T>>
        {
            public override Il2CppSystem.Collections.Generic.List<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            {
                if (reader.TokenType == JsonTokenType.Null) return null;
                var list = new Il2CppSystem.Collections.Generic.List<T>();
                foreach (var item in JsonSerializer.Deserialize<T[]>(ref reader, options)) list.Add(item);
                return list;
            }

            public override void Write(Utf8JsonWriter writer, Il2CppSystem.Collections.Generic.List<T> value, JsonSerializerOptions options)
                => JsonSerializer.Serialize(writer, value.items.ToArray(), options);
        }

        /// <summary>
        /// Unity's JsonUtility doesn't serialize dictionaries at all; here an Il2Cpp dictionary is
        /// written as a JSON object and read back from one.
        /// </summary>
        private sealed class DictionaryConverter<TKey, TValue> : JsonConverter<Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>>
        {
            public override Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            {
                if (reader.TokenType == JsonTokenType.Null) return null;
                var dictionary = new Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue>();
                foreach (var pair in JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<TKey, TValue>>(ref reader, options))
                    dictionary.Add(pair.Key, pair.Value);
                return dictionary;
            }

            public override void Write(Utf8JsonWriter writer, Il2CppSystem.Collections.Generic.Dictionary<TKey, TValue> value, JsonSerializerOptions options)
                => JsonSerializer.Serialize(writer, value.items, options);
        }
    }
}
