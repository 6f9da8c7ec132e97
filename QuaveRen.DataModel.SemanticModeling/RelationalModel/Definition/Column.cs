/*
 * Describes a relational column by its name and CLR type plus size, nullability, auto-increment
 * and long-data flags. These are fixed by the constructor. Read-only state, numeric precision and
 * scale, and the provider type code stay settable afterwards.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition
{
    /// <summary>
    /// Represents a column.
    /// </summary>
    public sealed class Column : Data.Definition.SchemaItem
    {
        /// <summary>
        /// The values passed in here cannot be changed later because their setters are private.
        /// </summary>
        public Column(string name, Type dataType, int size, bool isNullable, bool isAutoIncrement, bool isLong)
            : base(name)
        {
            DataType = dataType;
            Size = size;
            IsNullable = isNullable;
            IsAutoIncrement = isAutoIncrement;
            IsLong = isLong;
        }

        public Type DataType
        {
            get; 
            private set;
        }

        public int Size
        {
            get;
            private set;
        }

        public bool IsNullable
        {
            get;
            private set;
        }

        public bool IsAutoIncrement
        {
            get;
            private set;
        }

        public bool IsLong
        {
            get;
            private set;
        }

        /// <summary>
        /// Not set by the constructor, so these default to false or zero until assigned.
        /// </summary>
        public bool IsReadOnly
        {
            get;
            set;
        }

        public int NumericPrecision
        {
            get;
            set;
        }

        public int NumericScale
        {
            get;
            set;
        }

        public int ProviderType
        {
            get;
            set;
        }
    }
}
