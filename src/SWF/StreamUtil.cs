/*
 * Reads and writes little-endian 16-bit and 32-bit integers on a stream, and reads bit fields most
 * significant bit first.
 */
using System.IO;
namespace SWF
{
	public class StreamUtil
	{
		public static ushort ReadUShort( Stream stream )
		{
			int low = stream.ReadByte();
			return (ushort)( low | ( stream.ReadByte() << 8 ) );
		}
		public static uint ReadUInt( Stream stream )
		{
			uint low = ReadUShort( stream );
			return low | ( (uint)ReadUShort( stream ) << 16 );
		}
		public static void WriteUShort( Stream stream, ushort value )
		{
			stream.WriteByte( (byte)value );
			stream.WriteByte( (byte)( value >> 8 ) );
		}
		public static void WriteUInt( Stream stream, uint value )
		{
			WriteUShort( stream, (ushort)value );
			WriteUShort( stream, (ushort)( value >> 16 ) );
		}
		/// <summary>
		/// count ビットを上位から読む。bits は読みかけのバイト、pos はその下位の未読ビット数
		/// </summary>
		public static uint GetBit( Stream stream, ref int pos, ref uint bits, int count )
		{
			uint ret = 0;
			for ( int i = 0; i < count; i++ ) {
				// Example: with pos 0, count 3 and next byte 0xA5 (10100101), it reads bits 1, 0
				// and 1, returns 5 and leaves pos at 5 for the next call.
				if ( pos == 0 ) {
					bits = (uint)stream.ReadByte();
					pos = 8;
				}
				pos--;
				ret = ( ret << 1 ) | ( ( bits >> pos ) & 1 );
			}
			return ret;
		}
	}
}
