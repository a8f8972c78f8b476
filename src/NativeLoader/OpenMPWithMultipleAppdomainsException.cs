/*
 * Serializable exception with no message of its own, offering only parameterless and
 * deserialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace NativeLoader
{
	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : System.Exception
	{
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
