using System;

namespace NativeLoader
{
	/// <summary>
	/// Loads the native module once per AppDomain and registers its cleanup with the
	/// ModuleUninitializer; a failed load is cleaned up and reported as a ModuleLoadException.
	/// </summary>
	internal static class ModuleLoader
	{
		/// <summary>
		/// Runs initialize unless the module is already loaded; a failed load can be tried again.
		/// </summary>
		internal static void Load(Func<bool> initialize, EventHandler cleanup)
		{
			lock (ModuleLoader.@lock)
			{
				if (ModuleLoader.loaded)
				{
					return;
				}
				try
				{
					if (!initialize())
					{
						throw new Exception("The native module's initialization returned false.");
					}
				}
				catch (System.Exception primary)
				{
					try
					{
						cleanup(null, EventArgs.Empty);
					}
					catch (System.Exception nested)
					{
						throw new ModuleLoadExceptionHandlerException(ModuleLoadException.Nested, primary, nested);
					}
					throw new ModuleLoadException("The C++ module failed to load during native initialization.\n", primary);
				}
				ModuleUninitializer._ModuleUninitializer.AddHandler(cleanup);
				ModuleLoader.loaded = true;
			}
		}

		private static object @lock = new object();

		private static bool loaded;
	}
}
