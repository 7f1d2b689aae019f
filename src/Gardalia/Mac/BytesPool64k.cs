/*
 * Pools byte arrays by their size rounded up to a multiple of 65536, using one lock shared by
 * every call. DequeueBytes reuses the most recently returned array filed under that rounded size,
 * or allocates a new one. EnqueueBytes files an array under the rounded value of its own length.
 */
using System.Collections.Generic;

namespace Gardalia.Mac
{
	public static class BytesPool64k
	{
		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
		public static int AlignedSize(int size)
		{
			int v = 0;
			// Any remainder below 65536 adds one block, e.g. 70000 gives (1 + 1) * 65536 = 131072,
			// 65536 stays 65536, and 0 gives 0.
			if ((size & (65536 - 1)) != 0)
				v = 1;
			return (v + ((size) >> 16)) * ((int)65536);
		}
		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
		public static void EnqueueBytes(byte[] bytes)
		{
			if (bytes == null) return;
			lock (__BytesPool)
			{
				// Files the array under the rounded size of its actual length.
				__BytesList(bytes.Length).AddLast(bytes);
			}
		}
		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
		public static byte[] DequeueBytes(int size)
		{
			byte[] bytes = null;
			lock (__BytesPool)
			{
				LinkedList<byte[]> list = __BytesList(size);
				if (list.Count > 0)
				{
					// Takes from the tail, so the last array returned is handed out first.
					bytes = list.Last.Value;
					list.RemoveLast();
				}
				else
				{
					// New arrays get the rounded length, e.g. a request for 1 byte allocates
					// 65536.
					bytes = new byte[AlignedSize(size)];
				}
				return bytes;
			}
		}
		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
		private static LinkedList<byte[]> __BytesList(int size)

		{

			LinkedList<byte[]> list = null;
			int k = AlignedSize(size);
			// Lists are created on first lookup, so even a dequeue that allocates leaves an empty
			// list for that size.
			if (!__BytesPool.TryGetValue(k, out list))
			{
				__BytesPool[k] = list = new LinkedList<byte[]>();
			}
			return list;
		}
		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
		private static Dictionary<int, LinkedList<byte[]>> __BytesPool = new Dictionary<int, LinkedList<byte[]>>();
		//----------------------------------------------------------------------
	}
}
