/*
 * Wraps one parsed YAML map as string-keyed values and records, for each key, whether a reader
 * used it, dropped it with a reason, or never touched it. Nested maps and lists of maps become
 * child nodes whose path prefixes their keys, for example Attack. or Requirements[0]. Typed
 * readers mark a key as used as soon as it holds a non-null value, even when parsing then fails;
 * the failure goes into Invalid instead. The recursive Unread, Dropped, AllConverted and
 * AllInvalid walk only the children that Child and ChildList created. A nested map that was never
 * opened is therefore reported as one unread parent key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using YamlDotNet.Serialization;

namespace RecipeManager.Importer
{
    /// <summary>
    /// A WackysDatabase file read generically, keeping track of which keys were converted,
    /// dropped or left unread.
    /// </summary>
    internal class WackyNode
    {
        /// <summary>
        /// Empty at the root; for a child it ends with a dot, so Where can simply append the key.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Keys are the ToString form of the YAML keys. Null keys are skipped, and two keys with
        /// the same text keep the last value.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> used = new HashSet<string>();
        /// <summary>
        /// Keyed by full path rather than bare key, so reasons from different children never
        /// overwrite each other.
        /// </summary>
        private readonly Dictionary<string, string> dropped = new Dictionary<string, string>();
        private readonly List<WackyNode> children = new List<WackyNode>();

        public readonly List<string> Converted = new List<string>();
        public readonly List<string> Invalid = new List<string>();

        public WackyNode(object parsed, string path = "")
        {
            this.path = path;
            if (parsed is IDictionary<object, object> dict)
            {
                foreach (KeyValuePair<object, object> pair in dict)
                {
                    if (pair.Key != null)
                    {
                        // Null values are stored too. Contains sees them, while Has, the readers
                        // and Unread treat them as absent.
                        values[pair.Key.ToString()] = pair.Value;
                    }
                }
            }
        }

        public string Where(string key) => path + key;
        public string Name => path.TrimEnd('.');
        public bool Has(string key)
        {
            return values.TryGetValue(key, out object value) && value != null;
        }
        public bool Contains(string key) => values.ContainsKey(key);

        private object Take(string key, string rmKey)
        {
            // Absent or null keys are not marked as used, which is harmless since Unread also
            // skips nulls.
            if (!values.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }
            used.Add(key);
            if (rmKey != null)
            {
                Converted.Add($"{Where(key)} -> {rmKey}");
            }
            return value;
        }

        /// <summary>Marks a field as read when RecipeManager keeps it on another entry, so it is not reported as unread.</summary>
        public void Use(string key, string note = null)
        {
            if (!Has(key))
            {
                return;
            }
            used.Add(key);
            if (note != null)
            {
                Converted.Add($"{Where(key)}: {note}");
            }
        }

        /// <summary>For a field RecipeManager has nothing of, says which and why.</summary>
        public void Drop(string key, string reason)
        {
            // A key with no value is ignored, so nothing is reported as dropped for it.
            if (!Has(key))
            {
                return;
            }
            used.Add(key);
            dropped[Where(key)] = reason;
        }

        public string Str(string key, string rmKey = null)
        {
            object value = Take(key, rmKey);
            // A map or list under a scalar key comes back as the placeholder text {...} or [...],
            // and the key still counts as read.
            return value != null ? ScalarText(value) : null;
        }

        public float? Float(string key, string rmKey = null)
        {
            // Str is called without rmKey, so Converted gets a line only after a successful parse.
            // Example: "1,5" parses as 1.5.
            string text = Str(key);
            if (text == null)
            {
                return null;
            }
            if (float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                if (rmKey != null) Converted.Add($"{Where(key)} -> {rmKey}");
                return value;
            }
            Invalid.Add($"{Where(key)}: '{text}' is not a number");
            return null;
        }

        public int? Int(string key, string rmKey = null)
        {
            float? value = Float(key);
            if (value == null)
            {
                return null;
            }
            if (rmKey != null) Converted.Add($"{Where(key)} -> {rmKey}");
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(value.Value);
        }

        public bool? Bool(string key, string rmKey = null)
        {
            string text = Str(key);
            if (text == null)
            {
                return null;
            }
            // bool.TryParse accepts only true or false in any letter case, so yes or 1 go to
            // Invalid.
            if (bool.TryParse(text.Trim(), out bool value))
            {
                if (rmKey != null) Converted.Add($"{Where(key)} -> {rmKey}");
                return value;
            }
            Invalid.Add($"{Where(key)}: '{text}' is not true or false");
            return null;
        }

        public T? Enum<T>(string key, string rmKey = null) where T : struct
        {
            string text = Str(key);
            if (text == null)
            {
                return null;
            }
            // Enum.TryParse also accepts numeric text, including values that no member has.
            if (System.Enum.TryParse(text.Trim(), ignoreCase: true, out T value))
            {
                if (rmKey != null) Converted.Add($"{Where(key)} -> {rmKey}");
                return value;
            }
            Invalid.Add($"{Where(key)}: '{text}' is not one of {string.Join(", ", System.Enum.GetNames(typeof(T)))}");
            return null;
        }

        /// <summary>A key holding either one string or a list of them.</summary>
        public List<string> StrList(string key)
        {
            if (!values.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }
            used.Add(key);
            if (value is IList<object> list)
            {
                // Null list items stay null in the result, keeping each item's index.
                return list.Select(entry => entry == null ? null : ScalarText(entry)).ToList();
            }
            // A single value becomes a one-item list, so callers handle both forms alike.
            return new List<string> { ScalarText(value) };
        }

        /// <summary>A key holding a map, for nested objects.</summary>
        public WackyNode Child(string key)
        {
            // A value that is not a map is left unread, so it appears in Unread with its raw
            // value.
            if (!values.TryGetValue(key, out object value) || !(value is IDictionary<object, object>))
            {
                return null;
            }
            used.Add(key);
            // Each call makes a new child, and that child's Converted, Invalid and dropped lines
            // are collected by the recursive walks.
            WackyNode child = new WackyNode(value, Where(key) + ".");
            children.Add(child);
            return child;
        }

        /// <summary>A key holding a list of maps.</summary>
        public List<WackyNode> ChildList(string key)
        {
            // A list holding anything but maps is left unread, as Child leaves a value that is not a map.
            if (!values.TryGetValue(key, out object value) || !(value is IList<object> list) || !list.All(entry => entry is IDictionary<object, object>))
            {
                return null;
            }
            // An empty list passes the All check, so the key is marked as read and an empty result
            // is returned.
            used.Add(key);
            List<WackyNode> result = new List<WackyNode>();
            for (int i = 0; i < list.Count; i++)
            {
                WackyNode child = new WackyNode(list[i], $"{Where(key)}[{i}].");
                children.Add(child);
                result.Add(child);
            }
            return result;
        }

        /// <summary>Every key the reader did not act on, recursively, so nothing disappears silently.</summary>
        public IEnumerable<(string where, string key, object value)> Unread()
        {
            foreach (KeyValuePair<string, object> pair in values)
            {
                // Null values never count as unread, matching Has and Take.
                if (pair.Value != null && !used.Contains(pair.Key))
                {
                    yield return (Where(pair.Key), pair.Key, pair.Value);
                }
            }
            foreach (WackyNode child in children)
            {
                foreach (var item in child.Unread())
                {
                    yield return item;
                }
            }
        }

        /// <summary>A number, read without marking the key as read.</summary>
        public float? Peek(string key)
        {
            if (!values.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }
            // Text that is not a number gives null, the same as an absent key; the key stays
            // unread either way.
            return float.TryParse(ScalarText(value).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
                ? number : null;
        }

        /// <summary>Every field that was set but has no RecipeManager equivalent, with the reason, recursively.</summary>
        public IEnumerable<KeyValuePair<string, string>> Dropped()
        {
            foreach (KeyValuePair<string, string> pair in dropped)
            {
                yield return pair;
            }
            foreach (WackyNode child in children)
            {
                foreach (KeyValuePair<string, string> pair in child.Dropped())
                {
                    yield return pair;
                }
            }
        }

        public IEnumerable<string> AllConverted()
        {
            foreach (string line in Converted)
            {
                yield return line;
            }
            foreach (WackyNode child in children)
            {
                foreach (string line in child.AllConverted())
                {
                    yield return line;
                }
            }
        }

        public IEnumerable<string> AllInvalid()
        {
            foreach (string line in Invalid)
            {
                yield return line;
            }
            foreach (WackyNode child in children)
            {
                foreach (string line in child.AllInvalid())
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Lists only keys with non-null values, like Has.
        /// </summary>
        public IEnumerable<string> Keys() => values.Where(pair => pair.Value != null).Select(pair => pair.Key);
        /// <summary>
        /// Does not mark the key as read, so the key still appears in Unread unless another call
        /// uses it.
        /// </summary>
        public object Raw(string key) => values.TryGetValue(key, out object value) ? value : null;

        private static string ScalarText(object value)
        {
            switch (value)
            {
                case IDictionary<object, object> _: return "{...}";
                case IList<object> _: return "[...]";
                // Scalars are formatted with the invariant culture, so numbers keep a dot as the
                // decimal point.
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
