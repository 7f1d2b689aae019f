/*
 * Carries a user's login credentials, a client identifier, a packed client version, a runtime
 * version string and a client type, and turns them into bytes and back. PackVersion folds four
 * version parts into one long, using either 8 or 16 bits per part, and UnpackVersion splits it
 * again. Pack and Unpack must use the same field order. Unpack also accepts payloads that stop
 * before the last two fields.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class LoginDetails : ITransmittable
    {
        /// <summary>
        /// Client identifier the two-argument constructor uses when the caller gives none.
        /// </summary>
        public const string DEFAULT_CLIENTID = "00000000000000000000000000000000";

        private string _username;
        private string _password;
        private long _version;
        private string _clientuniqueid;
        /// <summary>
        /// A byte payload may end before these fields. They then keep these defaults, because field
        /// initializers run before the byte-array constructor calls Unpack.
        /// </summary>
        private string _netversion = "";
        private ClientType _type = ClientType.MacDesktop;

        public string Username { get { return _username; } }
        public string Password { get { return _password; } }
        public string ClientUniqueId { get { return _clientuniqueid; } }
        public long Version { get { return _version; } }

        public ClientType Type { get { return _type; } set { _type = value; } }

        public string NetVersion { get { return _netversion; } set { _netversion = value; } }

        public LoginDetails(string username, string password)
            : this(username, password, DEFAULT_CLIENTID)
        {

        }

        public LoginDetails(string username, string password, string clientuniqueid)
        {
            _username = username;
            _password = password;
            // long.MaxValue stays as the version until SetVersion or Unpack replaces it.
            _version = long.MaxValue;
            _clientuniqueid = clientuniqueid;
        }

        public LoginDetails(byte[] data)
        {
            Unpack(data);
        }

        public void SetVersion(short major, short minor, short build, short revision)
        {
            _version = PackVersion(major, minor, build, revision);
        }

        public static long PackVersion(short major, short minor, short build, short revision)
        {
            long ver = 0;

            // If a part does not fit in a byte, or major is above 127, the wide layout is used
            // with 16 bits per part: revision in bits 0-15, build 16-31, minor 32-47, major 48-63.
            if ((major > 127) || (minor > 255) || (revision > 255) || (build > 255))
            {
                ver = revision;
                ver = ver | ((long)build << 16);
                ver = ver | ((long)minor << 16 << 16);
                ver = ver | ((long)major << 16 << 16 << 16);
            }
            else
            {
                ver = (((revision & 0xff) | build << 8) & 0xffff) | (((minor & 0xff) | major << 8) << 16);
            }

            return ver;
        }

        public void UnpackVersion(out short major, out short minor, out short build, out short revision)
        {
            UnpackVersion(_version, out major, out minor, out build, out revision);
        }

        public static void UnpackVersion(long version, out short major, out short minor, out short build, out short revision)
        {
            // The layout is chosen by size. Values above int.MaxValue are read as the wide layout,
            // all others as the compact one.
            if (version > int.MaxValue)
            {
                // Each part is a 16-bit slice, and the cast to short keeps only the low 16 bits of
                // the shifted value.
                major = (short)(version >> 16 >> 16 >> 16);
                minor = (short)(version >> 16 >> 16);
                build = (short)(version >> 16);
                revision = (short)(version);
            }
            else
            {
                // Compact decoding reverses PackVersion: 0x01020304 gives revision 4, build 3,
                // minor 2, major 1.
                revision = (short)(version & 0xffff & 0xff);
                build = (short)((version & 0xffff) >> 8);
                minor = (short)((version >> 16) & 0xff);
                major = (short)((version >> 16) >> 8);
            }
        }

        public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(_username);
                    writer.Write(_password);
                    writer.Write(_version);
                    writer.Write(_clientuniqueid);
                    writer.Write(_netversion);
                    writer.Write((short)_type);
                }

                return stream.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    _username = reader.ReadString();
                    _password = reader.ReadString();
                    _version = reader.ReadInt64();
                    _clientuniqueid = reader.ReadString();
                    // The net version and client type are read only if bytes remain. Shorter
                    // payloads without them still parse and keep the defaults.
                    if (stream.Position < stream.Length) _netversion = reader.ReadString();
                    if (stream.Position < stream.Length) _type = (ClientType)reader.ReadInt16();
                }
            }
        }
    }
}
