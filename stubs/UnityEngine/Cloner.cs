// Stand-in for the copying done by UnityEngine's Object.Instantiate (the engine can't be had here).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Copies every field by reflection. References to objects inside the copied hierarchy (or to the copied
    // object itself) point into the copy; other UnityEngine.Objects (assets, prefabs, outside objects) stay
    // shared; arrays, List<>s, Dictionary<,>s and plain or [Serializable] classes and structs are copied deeply.
    internal static class Cloner
    {
        static readonly ConcurrentDictionary<(Type, Type), FieldInfo[]> fieldCache = new ConcurrentDictionary<(Type, Type), FieldInfo[]>();
        static readonly ConcurrentDictionary<Type, bool> flatCache = new ConcurrentDictionary<Type, bool>();

        // Values with nothing inside to copy or map: primitives, enums and structs made only of such.
        static bool Flat(Type t) => t.IsPrimitive || t.IsEnum || flatCache.GetOrAdd(t, k => k.IsValueType && Fields(k, null).All(f => Flat(f.FieldType)));

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                GameObject root = original as GameObject ?? ((Component)original).gameObject;
                GameObject copy = CopyTree(root, map);
                copy.name = root.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, typeof(Component), map);
                if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
                return (Object)map[original];
            }
            var clone = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            clone.Register();
            map[original] = clone;
            CopyFields(original, clone, typeof(Object), map);
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            return clone;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.SetActive(source.activeSelf);
            Transform from = source.transform, to = copy.transform;
            // Local values are copied even for the root, so cloning an object that has a parent
            // puts the clone at that local placement; Unity places a clone made without a parent
            // at the original's world position and rotation.
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component c in source.components.Skip(1))
            {
                var made = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                made.Register();
                map[c] = copy.Attach(made);
            }
            foreach (Transform child in from) CopyTree(child.gameObject, map).transform.SetParent(to, false);
            return copy;
        }

        static FieldInfo[] Fields(Type type, Type stop) => fieldCache.GetOrAdd((type, stop), key =>
        {
            var list = new List<FieldInfo>();
            // Private and non-serialized fields are gathered too, so the clone gets every value;
            // Unity's Instantiate copies only what its serializer keeps (not dictionaries),
            // leaving other fields at their initial values.
            for (Type t = key.Item1; t != null && t != key.Item2 && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return list.ToArray();
        });

        static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType(), stop)) f.SetValue(to, Map(f.GetValue(from), map));
        }

        static object Map(object value, Dictionary<object, object> map)
        {
            if (value is null) return null;
            if (value is Object o) return map.TryGetValue(o, out object inCopy) ? inCopy : o;
            Type type = value.GetType();
            if (Flat(type) || value is string || value is Type || value is Delegate || value is MemberInfo) return value;
            if (type.IsValueType)
            {
                object boxed = RuntimeHelpers.GetObjectValue(value);
                CopyFields(value, boxed, null, map);
                return boxed;
            }
            if (map.TryGetValue(value, out object done)) return done;
            switch (value)
            {
                case Array array when array.Rank == 1:
                    Array newArray = Array.CreateInstance(type.GetElementType(), array.Length);
                    map[value] = newArray;
                    if (Flat(type.GetElementType())) Array.Copy(array, newArray, array.Length);
                    else for (int i = 0; i < array.Length; i++) newArray.SetValue(Map(array.GetValue(i), map), i);
                    return newArray;
                case IList list when type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(type);
                    map[value] = newList;
                    foreach (object item in list) newList.Add(Map(item, map));
                    return newList;
                case IDictionary dictionary when type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    var newDictionary = (IDictionary)Activator.CreateInstance(type, type.GetProperty("Comparer").GetValue(value));
                    map[value] = newDictionary;
                    foreach (DictionaryEntry e in dictionary) newDictionary[Map(e.Key, map)] = Map(e.Value, map);
                    return newDictionary;
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return value;
            object copy = RuntimeHelpers.GetUninitializedObject(type);
            // Mapping the copy before its fields keeps shared references shared in the clone;
            // Unity's serializer copies a [Serializable] class by value, giving each referencing
            // field its own copy.
            map[value] = copy;
            CopyFields(value, copy, null, map);
            return copy;
        }
    }
}
