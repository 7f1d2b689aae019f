/*
 * Describes a plugin record and writes it field by field with BinaryWriter; Unpack reads it back
 * in the same order. The record holds identity, developer, launch address, handled file
 * extensions, verb, description, two timestamps and two flags. Extensions travel as one
 * comma-joined string and dates as UTC Windows file times, so both are converted on the way out
 * and rebuilt on the way in.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class Plugin : ITransmittable
    {
        private int _id;
        private long _developerid;
        private string _name;
        private string _runurl;
        private string[] _exts;
        private PluginVerb _verb;
        private string _description;
        private DateTime _updated;
        private DateTime _added;
        private bool _active;
        private bool _verified;

        public int Id { get { return _id; } set { _id = value; } }
        public long DeveloperID { get { return _developerid; } set { _developerid = value; } }
        public string RunURL { get { return _runurl; } set { _runurl = value; } }
        public string[] Extensions { get { return _exts; } set { _exts = value; } }
        public DateTime Updated { get { return _updated; } set { _updated = value; } }
        public DateTime Added { get { return _added; } set { _added = value; } }
        public bool Active { get { return _active; } set { _active = value; } }
        public bool Verified { get { return _verified; } set { _verified = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Description { get { return _description; } set { _description = value; } }
        public PluginVerb Verb { get { return _verb; } set { _verb = value; } }

        public Plugin()
        {

        }

        public Plugin(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(_id);
                    writer.Write(_developerid);
                    writer.Write(_name);
                    writer.Write(_runurl);
                    // The extensions become one comma-separated string. An extension that contains
                    // a comma comes back split in two, and a null array cannot be joined.
                    writer.Write(string.Join(",", _exts));
                    // The verb travels as a 16-bit integer and is cast straight back to PluginVerb
                    // on read.
                    writer.Write((short)_verb);
                    writer.Write(_description);
                    // Dates become Windows file times, counted in 100-nanosecond ticks since 1601
                    // UTC. A date before 1601, such as an unset DateTime, cannot be written.
                    writer.Write(_updated.ToFileTimeUtc());
                    writer.Write(_added.ToFileTimeUtc());
                    writer.Write(_active);
                    writer.Write(_verified);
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
                    _id = reader.ReadInt32();
                    _developerid = reader.ReadInt64();
                    _name = reader.ReadString();
                    _runurl = reader.ReadString();
                    string exts = reader.ReadString();
                    // Splitting on the comma rebuilds the array. An empty string gives one empty
                    // element, not an empty array.
                    _exts = Regex.Split(exts, ",");
                    _verb = (PluginVerb)reader.ReadInt16();
                    _description = reader.ReadString();
                    long fileupdated = reader.ReadInt64();
                    // FromFileTimeUtc returns dates of UTC kind, whatever kind the packed dates
                    // had.
                    _updated = DateTime.FromFileTimeUtc(fileupdated);
                    long fileadded = reader.ReadInt64();
                    _added = DateTime.FromFileTimeUtc(fileadded);
                    _active = reader.ReadBoolean();
                    _verified = reader.ReadBoolean();
                }
            }
        }
    }
}
