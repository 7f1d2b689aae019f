using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace Gardalia.Objects
{
	/// <summary>
	/// Splits a transfer into chunks handed to parallel connections and records unfinished ranges
	/// so a transfer can resume.
	/// </summary>
	public class FileMap
	{
		internal const long CHUNK_SIZE = 0x80000;

		private long _filesize = 0;
		private long _position = 0;
		private long _currentsize = 0;
		private readonly long CHUNKLENGTH;
		private ArrayList RemainingChunks = new ArrayList();
		private Hashtable InProcessChunks = new Hashtable();

		/// <summary>
		/// Starts a new file map for a transfer of a file.
		/// </summary>
		/// <param name="filesize">The size of the file.</param>
		/// <param name="connections">The number of requested connections to the server.</param>
		public FileMap(long filesize, int connections)
		{
			// Each connection gets an equal share but never less than 512 KiB; for 10 MiB over 4
			// connections that is 2.5 MiB per chunk.
			CHUNKLENGTH = Math.Max(CHUNK_SIZE, filesize / connections);

			_position = 0;
			_currentsize = 0;
			_filesize = filesize;
		}

		/// <summary>
		/// Restarts an in-progress file map for a transfer of a file.
		/// </summary>
		/// <param name="data">The storage information for the file map.</param>
		/// <param name="filesize">The size of the file.</param>
		public FileMap(byte[] data, long filesize, double connections)
		{
			_filesize = filesize;

			LoadFileMap(data);

			// On resume only the bytes still missing are divided among connections.
			CHUNKLENGTH = (long)Math.Max(CHUNK_SIZE, (_filesize - _currentsize) / connections);
		}

		public long CurrentSize
		{
			get
			{
				return _currentsize;
			}
		}

		public long FileSize
		{
			get
			{
				return _filesize;
			}
		}

		public long Position
		{
			get
			{
				return _position;
			}
		}

		/// <summary>
		/// Returns offset and length for next chunk of data for download.
		/// </summary>
		/// <returns>Unique identifier for a chunk of data.</returns>
		public string GetNextChunk(out long offset, out long length)
		{
			offset = 0;
			length = 0;

			lock (RemainingChunks.SyncRoot)
			{
				// Returned or partly finished ranges are served before any new range past the
				// position.
				if (RemainingChunks.Count > 0)
				{
					MapNode node = (MapNode)RemainingChunks[0];
					RemainingChunks.RemoveAt(0);

					offset = node.Offset;
					length = node.Length;

					string id = Guid.NewGuid().ToString("N");
					InProcessChunks.Add(id, node);

					return id;
				}
				else if (_position < _filesize)
				{
					offset = _position;
					// The last chunk is cut to what remains; at 1,000 bytes left with a 512 KiB
					// chunk length it is 1,000.
					length = (_filesize - _position) <= CHUNKLENGTH ? (_filesize - _position) : CHUNKLENGTH;

					_position += length;

					MapNode node = new MapNode(offset, length);
					string id = Guid.NewGuid().ToString("N");
					InProcessChunks.Add(id, node);

					return id;
				}

				// An empty id means nothing is left to hand out.
				return "";
			}
		}

		/// <summary>
		/// Remove the specified guid from the list of active client chunks as it is completed.
		/// </summary>
		/// <param name="guid">The identifier for the chunk to remove.</param>
		public void FinaliseChunk(string guid)
		{
			if (InProcessChunks.ContainsKey(guid))
			{
				MapNode node = (MapNode)InProcessChunks[guid];
				InProcessChunks.Remove(guid);

				// Only completed chunks add to the progress count; in-process ones do not.
				_currentsize += node.Length;
			}
		}

		/// <summary>
		/// Advances a chunk as only a portion was downloaded.
		/// </summary>
		/// <param name="guid">The chunk to advance.</param>
		/// <param name="length">The amount of data downloaded.</param>
		public void AdvanceChunk(string guid, long length)
		{
			if (InProcessChunks.ContainsKey(guid))
			{
				MapNode node = (MapNode)InProcessChunks[guid];
				// The unfinished tail stays in process, so saving the map keeps only the bytes not
				// yet received.
				node.Length = node.Length - length;
				node.Offset = node.Offset + length;
				InProcessChunks[guid] = node;

				_currentsize += length;
			}
		}

		public byte[] SaveFileMap()
		{
			lock (RemainingChunks.SyncRoot)
			{
				lock (InProcessChunks.SyncRoot)
				{
					// In-process chunks are moved back to the remaining list so a resumed transfer
					// asks for them again.
					foreach (string id in InProcessChunks.Keys)
						RemainingChunks.Add(InProcessChunks[id]);

					InProcessChunks.Clear();
				}

				using (var ms = new MemoryStream())
				{
					using (var bw = new BinaryWriter(ms))
					{
						bw.Write(_position);
						bw.Write(RemainingChunks.Count);
						foreach (MapNode node in RemainingChunks)
						{
							bw.Write(node.Offset);
							bw.Write(node.Length);
						}

						bw.Close();
					}

					return ms.ToArray();
				}
			}
		}

		public void LoadFileMap(byte[] data)
		{
			using (var ms = new MemoryStream(data))
			{
				using (var br = new BinaryReader(ms))
				{
					_position = br.ReadInt64();
					// Progress starts at the position and each saved unfinished range is
					// subtracted from it, e.g. 3 MiB position with 1 MiB outstanding gives 2 MiB
					// done.
					_currentsize = _position;
					int count = br.ReadInt32();

					for (int i = 0; i < count; i++)
					{
						long offset = br.ReadInt64();
						long length = br.ReadInt64();

						RemainingChunks.Add(new MapNode(offset, length));
						_currentsize -= length;
					}
				}
			}
		}

		private struct MapNode
		{
			public long Offset;
			public long Length;

			public MapNode(long offset, long length)
			{
				Offset = offset;
				Length = length;
			}
		}
	}
}
