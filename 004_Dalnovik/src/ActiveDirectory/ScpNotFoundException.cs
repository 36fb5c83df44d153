/*
 * Exception thrown by ScpFactory.Open when no serviceConnectionPoint object exists at the computed
 * DN, with the standard message, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Dalnovik.ActiveDirectory
{
	[Serializable()]
	public class ScpNotFoundException : Exception
	{
		public ScpNotFoundException()
		{
		}

		public ScpNotFoundException(string message)
			: base(message)
		{
		}

		public ScpNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected ScpNotFoundException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
