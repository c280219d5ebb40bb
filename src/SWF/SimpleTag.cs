/*
 * Reads one tag record, header then payload, from a stream as soon as it is constructed.
 */
using System.IO;
namespace SWF
{
	public class SimpleTag
	{
		public int size;
		public int tag;
		public byte[] data;
		public SimpleTag( Stream stream )
		{
			Parse( stream );		
		}
		public void Parse( Stream stream )
		{
			ushort t = StreamUtil.ReadUShort( stream );
			tag = t >> 6;
			size = t & 0x3f;
			// A short length of 0x3f signals that a 32-bit length follows.
			if ( size == 0x3f ) {
				size = (int)StreamUtil.ReadUInt( stream );
			}
			data = new byte[size];
			stream.Read( data, 0, size );

		}
	}
}
