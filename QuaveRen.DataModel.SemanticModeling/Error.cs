using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Represents an error.
    /// </summary>
    [Serializable]
    public class Error : ISerializable
    {
        /// <summary>
        /// Provides names for default error message serialization.
        /// </summary>
        #region Serialization
        private static class Serialization
        {
            public const string Arguments = "Arguments";
            public const string ErrorCode = "ErrorCode";
            public const string Level = "Level";
            public const string Message = "Message";
        }
        #endregion

        #region Error code enumeration
        /// <summary>
        /// Defines a known error code values.
        /// </summary>
        public enum StandardErrorCode
        {
            /// <summary>
            /// Members are numbered from zero in declaration order, and the number is the code
            /// stored in an error, so inserting or reordering members changes the meaning of
            /// existing codes.
            /// </summary>
            ArgumentCannotBeArray = 0,
            ArgumentCannotBeNull,
            ArgumentNumberIsTooSmall,
            ArgumentTypesDiffers,
            AttemptToOverrideValueForEntityParameterWithStaticValue,
            AttributeAndItsExpressionDataTypeMismatch,
            AttributeAndItsExpressionIsAggregateMismatch,
            AttributeAndItsExpressionIsNullableMismatch,
            AttributeReferenceAttributeIsNull,
            AttributeReferenceDoesNotCorrespondToPath,
            NonEntityGroupingExpressionRequiresEmptyDetails,
            GroupingOnBinary,
            GroupingOnDiscouraged,
            GroupingOnAggregate,
            GroupingOnArray,
            EmptyFunctionName,
            EmptyIdentifyingAttributes,
            EntityReferenceDoesNotCorrespondToPath,
            FunctionIsNotSupported,
            HierarchyBaseEntityIsNull,
            IfArgumentsDataTypesDiffers,
            InconsistentArgumentTypes,
            InconsistentPath,
            LiteralAndNullCannotHasPath,
            MissingValueForRequiredEntityParameter,
            NestedAggregate,
            NonAggregateAttributeInAggregateCollection,
            NotEvenArgumentNumber,
            NotValidAttributeId,
            NotValidEntityId,
            NotValidGroupingNumber,
            NotValidHierarchyNumber,
            NotValidMeasureGroupNumber,
            NotValidRoleId,
            NullAttributeInAttributeReference,
            NullDataSourceViewInSemanticModel,
            NullEntityInAttributeReference,
            NullEntityInEntityReference,
            NullExpressionNode,
            NullExpressionInGrouping,
            NullFunctionName,
            NullInAggregateFunction,
            NullRelatedRole,
            NullRoleInAttributeReference,
            NullRoleInExpressionPath,
            NullParameterNameInSemanticQuery,
            NullParameterReference,
            NullSemanticModelInAttribute,
            NullSemanticModelInEntity,
            NullSemanticModelInRole,
            NullSemanticModelInSemanticQuery,
            OneToManyPathNotAllowedInCurrentContext,
            PathAndAttributeNotCoordianted,
            PerspectivesNotSupported,
            UncoordinatedPath,
            UnexpectedParameterReference,
            UnresolvedAttributeBinding,
            UnresolvedEntityBinding,
            UnresolvedReference,
            UnresolvedRoleBinding,
            WrongArgumentNumber,
            WrongArgumentType,
            WrongDatePartValue,
        }
        #endregion

        #region Private static fields
        /// <summary>
        /// Represents a collection of standard error messages.
        /// </summary>
        private static readonly Dictionary<int, string> standardMessages;

        /// <summary>
        /// Represents a collection of standard error codes.
        /// </summary>
        private static readonly Dictionary<string, int> standardCodes;
        #endregion

        /// <summary>
        /// Initializes static members of the class.
        /// </summary>
        static Error()
        {
            // Both maps are filled from the enum names, so each member needs a resource string
            // with the same name.
            standardMessages = new Dictionary<int, string>();
            standardCodes = new Dictionary<string, int>();

            // The message-to-code map also requires every resource text to be distinct: two
            // members sharing a message make the second Add throw, and the type initializer fails.
            foreach (string name in Enum.GetNames(typeof(StandardErrorCode)))
            {
                // The code is the enum value, for example ArgumentCannotBeNull maps to 1 because
                // ArgumentCannotBeArray is fixed at 0.
                standardMessages.Add((int)Enum.Parse(typeof(StandardErrorCode), name), ErrorMessages.ResourceManager.GetString(name));
                // A member with no resource string returns null here, and a null dictionary key
                // throws, so every member must have a message.
                standardCodes.Add(ErrorMessages.ResourceManager.GetString(name), (int)Enum.Parse(typeof(StandardErrorCode), name));
            }
        }

        #region Private fields
        /// <summary>
        /// Specifies severity level of an error.
        /// </summary>
        private readonly ErrorLevel _level;

        /// <summary>
        /// Represents unique error code.
        /// </summary>
        private readonly int _errorCode;

        /// <summary>
        /// Represents a message about the error.
        /// </summary>
        private readonly string _message;

        /// <summary>
        /// Represents a set of placeholders for the error message formatting.
        /// </summary>
        private readonly object[] _arguments;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Error"/> class that defines 
        /// severity level of the error and codes and messages within their values the error.
        /// </summary>
        /// <param name="level">Severity level of the error.</param>
        /// <param name="errorCode">Unique error code.</param>
        /// <param name="message">Message that describes the error.</param>
        /// <param name="arguments">A set of objects to format the error message.</param>
        public Error(ErrorLevel level, int errorCode, string message, params object[] arguments)
        {            
            this._level = level;
            this._errorCode = errorCode;
            // The message is kept unformatted; the arguments are applied only when Message is
            // read.
            this._message = message;

            this._arguments = arguments;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Error"/> class that defines severity level 
        /// of the error and the error code.
        /// </summary>
        /// <param name="level">Severity level of the error.</param>
        /// <param name="errorCode">Unique error code.</param>
        /// <param name="arguments">A set of objects to format the error message.</param>
        public Error(ErrorLevel level, int errorCode, params object[] arguments)
            : this(level, errorCode, GetStandardErrorMessage(errorCode), arguments)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Error"/> class that defines severity level 
        /// of the error and the error message.
        /// </summary>
        /// <param name="level">Severity level of the error.</param>
        /// <param name="message">The description of the error.</param>
        /// <param name="arguments">A set of objects to format the error message.</param>
        public Error(ErrorLevel level, string message, params object[] arguments)
            : this(level, GetStandardErrorCode(message), message, arguments)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="Error"/> passing within it the serialized data.
        /// </summary>
        /// <param name="info">A <see cref="SerializationInfo"/> containing the information required to 
        /// serialize the <see cref="Error"/>.</param>
        /// <param name="context">A <see cref="StreamingContext"/> containing the source and destination 
        /// of the serialized stream associated with the <see cref="Error"/>.</param>
        protected Error(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // The field names come from the Serialization constants, so renaming one breaks
            // reading data written earlier.
            this._arguments = (object[])info.GetValue(Serialization.Arguments, typeof(object[]));
            this._errorCode = info.GetInt32(Serialization.ErrorCode);
            this._level = (ErrorLevel)info.GetValue(Serialization.Level, typeof(ErrorLevel));
            this._message = info.GetString(Serialization.Message);
        }
        #endregion

        #region ISerializable Members
        /// <summary>
        /// Populates the serialization context with the appropriate information for the 
        /// serialization of this object.
        /// </summary>
        /// <param name="info">The serialization information context to populate.</param>
        /// <param name="context">The streaming context of serialization.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            info.AddValue(Serialization.Arguments, this._arguments);
            info.AddValue(Serialization.ErrorCode, this._errorCode);
            info.AddValue(Serialization.Level, this._level);
            info.AddValue(Serialization.Message, this._message);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets an error level.
        /// </summary>
        /// <value>An <see cref="ErrorLevel"/> value.</value>
        public ErrorLevel Level
        {
            get
            {
                return this._level;
            }
        }
        
        /// <summary>
        /// Gets an error code.
        /// </summary>
        /// <value>An error code as an <see cref="Int32"/> value.</value>
        public int ErrorCode
        {
            get
            {
                return this._errorCode;
            }
        }

        /// <summary>
        /// Gets an error message.
        /// </summary>
        /// <value>A message as a <see cref="String"/> value.</value>
        public string Message
        {
            get
            {
                // The message is a composite format string, so a placeholder index beyond the
                // supplied arguments throws FormatException on every read.
                return string.Format(_message, _arguments);
            }
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Returns a standard error message for the specified error code. 
        /// </summary>
        /// <param name="errorCode">A standard error code.</param>
        /// <returns>A standard message for the error code.</returns>
        /// <exception cref="SemanticModelingException">No description available for the error <paramref name="errorCode"/>.</exception>
        private static string GetStandardErrorMessage(int errorCode)
        {
            if (standardMessages.ContainsKey(errorCode))
            {
                return standardMessages[errorCode];
            }

            // Codes that are not StandardErrorCode values have no message; pass the message
            // explicitly for them.
            throw new SemanticModelingException(string.Format("No description available for the error #{0}.", errorCode));
        }

        /// <summary>
        /// Returns a standard error code for the specified message.
        /// </summary>
        /// <param name="message">A standard error message.</param>
        /// <returns>A standard error code.</returns>
        /// <exception cref="SemanticModelingException">There is no error code available for the message <paramref name="message"/>.</exception>
        private static int GetStandardErrorCode(string message)
        {
            if (standardCodes.ContainsKey(message))
            {
                return standardCodes[message];
            }
                        
            // The lookup is an exact, case-sensitive match against the resource text as loaded at
            // type initialization, so a message in another culture or with other wording has no
            // code.
            throw new SemanticModelingException(string.Format("No error code available for the message \"{0}\".", message));
        }
        #endregion
    }
}
