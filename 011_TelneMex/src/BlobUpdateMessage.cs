/*
 * Builds one outgoing byte message. The constructor writes a header: a fixed leading byte, the
 * object id, the blob index and the size of each update. Each AddUpdate call then appends an index
 * and its data, and Send passes on everything written so far.
 */
using System;

namespace TelneMex
{
	public class BlobUpdateMessage
	{
		int updateSize;
		NetworkWriter _writer = new NetworkWriter();

		public BlobUpdateMessage(uint objectId, byte blobIndex, int _updateSize)
		{
			updateSize = _updateSize;
			_writer.WriteByte(22);
			_writer.WriteObjectId(objectId);
			_writer.WriteByte(blobIndex);
			_writer.WriteUInt((uint)this.updateSize);
		}

		public void AddUpdate(uint index, ReadOnlySpan<byte> data)
		{
			// Every update must have exactly the size written in the header, because each entry
			// carries no length of its own.
			if (data.Length != updateSize)
			{
				throw new ArgumentException("Data length does not match the expected size.");
			}
			_writer.WriteUInt(index);
			_writer.WriteByteSpan(data);
		}

		/// <summary>
		/// Send this message to the specified connection.
		/// </summary>
		/// <param name="connection"></param>
		public void Send(INetworkSender connection)
		{
			connection.SendRaw(_writer.ToArray());
		}
	}
}
