/*
 * Immutable description of a routine parameter. It carries both the mapped .NET type and the
 * database's own type name, plus the direction, default and nullability flags.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
  /// <summary>
  /// Represents a parameter of a function or procedure.
  /// </summary>
  public sealed class Parameter
  {
    public Parameter(string name, Type dataType, string nativeDataType, ParameterMode mode, bool hasDefault, bool isNullable)
    {
      Name = name;
      // DataType and NativeDataType are stored independently, and nothing here checks that they
      // agree.
      DataType = dataType;
      NativeDataType = nativeDataType;
      Mode = mode;
      HasDefault = hasDefault;
      IsNullable = isNullable;
    }

    public string Name { get; private set; }

    public Type DataType { get; private set; }

    public string NativeDataType { get; private set; }

    public ParameterMode Mode { get; private set; }

    public bool HasDefault { get; private set; }

    public bool IsNullable { get; private set; }
  }
}
