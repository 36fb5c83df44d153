using System;
using System.Runtime.Serialization;

namespace Dalnovik.ActiveDirectory
{
	/// <summary>
	/// Thrown when the attributes of a serviceConnectionPoint cannot be read as "key=value" pairs.
	/// ScpFactory.Find skips such objects.
	/// </summary>
	[Serializable()]
	public class InvalidScpDataException : Exception
	{
		public InvalidScpDataException()
		{
		}

		public InvalidScpDataException(string message)
			: base(message)
		{
		}

		public InvalidScpDataException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Needed so the exception can be deserialized.
		/// </summary>
		protected InvalidScpDataException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
