// Stand-in for the Unity engine: JsonUtility with the engine's rules, parsing handed to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// JSON for plain data classes, as the engine does it: public fields and [SerializeField]
    /// private fields only (no properties, no static/readonly/[NonSerialized] fields), of serializable
    /// types (numbers, bool, string, enums as numbers, [Serializable] classes and structs, arrays and
    /// List&lt;T&gt; of those). Reading constructs the object first, so fields missing from the text keep
    /// their initial values; lists and arrays in the text replace the initial ones.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Formatting = Formatting.None,
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }

        /// <summary>Only the fields the engine would serialize, base class fields first.</summary>
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = new List<MemberInfo>();
                Stack<Type> chain = new Stack<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Push(t);
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!Serializable(f.FieldType)) continue;
                        members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                property.ValueProvider = new EmptyForNull(property.ValueProvider, property.PropertyType);
                return property;
            }

            /// <summary>Writes a null string as "" and a null array or list as [], as the engine does.</summary>
            private sealed class EmptyForNull : IValueProvider
            {
                private readonly IValueProvider inner;
                private readonly Type type;

                public EmptyForNull(IValueProvider inner, Type type)
                {
                    this.inner = inner;
                    this.type = type;
                }

                public object GetValue(object target)
                {
                    object value = inner.GetValue(target);
                    if (value != null) return value;
                    if (type == typeof(string)) return "";
                    if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
                    return null;
                }

                public void SetValue(object target, object value)
                {
                    inner.SetValue(target, value);
                }
            }

            private static bool Serializable(Type t)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
                if (t.IsArray) return t.GetArrayRank() == 1 && Element(t.GetElementType());
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Element(t.GetGenericArguments()[0]);
                if (typeof(Object).IsAssignableFrom(t)) return false;
                return !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false);
            }

            /// <summary>Arrays and lists of arrays or lists are not serialized.</summary>
            private static bool Element(Type t)
            {
                return !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) && Serializable(t);
            }
        }
    }
}
