using System;
using System.Collections.Generic;
using System.Reflection;

namespace RecipeManager.Common
{
  // Snapshot/restore of named instance fields, looked up by name through the
  // type hierarchy; fields a type does not have are skipped.
  internal class FieldSnapshot
  {
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly List<(FieldInfo Field, object Value)> values = new List<(FieldInfo, object)>();

    public static FieldSnapshot Of(object target, IEnumerable<string> fieldNames)
    {
      FieldSnapshot snapshot = new FieldSnapshot();
      // A null target gives an empty snapshot, which writes nothing.
      if (target == null)
        return snapshot;

      foreach (string fieldName in fieldNames)
      {
        FieldInfo field = FindField(target.GetType(), fieldName);
        if (field != null)
          snapshot.values.Add((field, Copy(field.GetValue(target))));
      }

      return snapshot;
    }

    public void WriteTo(object target)
    {
      if (target == null)
        return;
      // Each write gets its own copy, so later edits to the target's lists leave the snapshot
      // unchanged.
      foreach ((FieldInfo field, object value) in values)
      {
        // A field can be declared on a subclass; only the objects that have it
        // take its value.
        if (field.DeclaringType.IsInstanceOfType(target))
          field.SetValue(target, Copy(value));
      }
    }

    // Records the earlier value of each field in the given snapshot that the
    // target has changed since, unless that field is recorded already.
    public void RecordChanges(FieldSnapshot before, object target)
    {
      if (target == null)
        return;

      foreach ((FieldInfo field, object value) in before.values)
      {
        // Only the first recorded value of a field is kept, so a later change never replaces the
        // original. Fields the target lacks, and values that still match, are skipped.
        if (!field.DeclaringType.IsInstanceOfType(target) || values.Exists(entry => entry.Field == field) || Same(value, field.GetValue(target)))
          continue;
        values.Add((field, Copy(value)));
      }
    }

    // Element-wise for lists, otherwise object.Equals; reference equality alone
    // would read every copied list as changed.
    private static bool Same(object a, object b)
    {
      if (a is System.Collections.IList first && b is System.Collections.IList second)
      {
        if (first.Count != second.Count)
          return false;
        for (int i = 0; i < first.Count; i++)
        {
          if (!object.Equals(first[i], second[i]))
            return false;
        }
        return true;
      }
      return object.Equals(a, b);
    }

    private static FieldInfo FindField(Type type, string name)
    {
      for (Type current = type; current != null; current = current.BaseType)
      {
        // Each level is searched with DeclaredOnly, because GetField does not return private
        // fields declared on a base type.
        FieldInfo field = current.GetField(name, InstanceFields | BindingFlags.DeclaredOnly);
        if (field != null)
          return field;
      }

      return null;
    }

    // Arrays and generic lists are copied, so a snapshot never shares its
    // container with the object it was taken from or written to.
    private static object Copy(object value)
    {
      if (value is Array array)
        return array.Clone();
      // Arrays are handled above. A generic list is rebuilt through its parameterless constructor,
      // and its items are shared, not cloned.
      if (value is System.Collections.IList list && value.GetType().IsGenericType)
      {
        System.Collections.IList copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
        foreach (object item in list)
          copy.Add(item);
        return copy;
      }
      return value;
    }
  }
}
