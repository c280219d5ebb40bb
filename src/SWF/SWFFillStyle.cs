/*
 * Reads one SWF fill style record. It skips over solid and gradient data and keeps only the type
 * and, for bitmap fills, the referenced bitmap ID.
 */
using System.IO;
namespace SWF
{
	public class SWFFillStyle
	{
		int type_;
		ushort bitmap_ref_;
		public void Parse( Stream stream )
		{
			type_ = stream.ReadByte();
			if ( type_ == 0x00 ) {
				stream.Read( new byte[4], 0, 4 );	// RGBA
			}
			else if ( IsBitmap() ) {
				bitmap_ref_ = StreamUtil.ReadUShort( stream );
				new SWFMatrix().Parse( stream );
			}
			else {
				// グラデーション: matrix, 個数, (ratio + RGBA) * 個数, focal なら FIXED8
				new SWFMatrix().Parse( stream );
				// Only the low four bits of this byte hold the gradient count.
				int count = stream.ReadByte() & 0x0f;
				stream.Read( new byte[5 * count], 0, 5 * count );
				if ( type_ == 0x13 ) {
					StreamUtil.ReadUShort( stream );
				}
			}
		}
		public bool IsBitmap()
		{
			return type_ >= 0x40 && type_ <= 0x43;
		}
		public int GetBitmapRef()
		{
			return bitmap_ref_;
		}
	}
}
