/*
 * Extends the load exception with a second exception, NestedException, kept beside InnerException,
 * which holds the primary failure. GetObjectData stores it under the key "NestedException" and the
 * deserialization constructor reads the same key back, so both names must stay equal. ToString
 * lays out the type, message, primary and nested exceptions between marker lines.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace NativeLoader
{
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads the value written by GetObjectData below; renaming the key on only one side
			// breaks round-tripping.
			this.NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
		}

		public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException)
			: base(message, innerException)
		{
			this.NestedException = nestedException;
		}

		public System.Exception NestedException
		{
			get
			{
				return this._nestedException;
			}
			set
			{
				this._nestedException = value;
			}
		}

		public override string ToString()
		{
			// Null message or exceptions become empty strings, so the marker lines still appear
			// with nothing between them.
			return string.Format(formatString,
				base.GetType(),
				(this.Message != null) ? this.Message : string.Empty,
				(this.InnerException != null) ? this.InnerException.ToString() : string.Empty,
				(this.NestedException != null) ? this.NestedException.ToString() : string.Empty);
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
		}

		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

		private System.Exception _nestedException;
	}
}
