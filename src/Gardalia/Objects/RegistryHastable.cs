/*
 * Sends a Hashtable of string keys as an Int32 entry count followed by key and value strings. Pack
 * flattens each value into text, and Unpack builds a fresh Hashtable from those pairs. As a result
 * every value that comes back is a string, whatever type it held before packing.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Gardalia.Objects
{
    public class RegistryHastable : Interfaces.ITransmittable
    {
        Hashtable _table;
        public Hashtable Table
        {
            get { return _table; }
            set { _table = value; }
        }

        public RegistryHastable(Hashtable table)
        {
            _table = table;
        }

        public RegistryHastable(byte[] data)
        {
            this.Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    // write table entry count
                    writer.Write(_table.Keys.Count);

                    // The foreach casts each key to string, so a table with a key of any other
                    // type throws InvalidCastException here.
                    foreach (string key in _table.Keys)
                    {
                        object value = _table[key];

                        // Byte arrays become uppercase hex, string arrays become a comma-joined
                        // list, and any other value becomes its ToString text.
                        if (value is byte[])
                        {
                            byte[] values = (byte[])value;
                            writer.Write(key);
                            writer.Write(GetString(values));
                        }
                        else if (value is string[])
                        {
                            string[] values = (string[])value;
                            writer.Write(key);
                            writer.Write(GetString(values));
                        }
                        else
                        {
                            writer.Write(key);
                            writer.Write(value.ToString());
                        }
                    }                    
                }

                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            // Replaces the table outright rather than adding to it. Hashtable.Add throws
            // ArgumentException if the payload repeats a key.
            _table = new Hashtable();
            using (MemoryStream buffer = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(buffer))
                {
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        string store = reader.ReadString();                        
                        _table.Add(key, store);
                    }
                }
            }
        }

        /// <summary>
        /// Writes two hex digits per byte, so {0x0A, 0xFF} gives "0AFF" and an empty array gives an
        /// empty string.
        /// </summary>
        private string GetString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// Example: {"a","b","c"} gives "a,b,c". A single element is returned without any comma.
        /// </summary>
        private string GetString(string[] strings)
        {
            StringBuilder sb = new StringBuilder();
            if (strings.Length == 0) return "";

            if (strings.Length > 0)
                sb.Append(strings[0]);

            for (int i = 1; i < strings.Length; i++)
            {
                sb.Append(",");
                sb.Append(strings[i]);
            }

            return sb.ToString();

        }


    }
}
