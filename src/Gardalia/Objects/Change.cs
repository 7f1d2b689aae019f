namespace Gardalia.Objects
{
    using System;
    using System.IO;
    using Gardalia.Interfaces;

    /// <summary>
    /// Provides information about a file or folder change, and its details
    /// </summary>
    public class Change : ITransmittable
    {
        private string _oldname = string.Empty;
        private string _oldparentid = string.Empty;
        private bool _processed = false;
        private ChangeType _type;

        /// <summary>
        /// Gets a value indicating whether this instance is structural.
        /// </summary>
        public bool IsStructural
        {
            // True when the numeric value of the type is below 5, or when it is Update or
            // Duplicate. This depends on the numeric order of ChangeType, so inserting or
            // renumbering members changes which changes count as structural.
            get { return !(((short)_type) >= 5 && _type != ChangeType.Update) || _type == ChangeType.Duplicate; }
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public ChangeType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Gets the old name.
        /// </summary>
        /// <value>The name of the old.</value>
        public string OldName
        {
            get { return _oldname; }
        }

        public string OldParentId
        {
            get { return _oldparentid; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Change"/> is processed.
        /// </summary>
        /// <value><c>true</c> if processed; otherwise, <c>false</c>.</value>
        public bool Processed
        {
            get { return _processed; }
            set { _processed = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Change"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        public Change(ChangeType type, string oldname)
        {
            _type = type;
            _oldname = oldname;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Change"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="oldname">The oldname.</param>
        /// <param name="oldparentid">The oldparentid.</param>
        public Change(ChangeType type, string oldname, string oldparentid)
        {
            _type = type;
            _oldparentid = oldparentid;
            _oldname = oldname;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Change"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        public Change(ChangeType type)
        {
            _type = type;
            _oldname = string.Empty;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="System.Object"/>.</param>
        /// <returns>
        /// true if the specified <see cref="System.Object"/> is equal to the current <see cref="System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            Change comparisonchange = obj as Change;

            if (comparisonchange != null)
            {
                // Processed is not compared, so a processed change and an unprocessed one with the
                // same type, old name and old parent are equal.
                return comparisonchange.OldName == this.OldName && comparisonchange.OldParentId == this.OldParentId && comparisonchange.Type == this.Type;
            }

            return false;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal changes hash alike. Concatenation can
            // turn different triples into one string; Equals still tells them apart.
            string hashstring = this.OldParentId + this.Type.ToString() + this.OldName;

            return hashstring.GetHashCode();
        }

        #region ITransmittable Members

        /// <summary>
        /// Packs this instance.
        /// </summary>
        /// <returns></returns>
        public byte[] Pack()
        {
            using (MemoryStream data = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(data))
                {
                    // Write
                    writer.Write((short)_type);
                    // Strings are written with a length prefix. Neither the old name nor the old
                    // parent may be null here, because BinaryWriter rejects null strings. The
                    // constructors without an old parent leave it empty.
                    writer.Write(_oldname);

                    writer.Write(_oldparentid);
                }

                // The writer is disposed first so everything is flushed. ToArray still works on
                // the closed MemoryStream.
                return data.ToArray();
            }
        }

        /// <summary>
        /// Builds this instance from a block of bytes
        /// </summary>
        /// <param name="data"></param>
        public void Unpack(byte[] data)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(dataStream))
                {
                    // Fields are read in the order Pack writes them: type as a 16-bit value, then
                    // old name, then old parent. Processed is not part of the bytes, so it keeps
                    // its current value. Data that is too short throws EndOfStreamException.
                    _type = (ChangeType)reader.ReadInt16();
                    _oldname = reader.ReadString();
                    _oldparentid = reader.ReadString();
                }
            }
        }

        #endregion
    }
}
