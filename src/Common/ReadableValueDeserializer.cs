/*
 * Wraps another YamlDotNet node deserializer and passes every call straight through to it. When
 * the inner call throws while the parser sits on a scalar, that exception becomes a YamlException
 * carrying the scalar's start and end marks. Its message names the bad value and the form the
 * expected type takes, and falls back to the original exception text when the type has no hint. A
 * YamlException thrown by the inner call is not caught, so any position it already carries is
 * kept.
 */
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace RecipeManager.Common;

/*Re-wraps a failure to read a single value into an error that says what would have
 *been accepted for it.
 */
internal sealed class ReadableValueDeserializer : INodeDeserializer
{
    private readonly INodeDeserializer inner;

    public ReadableValueDeserializer(INodeDeserializer inner)
    {
        this.inner = inner;
    }

    public bool Deserialize(IParser parser, Type expectedType, Func<IParser, Type, object> nestedObjectDeserializer, out object value, ObjectDeserializer rootDeserializer)
    {
        // The current event is taken before the inner call, which may move the parser on, so the
        // error can still point at the value that failed.
        Scalar scalar = parser.Current as Scalar;
        try
        {
            return inner.Deserialize(parser, expectedType, nestedObjectDeserializer, out value, rootDeserializer);
        }
        catch (Exception ex) when (scalar != null && !(ex is YamlException))
        {
            throw new YamlException(scalar.Start, scalar.End, Describe(scalar.Value, expectedType, ex));
        }
    }

    private static string Describe(string value, Type expectedType, Exception ex)
    {
        // An optional value such as int? is described by its underlying type, so it still gets the
        // whole-number hint rather than the raw exception text.
        Type type = Nullable.GetUnderlyingType(expectedType) ?? expectedType;
        return "'" + value + "' is not a valid value. " + (WhatItTakes(type) ?? ex.Message);
    }

    private static string WhatItTakes(Type type)
    {
        if (type.IsEnum)
        {
            string more = type.IsDefined(typeof(FlagsAttribute), false) ? " Several can be given, separated by commas." : "";
            return "Use one of: " + string.Join(", ", Enum.GetNames(type)) + "." + more;
        }
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
                return "Use true or false.";
            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
                return "Use a whole number.";
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Decimal:
                return "Use a number, with a dot for any decimals.";
            case TypeCode.Object:
                return "This takes a list or a group of settings, not a single value.";
            default:
                return null;
        }
    }
}
