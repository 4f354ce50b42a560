// Stands in for SharePoint Server's configuration database (written for this project): when the setting "FarmFile"
// names a file, the farm's persisted objects are kept there as JSON (each object's [Persisted] fields; a field that
// refers to a stored object is kept as its id), so that several processes or application domains (a host and the
// ASP.NET pages) share one farm. Every change is written at once; a change written by another process is read
// before the farm is next used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Administration
{
    internal sealed class FarmStore
    {
        private readonly SPFarm farm;
        private readonly string path;
        private DateTime lastWrite;
        private Dictionary<Guid, SPPersistedObject> loading;

        private FarmStore(SPFarm farm, string path)
        {
            this.farm = farm;
            this.path = path;
        }

        public static FarmStore Open(SPFarm farm)
        {
            var file = Settings.Get("FarmFile");
            if (file == null)
                return null;
            var store = new FarmStore(farm, Path.GetFullPath(file));
            store.Refresh();
            return store;
        }

        public void Refresh()
        {
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == lastWrite)
                return;
            lastWrite = File.GetLastWriteTimeUtc(path);
            var entries = JArray.Parse(File.ReadAllText(path)).Cast<JObject>().ToList();
            loading = entries.ToDictionary(e => (Guid)e["id"], e => ((string)e["type"]).StartsWith(typeof(SPFarm).FullName + ",") ? farm : (SPPersistedObject)Create(e));
            foreach (var entry in entries)
                Fill(loading[(Guid)entry["id"]], (JObject)entry["fields"]);
            farm.Objects.Clear();
            farm.Objects.AddRange(loading.Values);
            loading = null;
        }

        public void Save()
        {
            var stored = new HashSet<Guid>(farm.Objects.Select(o => o.Id));
            var json = new JArray(farm.Objects.Select(o => Write(o, stored))).ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, json);
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
            lastWrite = File.GetLastWriteTimeUtc(path);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsDefined(typeof(PersistedAttribute), false))
                        yield return field;
        }

        private static string Key(FieldInfo field)
        {
            return field.DeclaringType.Name + "." + field.Name;
        }

        private static JObject Write(object o, HashSet<Guid> stored)
        {
            var fields = new JObject(Fields(o.GetType()).Select(f => new JProperty(Key(f), Value(f.GetValue(o), stored))));
            var entry = new JObject { ["type"] = o.GetType().AssemblyQualifiedName, ["fields"] = fields };
            if (o is SPPersistedObject p)
                entry["id"] = p.Id;
            return entry;
        }

        private static JToken Value(object value, HashSet<Guid> stored)
        {
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case SPPersistedObject p when stored.Contains(p.Id):
                    return new JObject { ["$ref"] = p.Id };
                case string _:
                    return new JValue(value);
                case IDictionary dictionary:
                    return new JArray(dictionary.Keys.Cast<object>().Select(k => new JArray(Value(k, stored), Value(dictionary[k], stored))));
                case IEnumerable list:
                    return new JArray(list.Cast<object>().Select(v => Value(v, stored)));
            }

            var type = value.GetType();
            return type.IsPrimitive || type.IsEnum || value is Guid || value is DateTime || value is decimal || value is Uri
                ? JToken.FromObject(value)
                : new JObject { ["$obj"] = Write(value, stored) };
        }

        private static object Create(JObject entry)
        {
            return Activator.CreateInstance(Type.GetType((string)entry["type"], true), true);
        }

        private void Fill(object o, JObject fields)
        {
            foreach (var field in Fields(o.GetType()))
                if (fields.TryGetValue(Key(field), out var token))
                    field.SetValue(o, Read(token, field.FieldType));
        }

        private object Read(JToken token, Type type)
        {
            if (token.Type == JTokenType.Null)
                return null;
            if (token is JObject reference && reference["$ref"] != null)
                return loading.TryGetValue((Guid)reference["$ref"], out var target) ? target : null;
            if (token is JObject inline && inline["$obj"] is JObject entry)
            {
                var o = Create(entry);
                Fill(o, (JObject)entry["fields"]);
                if (o is SPPersistedObject p && entry["id"] != null)
                    p.Id = (Guid)entry["id"];
                return o;
            }

            if (token is JArray array && type != typeof(string))
            {
                if (type.IsArray)
                {
                    var items = Array.CreateInstance(type.GetElementType(), array.Count);
                    for (var i = 0; i < array.Count; i++)
                        items.SetValue(Read(array[i], type.GetElementType()), i);
                    return items;
                }

                var collection = Activator.CreateInstance(type);
                var arguments = type.GetGenericArguments();
                if (collection is IDictionary dictionary)
                    foreach (JArray pair in array)
                        dictionary[Read(pair[0], arguments[0])] = Read(pair[1], arguments[1]);
                else
                    foreach (var item in array)
                        ((IList)collection).Add(Read(item, arguments[0]));
                return collection;
            }

            return token.ToObject(Nullable.GetUnderlyingType(type) ?? type);
        }
    }
}
