/*
 * Inside this namespace the type's name hides System.Exception, which is why sibling types spell
 * System.Exception out in full.
 */
using System;
using System.Runtime.Serialization;

namespace NativeLoader
{
	[Serializable]
	internal class Exception : System.Exception
	{
		protected Exception(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public Exception(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}

		public Exception(string message)
			: base(message)
		{
		}
	}
}
