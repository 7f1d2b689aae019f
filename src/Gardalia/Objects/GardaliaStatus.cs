using System;
using System.Linq;
using Gardalia.Interfaces;
using System.IO;

namespace Gardalia.Objects
{
    /// <summary>
    /// Packed form is 17 bytes: five booleans of one byte each, then three 4-byte ints, in the
    /// order the properties are declared.
    /// </summary>
    public class GardaliaStatus : ITransmittable
    {
        /// <summary>
        /// Boolean indicating if we are syncing up to the cloud!
        /// </summary>
        public bool SyncingUp { get; private set; }

        /// <summary>
        /// Boolean indicating if we are syncing down from the cloud
        /// </summary>
        public bool SyncingDown { get; private set; }

        /// <summary>
        /// Boolean indicating whether we are online
        /// </summary>
        public bool Online { get; private set; }

        /// <summary>
        /// Boolean indicating whether an integrity check is required (if not, one is being done)
        /// </summary>
        public bool IntegrityCheckRequired { get; private set; }

        /// <summary>
        /// Boolean indicating whether an update is available
        /// </summary>
        public bool UpdateAvailable { get; private set; }

        /// <summary>
        /// The number of uploads from our main file system
        /// </summary>
        public int Uploads { get; private set; }

        /// <summary>
        /// The number of downloads from our main file system
        /// </summary>
        public int Downloads { get; private set; }

        /// <summary>
        /// The number of uploads from our backup file system
        /// </summary>
        public int BackupUploads { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="syncingup">Boolean indicating if we are syncing up to the cloud!</param>
        /// <param name="syncingdown">Boolean indicating if we are syncing down from the cloud</param>
        /// <param name="online">Boolean indicating whether we are online</param>
        /// <param name="integritycheckrequired">Boolean indicating whether an integrity check is required (if not, one is being done)</param>
        /// <param name="updateavailable">Boolean indicating whether an update is available</param>
        /// <param name="uploads">The number of uploads from our main file system</param>
        /// <param name="downloads">The number of downloads from our main file system</param>
        /// <param name="backupuploads">The number of uploads from our backup file system</param>
        public GardaliaStatus(bool syncingup, bool syncingdown, bool online, bool integritycheckrequired, bool updateavailable, int uploads, int downloads, int backupuploads)
        {
            SyncingUp = syncingup;
            SyncingDown = syncingdown;
            Online = online;
            IntegrityCheckRequired = integritycheckrequired;
            UpdateAvailable = updateavailable;
            Uploads = uploads;
            Downloads = downloads;
            BackupUploads = backupuploads;
        }

        /// <summary>
        /// Constructor from packed data
        /// </summary>
        /// <param name="data">Packed data</param>
        public GardaliaStatus(byte[] data)
        {
            Unpack(data);
        }

        #region ITransmittable implementation

        /// <summary>
        /// Pack and Unpack must keep the same field order and types. Reordering, adding or removing
        /// a field here without changing Unpack the same way makes every later field read from the
        /// wrong offset. Both sides must also run the same version of this class, since the format
        /// carries no version marker.
        /// </summary>
        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(SyncingUp);
                writer.Write(SyncingDown);
                writer.Write(Online);
                writer.Write(IntegrityCheckRequired);
                writer.Write(UpdateAvailable);
                writer.Write(Uploads);
                writer.Write(Downloads);
                writer.Write(BackupUploads);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Input shorter than 17 bytes throws EndOfStreamException partway through, leaving the
        /// fields read so far already overwritten. Extra trailing bytes are ignored. Any nonzero
        /// byte reads as true for the boolean fields.
        /// </summary>
        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                SyncingUp = reader.ReadBoolean();
                SyncingDown = reader.ReadBoolean();
                Online = reader.ReadBoolean();
                IntegrityCheckRequired = reader.ReadBoolean();
                UpdateAvailable = reader.ReadBoolean();
                Uploads = reader.ReadInt32();
                Downloads = reader.ReadInt32();
                BackupUploads = reader.ReadInt32();
            }
        }

        #endregion
    }
}
