using System;
using System.Collections;

namespace Gardalia.Mac
{
	/// <summary>
	/// The entry the native host calls for a CommandType, the mirror of ResponseHandler:
	/// CommandStart creates the Command subclass for the type, the setters box each parameter as
	/// the type the subclass unboxes, and one of the CommandExecute members runs it. Commands may
	/// call back into the host before they return, so each thread builds its own.
	/// </summary>
	public static class CommandHandler
	{
		[ThreadStatic]
		private static Command _command;

		public static Command Create(CommandType type)
		{
			switch (type)
			{
				case CommandType.eConnectCommand:
				case CommandType.eNewClientIdentRequired:
				case CommandType.eIntegrityCheckRequired:
				case CommandType.eWelcomeShowOptions:
				case CommandType.eWelcomeNoPresync:
				case CommandType.eWelcomeFinished:
				case CommandType.eAccountUpgradeURL:
				case CommandType.eGetWelcomeWebPortalURL:
				case CommandType.eGetSettingsURLForWelcome:
					return new Connect(type);
				case CommandType.eGetClientIdent:
				case CommandType.eGetClientIdentWithRemove:
				case CommandType.eGetClientIdentList:
					return new GetClientIdent(type);
				case CommandType.eGetTeamFolderCount:
					return new GetTeamFolderCount();
				case CommandType.eSHA256UpdateSize:
				case CommandType.eSHA256HashFinished:
					return new HashCommands(type);
				case CommandType.eIsFileUploadable:
					return new FileCommands(type);
				case CommandType.eBeginGetShareAddressBook:
					return new AsyncCommands(type);
				case CommandType.eMacFUSE_CreateFile:
				case CommandType.eMacFUSE_OpenFile:
				case CommandType.eMacFUSE_CloseFile:
				case CommandType.eMacFUSE_ReadFile:
				case CommandType.eMacFUSE_WriteFile:
				case CommandType.eMacFUSE_WriteOnlineFile:
				case CommandType.eMacFUSE_DeleteFile:
				case CommandType.eMacFUSE_MoveFile:
				case CommandType.eMacFUSE_Lock:
				case CommandType.eMacFUSE_Unlock:
				case CommandType.eBriefcaseSetFileAttributes:
				case CommandType.eBriefcaseGetFileStatus:
				case CommandType.eBriefcaseContentsOfDirectory:
				case CommandType.eBriefcaseFileAttributes:
					return new MacFUSECommands(type);
				default:
					return new UserSessionCommands(type);
			}
		}

		public static void CommandStart(CommandType type)
		{
			_command = Create(type);
		}

		public static void CommandSetArgument(string key, string value) { Set(key, value); }
		public static void CommandSetIntArgument(string key, int value) { Set(key, value); }
		public static void CommandSetUnsignedIntArgument(string key, uint value) { Set(key, value); }
		public static void CommandSetUnsignedLongArgument(string key, ulong value) { Set(key, value); }
		public static void CommandSetPointerArgument(string key, IntPtr value) { Set(key, value); }
		public static void CommandSetStringArrayArgument(string key, string[] value) { Set(key, value); }

		public static int CommandExecute() { return Take().Execute(); }
		public static string CommandExecuteString() { return Take().ExecuteStringResponse(); }
		public static string[] CommandExecuteArray() { return Take().ExecuteArrayResponse(); }
		public static object CommandExecuteObject() { return Take().ExecuteObjectResponse(); }

		private static void Set(string key, object value)
		{
			_command.Parameters[key] = value;
		}

		private static Command Take()
		{
			Command command = _command;
			_command = null;
			return command;
		}
	}
}
