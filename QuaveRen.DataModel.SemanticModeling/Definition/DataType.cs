using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Defines the set of datatypes supported by the semantic model.
    /// </summary>
    [Flags]
    public enum DataType
    {
        /// <summary>
        /// None
        /// </summary>
        Null = 0,
        /// <summary>
        /// Datetime
        /// </summary>
        DateTime = 0x1,
        /// <summary>
        /// Float
        /// </summary>
        Float = 0x2,
        /// <summary>
        /// Decimal
        /// </summary>
        Decimal = 0x4,
        /// <summary>
        /// Integer
        /// </summary>
        Integer = 0x8,
        /// <summary>
        /// Boolean
        /// </summary>
        Boolean = 0x10,
        /// <summary>
        /// String
        /// </summary>
        String = 0x20,
        /// <summary>
        /// Binary Data
        /// </summary>
        Binary = 0x40,
        /// <summary>
        /// All data types
        /// </summary>
        All = 0x7f,
        /// <summary>
        /// Entity Key
        /// </summary>
        EntityKey = 0x80,
        /// <summary>
        /// Unknown type; literals of it are formatted as NULL
        /// </summary>
        Unknown = 0x100,
        /// <summary>
        /// Globally unique identifier
        /// </summary>
        Guid = 0x200,
        /// <summary>
        /// Signed byte
        /// </summary>
        SByte = 0x400,
        /// <summary>
        /// Time of day
        /// </summary>
        Time = 0x800,

        // The names the management pages use for the same types.
        Number = Decimal,
        Numeric = Decimal,
        FixedNumber = Integer,
        Byte = Integer,
        Currency = Float,
        Blob = Binary,
        Image = Binary,
        Any = All
    }
}
