using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO
{
#if __MonoCS__
	using Gardalia.Mac;
#else
	using Gardalia.Windows;
#endif
	internal class FSEventWatcher : ILDFileWatcher
	{
		//--------------------------------------------------------------------------
		#region private static field and costants 
		private static Thread runthread;
		private static volatile IntPtr runloop = IntPtr.Zero;
		private const string CarbonCoreLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		private const string CarbonCoreServices = "/System/Library/Frameworks/CoreServices.framework/CoreServices";
		#endregion
		//--------------------------------------------------------------------------
		#region private field
		private LDFileSystemWatcher parent;
		private IntPtr fseventstream;
		/// <summary>
		/// The FSEvents API calls this method when there are events that the calling application should process.
		/// </summary>
		/// <param name="streamRef">Reference to the stream for which this callback will be made.</param>
		/// <param name="clientCallBackInfo">User-specified data. <!--This parameter is of type void*, so it can be NULL.--></param>
		/// <param name="numEvents">The number of events being reported in this callback. 
		/// Each of the arrays (eventPaths, eventFlags, eventIds) has this many elements.</param>
		/// <param name="eventPaths">An array of paths to the directories in which event occurred. 
		/// The type of the data in this parameter depends on the options specified as the eventPaths parameter to FSEventStreamCreate (…). 
		/// By default this is a C array of character pointers (UTF-8 encoded pathnames). 
		/// This field can also be a CFArray of CFStrings., for which the kFSEventStreamCreateFlagUseCFTypes must be set.</param>
		/// <param name="eventFlags">An array of flags describing the changes in the directories. 
		/// These flags can be used to distinguish between different types of changes reported by the same path. 
		/// This parameter will always be a C array of FSEventStreamEventFlags.</param>
		/// <param name="eventIds">An array of event IDs for the events that occurred. </param>
		private delegate void FSEventStreamCallback(IntPtr streamRef, IntPtr clientCallBackInfo, Int32 numEvents, IntPtr eventPaths, IntPtr eventFlags, IntPtr eventIds);
		private FSEventStreamCallback callback;
		#endregion
		//--------------------------------------------------------------------------
		#region public constructor
		public FSEventWatcher()
		{
			callback = new FSEventStreamCallback(Callback);
		}
		#endregion
		//--------------------------------------------------------------------------
		#region private static field and method
		private static Dictionary<IntPtr, object> watchers = new Dictionary<IntPtr, object>();
		private static object lockobj = new object();
		private static IntPtr kCFRunLoopDefaultMode = CFStringCreateWithCString(IntPtr.Zero, "kCFRunLoopDefaultMode", 0);
		private static ParameterizedThreadStart mw;
		private static void RunLoop(object state)
		{
			IntPtr p = (IntPtr)state;
			lock (lockobj)
			{
				runloop = CFRunLoopGetCurrent();
				FSEventStreamScheduleWithRunLoop(p, runloop, kCFRunLoopDefaultMode);
				FSEventStreamStart(p);
				Monitor.PulseAll(lockobj);
			}
			while (true)
			{
				CFRunLoopRun();
				lock (lockobj)
				{
					if (watchers.Count == 0)
					{
						runloop = IntPtr.Zero;
						runthread = null;
						return;
					}
				}
			}
		}
		private static void StartOnRunLoop(IntPtr fseventstream)
		{
			lock (lockobj)
			{
				if (runthread == null)
				{
					if (mw == null) mw = new ParameterizedThreadStart(RunLoop);
					runthread = new Thread(mw);
					runthread.IsBackground = true;
					runthread.Start(fseventstream);
				}
				else
				{
					while (runloop == IntPtr.Zero) Monitor.Wait(lockobj);
					FSEventStreamScheduleWithRunLoop(fseventstream, runloop, kCFRunLoopDefaultMode);
					FSEventStreamStart(fseventstream);
				}
			}
		}
		private static void ShouldStopRunLoop()
		{
			lock (lockobj)
			{
				if (runthread != null && watchers.Count == 0)
				{
					CFRunLoopStop(runloop);
				}
			}
		}
		#endregion
		//--------------------------------------------------------------------------
		#region destructor
		~FSEventWatcher()
		{
			if (fseventstream != IntPtr.Zero)
			{
				parent = null;
				if (fseventstream != IntPtr.Zero)
				{
					FSEventStreamStop(fseventstream);
					FSEventStreamInvalidate(fseventstream);
					FSEventStreamRelease(fseventstream);
					fseventstream = IntPtr.Zero;
					lock (lockobj)
					{
						watchers.Remove(fseventstream);
					}
					ShouldStopRunLoop();
				}
			}
		}
		#endregion
		//--------------------------------------------------------------------------
		#region begin implementation of ILDFileWatcher
		public void StartDispatching(LDFileSystemWatcher fsw)
		{
			parent = fsw;
			IntPtr pathstring = CFStringCreateWithCString(IntPtr.Zero, fsw.Path, 0x08000100);
			IntPtr pathsArray = CFArrayCreate(IntPtr.Zero, new IntPtr[] { pathstring }, 1, IntPtr.Zero);
			fseventstream = FSEventStreamCreate(IntPtr.Zero, callback, IntPtr.Zero, pathsArray, unchecked((UInt64)(-1L)), 0.0, FSEventStreamCreateFlags.WatchRoot | FSEventStreamCreateFlags.FileEvents);
			CFRelease(pathsArray);
			CFRelease(pathstring);
			lock (lockobj)
			{
				watchers.Add(fseventstream, this);
			}
			StartOnRunLoop(fseventstream);
		}
		public void StopDispatching(LDFileSystemWatcher fsw)
		{
			parent = null;
			if (fseventstream != IntPtr.Zero)
			{
				FSEventStreamStop(fseventstream);
				FSEventStreamInvalidate(fseventstream);
				FSEventStreamRelease(fseventstream);
				lock (lockobj)
				{
					watchers.Remove(fseventstream);
				}
				fseventstream = IntPtr.Zero;
				ShouldStopRunLoop();
			}
		}
		#endregion
		//--------------------------------------------------------------------------
		#region private method Callback
		private void Callback(IntPtr streamRef, IntPtr clientCallBackInfo, Int32 numEvents, IntPtr eventPaths, IntPtr eventFlags, IntPtr eventIds)
		{
			if (parent == null) return;
			string[] eventPathArray = new string[numEvents];
			UInt32[] eventFlagArray = new UInt32[numEvents];
			UInt64[] eventIdArray = new UInt64[numEvents];
			int ptrsize = Marshal.SizeOf(typeof(IntPtr));
			IntPtr path;
			for (int i = 0; i < numEvents; i++)
			{
				path = Marshal.ReadIntPtr(eventPaths, i * ptrsize);
				eventPathArray[i] = Marshal.PtrToStringAnsi(path);
				eventFlagArray[i] = (uint)Marshal.ReadInt32(eventFlags, i * sizeof(UInt32));
				eventIdArray[i] = (ulong)Marshal.ReadInt64(eventIds, i * sizeof(UInt64));
			}
			RenamedEventArgs arg = null;
			for (int i = 0; i < numEvents; i++)
			{
				if ((eventFlagArray[i] & (uint)FSEventStreamEventFlagItem.Renamed) == (uint)FSEventStreamEventFlagItem.Renamed)
				{
					if (File.Exists(eventPathArray[i]))
					{
						if (arg != null) parent.DispatchEvents(LDFileAction.RenamedNewName, eventPathArray[i], ref arg);
						else parent.DispatchEvents(LDFileAction.Added, eventPathArray[i], ref arg);
						arg = null;
					}
					else if (i < numEvents - 1 && (eventFlagArray[i + 1] & (uint)FSEventStreamEventFlagItem.Renamed) == (uint)FSEventStreamEventFlagItem.Renamed)
					{
						parent.DispatchEvents(LDFileAction.RenamedOldName, eventPathArray[i], ref arg);
					}
					else
					{
						parent.DispatchEvents(LDFileAction.Removed, eventPathArray[i], ref arg);
					}
				}
				else if ((eventFlagArray[i] & (uint)FSEventStreamEventFlagItem.Created) == (uint)FSEventStreamEventFlagItem.Created)
				{
					parent.DispatchEvents(LDFileAction.Added, eventPathArray[i], ref arg);
				}
				else if ((eventFlagArray[i] & (uint)FSEventStreamEventFlagItem.Removed) == (uint)FSEventStreamEventFlagItem.Removed)
				{
					parent.DispatchEvents(LDFileAction.Removed, eventPathArray[i], ref arg);
				}
				else
				{
					parent.DispatchEvents(LDFileAction.Modified, eventPathArray[i], ref arg);
				}
			}
		}
		#endregion
		//--------------------------------------------------------------------------
		#region DllImportEntry
		/// <summary>
		/// kFSEventStreamEventIdSinceNow
		/// Passed as the sinceWhen parameter of FSEventStreamCreate (…) to receive only events that occur from now on.
		/// </summary>
		private const UInt64 FSEventStreamEventIdSinceNow = UInt64.MaxValue;

		[Flags]
		private enum FSEventStreamCreateFlags : UInt32
		{
			None = 0x00000000,
			/// <summary>
			/// If this flag is set the paths specified in pathsToWatch will be interpreted as CFStrings. Otherwise they are interpreted as C strings.
			/// </summary>
			UseCFTypes = 0x00000001,
			/// <summary>
			/// Affects the meaning of the latency parameter. If you specify this flag and more than latency seconds have elapsed since the last event, your app will receive the event immediately. 
			/// The delivery of the event resets the latency period. The kFSEventStreamCreateFlagNoDefer flag will not have any effect if the latency is 
			/// set to kFSEventStreamEventIdSinceNow. By default, the latency timer starts when the event is initially detected and the event is not delivered 
			/// until the complete latency period has passed.
			/// </summary>
			NoDefer = 0x00000002,
			/// <summary>
			/// If you specify this flag, your app receives events for the root path of the paths you’re watching. 
			/// For example, if you’re watching the Music directory in a user's home folder and you specify this flag, your callback is called if the Music directory is moved or deleted. 
			/// To discover the identity of the changed directory, you must retrieve the directory’s path.
			/// </summary>
			WatchRoot = 0x00000004,
			/// <summary>
			/// This constant is not available on 32-bit Intel processors. If specified, any changes caused by this process are not reported by this stream. Note: 
			/// If two FSEventStreamRefs are created in a process, changes caused by one stream are also ignored by the other. 
			/// You cannot use this flag to ignore changes for one stream but process changes for another stream.
			/// 
			/// For file change reporting or stream creation. Requires Mac OS X 10.5 or later.
			/// </summary>
			IgnoreSelf = 0x0000008,
			/// <summary>
			/// Requests file-level (as opposed to directory-level) change reporting. Typically coupled with kFSEventStreamCreateFlagUseCFTypes, this flag causes directories to use dictionaries with kFSEventStreamEventExtendedFileIDKey (for file and directory IDs) and kFSEventStreamEventExtendedDataPathKey (for path keys). For file change reporting or stream creation. Requires Mac OS X 10.7 or later.
			/// </summary>
			FileEvents = 0x0000010,
		}
		[Flags]
		private enum FSEventStreamEventFlag : uint
		{
			None = 0x00000000,
			/// <summary>
			/// Indicates that the event stream may have missed events and you may need to rescan portions of the hierarchy. 
			/// You can choose to treat such events as directory changed events.
			/// </summary>
			MustScanSubDirs = 0x00000001,
			/// <summary>
			/// Indicates that your event buffer overflowed and you must rescan the filesystem to find changes.
			/// </summary>
			UserDropped = 0x00000002,
			/// <summary>
			/// Indicates that the event buffer overflowed for reasons other than the user buffer and is not currently supported by FSEvents.
			/// </summary>
			KernelDropped = 0x00000004,
			/// <summary>
			/// Indicates that the 64-bit event ID counter wrapped around.
			/// </summary>
			EventIdsWrapped = 0x00000008,
			/// <summary>
			/// Indicates the sentinel event when the client passed kFSEventStreamEventIdSinceNow as the value of the since parameter. 
			/// The service sends a history done event as the first event when a client wants to receive only future changes.
			/// </summary>
			HistoryDone = 0x00000010,
			/// <summary>
			/// Indicates that the path that your client asked FSEvents to watch changed. For example, if you requested notifications for 
			/// the path /Users/yourName/Library/Preferences/com.apple.systempreferences.plist and that file was moved to the trash, 
			/// this flag is set in the accompanying event and the path in the event record is the path that was watched 
			/// rather than the item that changed.
			/// </summary>
			RootChanged = 0x00000020,
			/// <summary>
			/// Indicates that a volume was mounted at the path the client is watching.
			/// </summary>
			FlagMount = 0x00000040,
			/// <summary>
			/// Indicates that a volume was unmounted at or below the path the client is watching.
			/// </summary>
			Unmount = 0x00000080,
		}
		[Flags]
		private enum FSEventStreamEventFlagItem : uint
		{
			/// <summary>
			/// For file change reporting.
			/// Indicates that an item or directory was created.
			/// </summary>
			Created = 0x00000100,
			/// <summary>
			/// For file change reporting.
			/// Indicates that an item or directory was removed.
			/// </summary>
			Removed = 0x00000200,
			/// <summary>
			/// For file change reporting.
			/// Indicates that the metadata for an item or directory changed. Consult the metadata to 
			/// see which type of change occurred.
			/// </summary>
			InodeMetaMod = 0x00000400,
			/// <summary>
			/// For file change reporting.
			/// Indicates any combination of renames and deletions happened to files located directly in the directory.
			/// </summary>
			Renamed = 0x00000800,
			/// <summary>
			/// For file change reporting.
			/// Indicates that an item or directory modified.
			/// </summary>
			Modified = 0x00001000,
			/// <summary>
			/// For file change reporting.
			/// Indicates that an item's or directory's Finder metadata has modified.
			/// </summary>
			FinderInfoMod = 0x00002000,
			/// <summary>
			/// For file change reporting.
			/// Indicates that an item or directory's ownership has modified.
			/// </summary>
			ChangeOwner = 0x00004000,
			/// <summary>
			/// Identifies an item or directory extended attribute modification on SL 10.6+ or Leopard.
			/// </summary>
			XattrMod = 0x00008000,
			/// <summary>
			/// For file change reporting.
			/// Indicates that the path was a file.
			/// </summary>
			IsFile = 0x00010000,
			/// <summary>
			/// For file change reporting.
			/// Indicates that the path was a directory.
			/// </summary>
			IsDir = 0x00020000,
			/// <summary>
			/// For file change reporting.
			/// Indicates that the path was a symbolic link.
			/// </summary>
			IsSymlink = 0x00040000,
		}

		[DllImport(CarbonCoreLibrary, CharSet = CharSet.Ansi)]
		private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string value, int encoding);

		[DllImport(CarbonCoreLibrary)]
		private static extern void CFRelease(IntPtr cf);

		[DllImport(CarbonCoreLibrary)]
		private static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr[] values, int numValues, IntPtr callBacks);

		[DllImport(CarbonCoreLibrary)]
		private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, int index);

		[DllImport(CarbonCoreLibrary)]
		private static extern IntPtr CFRunLoopGetCurrent();

		[DllImport(CarbonCoreLibrary)]
		private static extern IntPtr CFRunLoopGetMain();

		[DllImport(CarbonCoreLibrary)]
		private static extern void CFRunLoopRun();

		[DllImport(CarbonCoreLibrary)]
		private static extern void CFRunLoopStop(IntPtr cfrunloopref);

		[DllImport(CarbonCoreLibrary)]
		private static extern Int32 CFRunLoopRunInMode(IntPtr mode, double seconds, int returnAfterSourceHandled);

		/// <summary>
		/// Creates a new stream to report file system events, and returns a reference to it.
		/// </summary>
		/// <param name="allocator">The CFAllocatorRef allocator to use when creating the stream. 
		/// Pass NULL or kCFAllocatorDefault to use the current default allocator.</param>
		/// <param name="callback">The function to call when events occur.</param>
		/// <param name="context">A pointer to a user-defined structure you can associate with the stream. 
		/// Pass a non-null value to the this parameter if you want to pass information to your callback when it is called. 
		/// You pass this pointer when you want to associate application-defined data to a stream reference. The FSEventStreamContext structure is defined below.</param>
		/// <param name="pathsToWatch">A CFArrayRef of CFStringRef objects representing paths of directories you want monitored.</param>
		/// <param name="sinceWhen">A value representing the most recent event you received or, 
		/// if this is your first time running, use the constant kFSEventStreamEventIdSinceNow.</param>
		/// <param name="latency">The number of seconds the service should wait after hearing about an event from the kernel before passing it along to the callback. 
		/// Specifying a larger value may result in more effective temporal coalescing, resulting in fewer callbacks and greater overall efficiency.</param>
		/// <param name="flags"> A flag that modifies the behavior of the stream being created. 
		/// File system events are associated with a particular device. 
		/// If the device has not been initialized by FSEvents when your event listener thread calls FSEventStreamStart (…), 
		/// you do not receive historical events from that device. Historical events can be: 
		/// Add-backs – Files that are added to the device after a period of transience as a result of user choosing “keep changes” after a sudden loss of network, power, or a similar event. 
		/// Any application running continuously while transient files are added back to the system will receive add-back events. 
		/// Client-based events – Events caused by your application. For example, an application may create a directory as part of its normal operation. 
		/// The system stores this as a historical event. The next time the application launches it can retrieve these events.
		/// File-level events – Can allow for file-level events, but only if such event history was enabled on the device.
		/// Historical events are only available for local-mounted HFPlus and APFS file systems. 
		/// Older legacy file systems (HFS, MFS, FAT, NTFS, ISO 9660), AFP mounts, and SMB mounts do not store any historical information.
		/// </param>
		[DllImport(CarbonCoreServices)]
		private static extern IntPtr FSEventStreamCreate(
			IntPtr allocator,
			FSEventStreamCallback callback,
			IntPtr context,
			IntPtr pathsToWatch,
			UInt64 sinceWhen,
			double latency,
			FSEventStreamCreateFlags flags);

		/// <summary>
		/// Starts receiving events on the stream.
		/// </summary>
		/// <param name="streamRef">The stream to start.</param>
		/// <returns>Returns true if the stream was started; otherwise, returns false.</returns>
		[DllImport(CarbonCoreServices)]
		private static extern Int32 FSEventStreamStart(IntPtr streamRef);

		/// <summary>
		/// Stops a stream.
		/// </summary>
		/// <param name="streamRef">The stream to stop.</param>
		[DllImport(CarbonCoreServices)]
		private static extern void FSEventStreamStop(IntPtr streamRef);

		/// <summary>
		/// Releases a stream.
		/// </summary>
		/// <param name="streamRef">The stream to release.</param>
		[DllImport(CarbonCoreServices)]
		private static extern void FSEventStreamRelease(IntPtr streamRef);

		/// <summary>
		/// Invalidates a stream.
		/// </summary>
		/// <param name="streamRef">The stream to invalidate.</param>
		[DllImport(CarbonCoreServices)]
		private static extern void FSEventStreamInvalidate(IntPtr streamRef);

		/// <summary>
		/// Schedules a stream on a run loop.
		/// </summary>
		/// <param name="streamRef">The stream to schedule.</param>
		/// <param name="runLoop">The run loop to which the stream is added.</param>
		/// <param name="runLoopMode">The name of the mode on the run loop where the stream is scheduled.</param>
		[DllImport(CarbonCoreServices)]
		private static extern void FSEventStreamScheduleWithRunLoop(IntPtr streamRef, IntPtr runLoop, IntPtr runLoopMode);

		/// <summary>
		/// Removes a stream from a run loop.
		/// </summary>
		/// <param name="streamRef">The stream to remove.</param>
		/// <param name="runLoop">The run loop from which the stream was removed.</param>
		/// <param name="runLoopMode">The name of the mode from which the stream was removed.</param>
		[DllImport(CarbonCoreServices)]
		private static extern void FSEventStreamUnscheduleFromRunLoop(IntPtr streamRef, IntPtr runLoop, IntPtr runLoopMode);
		#endregion
	}
}
