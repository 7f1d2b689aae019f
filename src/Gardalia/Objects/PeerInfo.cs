/*
 * Describes a peer by its client identifier, label, user name and IP address. Only the first three
 * are packed, as length-prefixed strings in that order. Equality pairs the identifier with the
 * address, while the wire form carries no address at all.
 */
using System;
using System.IO;
using System.Net;
using Gardalia.Objects;

namespace Gardalia.Objects
{
    public class PeerInfo : Interfaces.ITransmittable
    {
        public string ClientIdent;

        public string Username = "";
        /// <summary>
        /// Never packed, so a PeerInfo built from bytes has a null IPAddress until something
        /// assigns it.
        /// </summary>
        public IPAddress IPAddress;

        public string Label;

        public PeerInfo(string ClientIdent, string Label, string Username)
        {
            this.ClientIdent = ClientIdent;
            this.Label = Label;
            this.Username = Username;
        }

        public PeerInfo(byte[] data)
        {
            this.Unpack(data);
        }

        public override bool Equals(object obj)
        {
            PeerInfo p = obj as PeerInfo;
            if (p == null) return false;

            // ClientIdent is compared without regard to case, and IPAddress may be null on either
            // side.
            bool eq = string.Compare(p.ClientIdent, this.ClientIdent, true) == 0 && object.Equals(p.IPAddress, this.IPAddress);
            return eq;
        }

        public override int GetHashCode()
        {
            return this.ClientIdent.GetHashCode();
        }

        /// <summary>
        /// BinaryWriter rejects null strings, so ClientIdent, Label and Username must all be
        /// non-null here.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(this.ClientIdent);
                    bw.Write(this.Label);
                    bw.Write(this.Username);
                }

                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream buffer = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(buffer))
                {
                    this.ClientIdent = reader.ReadString();
                    this.Label = reader.ReadString();

                    // Username is optional on the wire. If the buffer ends after Label, Username
                    // keeps its initial empty string.
                    if (buffer.Position < buffer.Length)
                        this.Username = reader.ReadString();
                }
            }
        }
    }
}
