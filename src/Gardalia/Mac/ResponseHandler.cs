/*
 * Declares entry points whose bodies are supplied by the hosting runtime through internal calls,
 * so every method here runs native host code and none has a managed body. Calls fail at run time
 * if the host has not registered an implementation for the matching signature. One group starts a
 * response with a type and numeric id, attaches keyed arguments of several types and runs it with
 * a typed result. The other group writes messages at four log levels.
 */
using System.Runtime.CompilerServices;

namespace Gardalia.Mac
{
	public class ResponseHandler
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseStart(ResponseType command, int commandID);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseSetArgument(string key, string value);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseSetIntArgument(string key, int value);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseSetLongArgument(string key, long value);
		/// <summary>
		/// Needs an unsafe context at the call site, and the caller must keep the memory at ptr
		/// valid and at least length bytes long for the duration of the call.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern unsafe void ResponseSetPointerArgument(string key, void* ptr, ulong length);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseSetStringArrayArgument(string key, string[] stringList);
		/// <summary>
		/// The Execute variants differ only in the result type they return from the host: none,
		/// string, int, long, unsigned int, unsigned long or a string array.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseExecute();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern string ResponseExecuteString();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern int ResponseExecuteInt();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern long ResponseExecuteLong();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern uint ResponseExecuteUnsignedInt();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern ulong ResponseExecuteUnsignedLong();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern string[] ResponseExecuteArray();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void ResponseExecuteCompleted();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void LogNormal(string msg);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void LogVerbose(string msg);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void LogDetail(string msg);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public static extern void LogError(string msg);
	}
}
