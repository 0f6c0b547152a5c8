using System.Diagnostics;
using System.Threading;
using log4net;
using log4net.Core;

namespace Belnelia.BELRELIO.AdminTool
{
	/// <summary>
	/// Writes the entering and exiting lines that trace the tool's methods in the diagnostic log.
	/// </summary>
	static class LogHelper
	{
		// Numbers each entry, so that an exiting line can be paired with its entering line.
		private static int entryCounter = 0;

		/// <summary>
		/// Logs entry into the calling method.
		/// </summary>
		/// <returns>The number of this entry.</returns>
		public static int Entering(ILog log, Level level)
		{
			return Entering(log, level, null, new StackFrame(1).GetMethod().Name);
		}

		/// <summary>
		/// Logs entry into a method.
		/// </summary>
		/// <param name="instance">The instance the method runs on, or null for a static method.</param>
		/// <returns>The number of this entry, to be handed to Exiting.</returns>
		public static int Entering(ILog log, Level level, object instance, string methodName)
		{
			int entry = Interlocked.Increment(ref entryCounter);
			Write(log, level, "Entering", instance, methodName, entry);
			return entry;
		}

		/// <summary>
		/// Logs exit from the calling method.
		/// </summary>
		public static void Exiting(ILog log, Level level)
		{
			Write(log, level, "Exiting", null, new StackFrame(1).GetMethod().Name, 0);
		}

		/// <summary>
		/// Logs exit from a method.
		/// </summary>
		/// <param name="instance">The instance the method runs on, or null for a static method.</param>
		/// <param name="entry">The number that Entering returned for this call.</param>
		public static void Exiting(ILog log, Level level, object instance, string methodName, int entry)
		{
			Write(log, level, "Exiting", instance, methodName, entry);
		}

		private static void Write(ILog log, Level level, string action, object instance, string methodName, int entry)
		{
			string message = string.Format("{0} {1}{2}{3}", action, methodName,
				instance == null ? "" : " on " + instance,
				entry == 0 ? "" : " [" + entry + "]");
			log.Logger.Log(typeof(LogHelper), level, message, null);
		}
	}
}
