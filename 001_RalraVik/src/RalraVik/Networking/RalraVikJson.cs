using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalraVik.Networking
{
    public static class RalraVikJson
    {
        public static string Serialize(object value)
        {
            if (value == null)
                return "{}";

            // An output of "{}" is treated as a sign that the serializer saw no members, which
            // triggers the reflection pass below. An empty dictionary or other collection is
            // rightly "{}" and is kept.
            var serialized = JsonConvert.SerializeObject(value);
            if (!string.Equals(serialized, "{}", StringComparison.Ordinal) || value is System.Collections.IEnumerable)
                return serialized;

            var type = value.GetType();
            var obj = new JObject();
            foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Indexers cannot be read without arguments, so they are skipped along with
                // write-only properties.
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                    continue;
                AddValue(obj, property.Name, property.GetValue(value, null));
            }
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                AddValue(obj, field.Name, field.GetValue(value));

            return obj.ToString(Formatting.None);
        }

        private static void AddValue(JObject target, string name, object value)
        {
            // Properties are added before fields, so on a name clash the property value is kept
            // and the field is dropped.
            if (target.Property(name) != null)
                return;
            target[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
    }
}
