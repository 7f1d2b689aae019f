/*
 * Extends the base message with an acknowledge flag and serializes it as the base message's packed
 * bytes followed by exactly one trailing boolean byte. Unpacking reverses this by treating every
 * byte except the last as base data and the last byte as the flag.
 */
using Gardalia.Communications;
using Gardalia.Interfaces;

namespace Gardalia.IPC
{
	public class IPCMessage : Message, ITransmittable
	{
		
		public bool Acknowledge { get { return _acknowledge; } }
		private bool _acknowledge = false;
		
		public IPCMessage(MessageCode code, bool acknowledge, params ITransmittable[] data) : base (code, data)
		{
			_acknowledge = acknowledge;
		}
		
		public IPCMessage(MessageCode code, bool acknowledge, byte[][] data) : base (code, data)
		{
			_acknowledge = acknowledge;
		}
		
		public IPCMessage(MessageCode code, bool acknowledge) : base (code)
		{
			_acknowledge = acknowledge;
		}
		
		public IPCMessage(MessageCode code) : base (code)
		{
			_acknowledge = false;
		}
		
		/// <summary>
		/// The Success code is only a starting value; Unpack then replaces the base fields from the
		/// bytes.
		/// </summary>
		public IPCMessage(byte[] data) : base (MessageCode.Success)
		{
			this.Unpack (data);
		}
		
		public byte[] Pack ()
		{
			using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
			{
				using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(buffer))
				{
					writer.Write (base.Pack ());
					writer.Write (_acknowledge);
				}
				
				return buffer.ToArray ();
			}
		}
		
		/// <summary>
		/// Declared with new, so a call through a Message-typed reference runs the base Unpack and
		/// ignores the flag byte.
		/// </summary>
		public new void Unpack (byte[] data)
		{
			// Empty input leaves the constructor defaults in place: code Success and acknowledge
			// false.
			if (data.Length == 0) return;
			
			using (System.IO.MemoryStream buffer = new System.IO.MemoryStream(data))
			{
				using (System.IO.BinaryReader reader = new System.IO.BinaryReader(buffer))
				{
					// Length minus one skips the flag byte, so a 1-byte input gives the base an
					// empty array and uses that byte as the flag.
					byte[] baseData = reader.ReadBytes((int)buffer.Length - 1);
					base.Unpack (baseData);
					
					_acknowledge = reader.ReadBoolean ();
				}
			}
		}
	}
}
