/*
 * Holds named integer error codes and maps between them. GetErrorName scans the constants by
 * reflection to turn a code back into its name, and Succeeded and Failed classify a result only by
 * its sign. The class keeps no state, so all its members are used statically.
 */
using System;
using System.Reflection;

namespace Gardalia.Mac
{
	/// <summary>
	/// Common Win32 HRESULT values.
	/// </summary>
	public class WinError
	{

		/// <summary>
		/// Every member is const or static, so an instance carries nothing.
		/// </summary>
		public WinError(){}

		#region HRESULT values
		/// <summary>
		/// Codes 0 to 34 cover general function, file, handle, memory and drive conditions, and run
		/// without gaps.
		/// </summary>
		public const int SUCCESS						=0;
		public const int INVALID_FUNCTION				=1;
		public const int FILE_NOT_FOUND					=2;
		public const int PATH_NOT_FOUND					=3;
		public const int TOO_MANY_OPEN_FILES			=4;
		public const int ACCESS_DENIED					=5;
		public const int INVALID_HANDLE					=6;
		public const int ARENA_TRASHED					=7;
		public const int NOT_ENOUGH_MEMORY				=8;
		public const int INVALID_BLOCK					=9;
		public const int BAD_ENVIRONMENT				=10;
		public const int BAD_FORMAT						=11;
		public const int INVALID_ACCESS					=12;
		public const int INVALID_DATA					=13;
		public const int OUTOFMEMORY					=14;
		public const int INVALID_DRIVE					=15;
		public const int CURRENT_DIRECTORY				=16;
		public const int NOT_SAME_DEVICE				=17;
		public const int NO_MORE_FILES					=18;
		public const int WRITE_PROTECT					=19;
		public const int BAD_UNIT						=20;
		public const int NOT_READY						=21;
		public const int BAD_COMMAND					=22;
		public const int CRC							=23;
		public const int BAD_LENGTH						=24;
		public const int SEEK							=25;
		public const int NOT_DOS_DISK					= 26;
		public const int SECTOR_NOT_FOUND				= 27;
		public const int OUT_OF_PAPER					= 28;
		public const int WRITE_FAULT					= 29;
		public const int READ_FAULT						= 30;
		public const int GEN_FAILURE					= 31;
		public const int SHARING_VIOLATION				= 32;
		public const int LOCK_VIOLATION					= 33;
		public const int WRONG_DISK						= 34;
		/// <summary>
		/// From here the values have gaps: 35, 37 and 40 to 49 have no constant, so GetErrorName
		/// returns an empty string for them.
		/// </summary>
		public const int SHARING_BUFFER_EXCEEDED		= 36;
		public const int HANDLE_EOF						=    38;
		public const int HANDLE_DISK_FULL				=    39;
		/// <summary>
		/// Codes 50 to 89 cover network, print-queue, sharing and naming conditions. Values 73 to
		/// 79 and 81 are skipped.
		/// </summary>
		public const int NOT_SUPPORTED					=    50;
		public const int REM_NOT_LIST					=    51;
		public const int DUP_NAME						=    52;
		public const int BAD_NETPATH					=    53;
		public const int NETWORK_BUSY					=    54;
		public const int DEV_NOT_EXIST					=    55;
		public const int TOO_MANY_CMDS					=    56;
		public const int ADAP_HDW_ERR					=    57;
		public const int BAD_NET_RESP					=    58;
		public const int UNEXP_NET_ERR					=    59;
		public const int BAD_REM_ADAP					=    60;
		public const int PRINTQ_FULL					=    61;
		public const int NO_SPOOL_SPACE					=    62;
		public const int PRINT_CANCELLED				=    63;
		public const int NETNAME_DELETED				=    64;
		public const int NETWORK_ACCESS_DENIED			=    65;
		public const int BAD_DEV_TYPE					=    66;
		public const int BAD_NET_NAME					=    67;
		public const int TOO_MANY_NAMES					=    68;
		public const int TOO_MANY_SESS					=    69;
		public const int SHARING_PAUSED					=    70;
		public const int REQ_NOT_ACCEP					=    71;
		public const int REDIR_PAUSED					=    72;
		public const int FILE_EXISTS					=    80;
		public const int CANNOT_MAKE					=    82;
		public const int FAIL_I24						=    83;
		public const int OUT_OF_STRUCTURES				=    84;
		public const int ALREADY_ASSIGNED				=    85;
		public const int INVALID_PASSWORD				=    86;
		public const int INVALID_PARAMETER				=    87;
		public const int NET_WRITE_FAULT				=    88;
		public const int NO_PROC_SLOTS					=    89;
		/// <summary>
		/// Codes 100 to 164 cover semaphores, drive join and subst operations, and thread
		/// signalling. Values 90 to 99 and 163 are absent.
		/// </summary>
		public const int TOO_MANY_SEMAPHORES			=    100;
		public const int EXCL_SEM_ALREADY_OWNED			=    101;
		public const int SEM_IS_SET						=    102;
		public const int TOO_MANY_SEM_REQUESTS			=    103;
		public const int INVALID_AT_INTERRUPT_TIME		=    104;
		public const int SEM_OWNER_DIED					=    105;
		public const int SEM_USER_LIMIT					=    106;
		public const int DISK_CHANGE					=    107;
		public const int DRIVE_LOCKED					=    108;
		public const int BROKEN_PIPE					=    109;
		public const int OPEN_FAILED					=    110;
		public const int BUFFER_OVERFLOW				=    111;
		public const int DISK_FULL						=    112;
		public const int NO_MORE_SEARCH_HANDLES			=    113;
		public const int INVALID_TARGET_HANDLE			=    114;
		public const int INVALID_CATEGORY				=    117;
		public const int INVALID_VERIFY_SWITCH			=    118;
		public const int BAD_DRIVER_LEVEL				=    119;
		public const int CALL_NOT_IMPLEMENTED			=    120;
		public const int SEM_TIMEOUT					=    121;
		public const int INSUFFICIENT_BUFFER			=    122;
		public const int INVALID_NAME					=    123;
		public const int INVALID_LEVEL					=    124;
		public const int NO_VOLUME_LABEL				=    125;
		public const int MOD_NOT_FOUND					=    126;
		public const int PROC_NOT_FOUND					=    127;
		public const int WAIT_NO_CHILDREN				=    128;
		public const int CHILD_NOT_COMPLETE				=    129;
		public const int DIRECT_ACCESS_HANDLE			=    130;
		public const int NEGATIVE_SEEK					=    131;
		public const int SEEK_ON_DEVICE					=    132;
		public const int IS_JOIN_TARGET					=    133;
		public const int IS_JOINED						=    134;
		public const int IS_SUBSTED						=    135;
		public const int NOT_JOINED						=    136;
		public const int NOT_SUBSTED					=    137;
		public const int JOIN_TO_JOIN					=    138;
		public const int SUBST_TO_SUBST					=    139;
		public const int JOIN_TO_SUBST					=    140;
		public const int SUBST_TO_JOIN					=    141;
		public const int BUSY_DRIVE						=    142;
		public const int SAME_DRIVE						=    143;
		public const int DIR_NOT_ROOT					=    144;
		public const int DIR_NOT_EMPTY					=    145;
		public const int IS_SUBST_PATH					=    146;
		public const int IS_JOIN_PATH					=    147;
		public const int PATH_BUSY						=    148;
		public const int IS_SUBST_TARGET				=    149;
		public const int SYSTEM_TRACE					=    150;
		public const int INVALID_EVENT_COUNT			=    151;
		public const int TOO_MANY_MUXWAITERS			=    152;
		public const int INVALID_LIST_FORMAT			=    153;
		/// <summary>
		/// GetErrorName(154) returns this name exactly as declared, including its spelling.
		/// </summary>
		public const int LABEL_TOO_Int32					=    154;
		public const int TOO_MANY_TCBS					=    155;
		public const int SIGNAL_REFUSED					=    156;
		public const int DISCARDED						=    157;
		public const int NOT_LOCKED						=    158;
		public const int BAD_THREADID_ADDR				=    159;
		public const int BAD_ARGUMENTS					=    160;
		public const int BAD_PATHNAME					=    161;
		public const int SIGNAL_PENDING					=    162;
		public const int MAX_THRDS_REACHED				=    164;
		/// <summary>
		/// Codes 167 to 218 cover locking, executable-image and module-loading conditions, with
		/// gaps such as 165, 166, 168, 171 and 204.
		/// </summary>
		public const int LOCK_FAILED					=    167;
		public const int BUSY							= 170;
		public const int CANCEL_VIOLATION				= 173;
		public const int ATOMIC_LOCKS_NOT_SUPPORTED		= 174;
		public const int INVALID_SEGMENT_NUMBER			= 180;
		public const int INVALID_ORDINAL				= 182;
		public const int ALREADY_EXISTS					= 183;
		public const int INVALID_FLAG_NUMBER			= 186;
		public const int SEM_NOT_FOUND					= 187;
		public const int INVALID_STARTING_CODESEG		= 188;
		public const int INVALID_STACKSEG				= 189;
		public const int INVALID_MODULETYPE				= 190;
		public const int INVALID_EXE_SIGNATURE			= 191;
		public const int EXE_MARKED_INVALID				= 192;
		public const int BAD_EXE_FORMAT					= 193;
		public const int ITERATED_DATA_EXCEEDS_64k		= 194;
		public const int INVALID_MINALLOCSIZE			= 195;
		public const int DYNLINK_FROM_INVALID_RING		= 196;
		public const int IOPL_NOT_ENABLED				= 197;
		public const int INVALID_SEGDPL					= 198;
		public const int AUTODATASEG_EXCEEDS_64k		= 199;
		public const int RING2SEG_MUST_BE_MOVABLE		= 200;
		public const int RELOC_CHAIN_XEEDS_SEGLIM		= 201;
		public const int INFLOOP_IN_RELOC_CHAIN			= 202;
		public const int ENVVAR_NOT_FOUND				= 203;
		public const int NO_SIGNAL_SENT					= 205;
		public const int FILENAME_EXCED_RANGE			= 206;
		public const int RING2_STACK_IN_USE				= 207;
		/// <summary>
		/// Like LABEL_TOO_Int32, GetErrorName returns this under its exact declared name.
		/// </summary>
		public const int META_EXPANSION_TOO_Int32		= 208;
		public const int INVALID_SIGNAL_NUMBER			= 209;
		public const int THREAD_1_INACTIVE				= 210;
		public const int LOCKED							= 212;
		public const int TOO_MANY_MODULES				= 214;
		public const int NESTING_NOT_ALLOWED			= 215;
		public const int EXE_MACHINE_TYPE_MISMATCH		= 216;
		public const int EXE_CANNOT_MODIFY_SIGNED_BINARY= 217;
		public const int EXE_CANNOT_MODIFY_STRONG_SIGNED_BINARY = 218;
		/// <summary>
		/// Codes 230 to 240 cover pipe states and a virtual-circuit disconnect.
		/// </summary>
		public const int BAD_PIPE						=  230;
		public const int PIPE_BUSY						=  231;
		public const int NO_DATA						=  232;
		public const int PIPE_NOT_CONNECTED				=  233;
		public const int MORE_DATA						=  234;
		public const int VC_DISCONNECTED				=  240;
		/// <summary>
		/// Codes 254 to 318 cover extended attributes, wait and enumeration results, copying,
		/// oplocks and pending deletion.
		/// </summary>
		public const int INVALID_EA_NAME				=  254;
		public const int EA_LIST_INCONSISTENT			=  255;
		public const int WAIT_TIMEOUT					= 258;
		public const int NO_MORE_ITEMS					= 259;
		public const int CANNOT_COPY					= 266;
		public const int DIRECTORY						= 267;
		public const int EAS_DIDNT_FIT					= 275;
		public const int EA_FILE_CORRUPT				= 276;
		public const int EA_TABLE_FULL					= 277;
		public const int INVALID_EA_HANDLE				= 278;
		public const int EAS_NOT_SUPPORTED				= 282;
		public const int NOT_OWNER						=  288;
		public const int TOO_MANY_POSTS					=  298;
		public const int PARTIAL_COPY					=  299;
		public const int OPLOCK_NOT_GRANTED				=  300;
		public const int INVALID_OPLOCK_PROTOCOL		=  301;
		public const int DISK_TOO_FRAGMENTED			=  302;
		public const int DELETE_PENDING					=  303;
		public const int MR_MID_NOT_FOUND				=  317;
		public const int SCOPE_NOT_FOUND				=  318;
		/// <summary>
		/// Codes 487 to 999 cover address, arithmetic, pipe-connection and asynchronous I/O
		/// results.
		/// </summary>
		public const int INVALID_ADDRESS				= 487;
		public const int ARITHMETIC_OVERFLOW			=  534;
		public const int PIPE_CONNECTED					= 535;
		public const int PIPE_LISTENING					= 536;
		public const int EA_ACCESS_DENIED				=  994;
		public const int OPERATION_ABORTED				= 995;
		public const int IO_INCOMPLETE					=  996;
		public const int IO_PENDING						=  997;
		public const int NOACCESS						=  998;
		public const int SWAPERROR						=  999;
		/// <summary>
		/// Codes 1001 to 1022 cover stack, message, volume and registry conditions.
		/// </summary>
		public const int STACK_OVERFLOW					= 1001;
		public const int INVALID_MESSAGE				= 1002;
		public const int CAN_NOT_COMPLETE				= 1003;
		public const int INVALID_FLAGS					= 1004;
		public const int UNRECOGNIZED_VOLUME			= 1005;
		public const int FILE_INVALID					= 1006;
		public const int FULLSCREEN_MODE				=  1007;
		public const int NO_TOKEN						=  1008;
		public const int BADDB							=  1009;
		public const int BADKEY							=  1010;
		public const int CANTOPEN						=  1011;
		public const int CANTREAD						=  1012;
		public const int CANTWRITE						=  1013;
		public const int REGISTRY_RECOVERED				=  1014;
		public const int REGISTRY_CORRUPT				=  1015;
		public const int REGISTRY_IO_FAILED				=  1016;
		public const int NOT_REGISTRY_FILE				=  1017;
		public const int KEY_DELETED					=  1018;
		public const int NO_LOG_SPACE					=  1019;
		public const int KEY_HAS_CHILDREN				=  1020;
		public const int CHILD_MUST_BE_VOLATILE			=  1021;
		public const int NOTIFY_ENUM_DIR				=  1022;
		/// <summary>
		/// Codes 1051 to 1084 cover service-control conditions and run without gaps.
		/// </summary>
		public const int DEPENDENT_SERVICES_RUNNING		= 1051;
		public const int INVALID_SERVICE_CONTROL		= 1052;
		public const int SERVICE_REQUEST_TIMEOUT		= 1053;
		public const int SERVICE_NO_THREAD				= 1054;
		public const int SERVICE_DATABASE_LOCKED		= 1055;
		public const int SERVICE_ALREADY_RUNNING		= 1056;
		public const int INVALID_SERVICE_ACCOUNT		= 1057;
		public const int SERVICE_DISABLED				= 1058;
		public const int CIRCULAR_DEPENDENCY			= 1059;
		public const int SERVICE_DOES_NOT_EXIST			= 1060;		
		public const int SERVICE_CANNOT_ACCEPT_CTRL		= 1061;
		public const int SERVICE_NOT_ACTIVE				= 1062;
		public const int FAILED_SERVICE_CONTROLLER_CONNECT = 1063;
		public const int EXCEPTION_IN_SERVICE			= 1064;
		public const int DATABASE_DOES_NOT_EXIST		= 1065;
		public const int SERVICE_SPECIFIC_ERROR			= 1066;
		public const int PROCESS_ABORTED				= 1067;
		public const int SERVICE_DEPENDENCY_FAIL		= 1068;
		public const int SERVICE_LOGON_FAILED			= 1069;
		public const int SERVICE_START_HANG				= 1070;
		public const int INVALID_SERVICE_LOCK			= 1071;
		public const int SERVICE_MARKED_FOR_DELETE		= 1072;
		public const int SERVICE_EXISTS					= 1073;
		public const int ALREADY_RUNNING_LKG			= 1074;
		public const int SERVICE_DEPENDENCY_DELETED		= 1075;
		public const int BOOT_ALREADY_ACCEPTED			= 1076;
		public const int SERVICE_NEVER_STARTED			= 1077;
		public const int DUPLICATE_SERVICE_NAME			= 1078;
		public const int DIFFERENT_SERVICE_ACCOUNT		= 1079;
		public const int CANNOT_DETECT_DRIVER_FAILURE	= 1080;
		public const int CANNOT_DETECT_PROCESS_ABORT	= 1081;
		public const int NO_RECOVERY_PROGRAM			= 1082;
		public const int SERVICE_NOT_IN_EXE				= 1083;
		public const int NOT_SAFEBOOT_SERVICE			= 1084;
		/// <summary>
		/// Codes 1100 to 1132 cover tape, media, device and disk-controller conditions and run
		/// without gaps.
		/// </summary>
		public const int END_OF_MEDIA					= 1100;
		public const int FILEMARK_DETECTED				= 1101;
		public const int BEGINNING_OF_MEDIA				= 1102;
		public const int SETMARK_DETECTED				= 1103;
		public const int NO_DATA_DETECTED				= 1104;
		public const int PARTITION_FAILURE				= 1105;
		public const int INVALID_BLOCK_LENGTH			= 1106;
		public const int DEVICE_NOT_PARTITIONED			= 1107;
		public const int UNABLE_TO_LOCK_MEDIA			= 1108;
		public const int UNABLE_TO_UNLOAD_MEDIA			= 1109;
		public const int MEDIA_CHANGED					= 1110;
		public const int BUS_RESET						= 1111;
		public const int NO_MEDIA_IN_DRIVE				= 1112;
		public const int NO_UNICODE_TRANSLATION			= 1113;
		public const int DLL_INIT_FAILED				= 1114;
		public const int SHUTDOWN_IN_PROGRESS			= 1115;
		public const int NO_SHUTDOWN_IN_PROGRESS		= 1116;
		public const int IO_DEVICE						= 1117;
		public const int SERIAL_NO_DEVICE				= 1118;
		public const int IRQ_BUSY						= 1119;
		public const int MORE_WRITES					= 1120;
		public const int COUNTER_TIMEOUT				= 1121;
		public const int FLOPPY_ID_MARK_NOT_FOUND		= 1122;
		public const int FLOPPY_WRONG_CYLINDER			= 1123;
		public const int FLOPPY_UNKNOWN_ERROR			= 1124;
		public const int FLOPPY_BAD_REGISTERS			= 1125;
		public const int DISK_RECALIBRATE_FAILED		= 1126;
		public const int DISK_OPERATION_FAILED			= 1127;
		public const int DISK_RESET_FAILED				= 1128;
		public const int EOM_OVERFLOW					= 1129;
		public const int NOT_ENOUGH_SERVER_MEMORY		= 1130;
		public const int POSSIBLE_DEADLOCK				= 1131;
		public const int MAPPED_ALIGNMENT				= 1132;
		/// <summary>
		/// Codes 1140 to 1173 cover power-state, application-compatibility, media-changer and
		/// lookup conditions. Values 1143 to 1149 are absent.
		/// </summary>
		public const int SET_POWER_STATE_VETOED			= 1140;
		public const int SET_POWER_STATE_FAILED			= 1141;
		public const int TOO_MANY_LINKS					= 1142;
		public const int OLD_WIN_VERSION				= 1150;
		public const int APP_WRONG_OS					= 1151;
		public const int SINGLE_INSTANCE_APP			= 1152;
		public const int RMODE_APP						= 1153;
		public const int INVALID_DLL					= 1154;
		public const int NO_ASSOCIATION					= 1155;
		public const int DDE_FAIL						= 1156;
		public const int DLL_NOT_FOUND					= 1157;
		public const int NO_MORE_USER_HANDLES			= 1158;
		public const int MESSAGE_SYNC_ONLY				= 1159;
		public const int SOURCE_ELEMENT_EMPTY			= 1160;
		public const int DESTINATION_ELEMENT_FULL		= 1161;
		public const int ILLEGAL_ELEMENT_ADDRESS		= 1162;
		public const int MAGAZINE_NOT_PRESENT			= 1163;
		public const int DEVICE_REINITIALIZATION_NEEDED	= 1164;
		public const int DEVICE_REQUIRES_CLEANING		= 1165;
		public const int DEVICE_DOOR_OPEN				= 1166;
		public const int DEVICE_NOT_CONNECTED			= 1167;
		public const int NOT_FOUND						= 1168;
		public const int NO_MATCH						= 1169;
		public const int SET_NOT_FOUND					= 1170;
		public const int POINT_NOT_FOUND				= 1171;
		public const int NO_TRACKING_SERVICE			= 1172;
		public const int NO_VOLUME_ID					= 1173;
		#endregion
		
		#region Public static methods
		/// <summary>
		/// Fetches the public fields on every call and returns the name of the first one whose
		/// value equals result, or String.Empty when none does. Every constant here has a distinct
		/// value, so the order of GetFields does not change the answer: GetErrorName(5) gives
		/// "ACCESS_DENIED" and GetErrorName(35) gives an empty string. Each value is unboxed with
		/// an int cast, so a public field of another type added to this class could make the call
		/// throw InvalidCastException.
		/// </summary>
		public static string GetErrorName(int result)
		{
			FieldInfo[] fields = typeof(WinError).GetFields();
			foreach(FieldInfo fi in fields)
				if ((int)fi.GetValue(null)==result) return fi.Name;
			return String.Empty;
		}
		
		/// <summary>
		/// Looks only at the sign, following the HRESULT rule that failure sets the high bit: 0 and
		/// every positive value count as success.
		/// </summary>
		public static bool Succeeded(int result)
		{
			return result >= 0;
		}
		
		/// <summary>
		/// The exact complement of Succeeded: Failed(-1) is true and Failed(0) is false.
		/// </summary>
		public static bool Failed(int result)
		{
			return result < 0;
		}
		#endregion
	}
}
