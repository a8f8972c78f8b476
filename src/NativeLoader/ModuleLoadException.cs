/*
 * Exception for module load failures whose constructors only forward to System.Exception. Nested
 * holds message text describing a second failure that followed the primary one.
 */
using System;
using System.Runtime.Serialization;

namespace NativeLoader
{
	[Serializable]
	internal class ModuleLoadException : System.Exception
	{
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		protected ModuleLoadException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public ModuleLoadException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}

		public ModuleLoadException(string message)
			: base(message)
		{
		}
	}
}
