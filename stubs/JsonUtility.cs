// Stand-in for UnityEngine.JsonUtility: the public fields of an object to and from JSON, through Newtonsoft.Json.
// A field that holds a Unity object is written as the object's instance id and read back as the same object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly Dictionary<int, WeakReference<Object>> objects = new Dictionary<int, WeakReference<Object>>();
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new PublicFields() };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, settings);

        class PublicFields : DefaultContractResolver
        {
            /// <summary>
            /// Only public fields are taken, while Unity also serializes non-public fields marked
            /// SerializeField.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                if (typeof(Object).IsAssignableFrom(p.PropertyType)) p.Converter = new ById();
                return p;
            }
        }

        class ById : JsonConverter
        {
            public override bool CanConvert(Type objectType) => true;

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = (Object)value;
                lock (objects) objects[o.GetInstanceID()] = new WeakReference<Object>(o);
                // A reference is written as a bare number, while Unity writes an object of the
                // form {"instanceID": n}.
                writer.WriteValue(o.GetInstanceID());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                lock (objects)
                    return objects.TryGetValue(Convert.ToInt32(reader.Value), out var w) && w.TryGetTarget(out var o) ? o : null;
            }
        }
    }
}
