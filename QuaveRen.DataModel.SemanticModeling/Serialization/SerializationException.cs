/*
 * Serialization error that can carry the XML line and position where it arose and appends them to
 * its message. Both values start at -1, meaning unknown, and they survive runtime serialization
 * through GetObjectData and the protected constructor.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	[Serializable]
	public class SerializationException : LancerException
	{


		public SerializationException()
		{
		}

		public SerializationException(string message) : base(message)
		{
		}

		public SerializationException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected SerializationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Keys come from the nested Serialization class, which inside this type hides the
			// namespace of the same name; they must match what GetObjectData writes.
			_lineNumber = info.GetInt32(Serialization.LineNumber);
			_linePosition = info.GetInt32(Serialization.LinePosition);
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(Serialization.LineNumber, _lineNumber);
			info.AddValue(Serialization.LinePosition, _linePosition);
		}

		#region Private fields
		/// <summary>
		/// -1 marks an unknown location; WrapException sets both only when a reader is available.
		/// </summary>
		private int _lineNumber = -1;
		private int _linePosition = -1;
		#endregion

		#region Private properties
		private string ErrorLocation
		{
			get
			{
				if (LineNumber != -1 || LinePosition != -1)
					return String.Format("Error occured at line {0}, position {1}.", LineNumber, LinePosition);
				else
					return String.Empty;
			}
		}
		#endregion

		#region Public properties
		public override string Message
		{
			get
			{
				string errorLocation = ErrorLocation;
				if (!String.IsNullOrEmpty(errorLocation))
					return base.Message + " " + errorLocation;
				else
					return base.Message;
			}
		}

		public int LineNumber
		{
			get { return _lineNumber; }
			set { _lineNumber = value; }
		}

		public int LinePosition
		{
			get { return _linePosition; }
			set { _linePosition = value; }
		}
		#endregion
		private static class Serialization
		{
			public const string LineNumber = "LineNumber";
			public const string LinePosition = "LinePosition";
		}		
	}
}
