/*
 * Reads the fill style array of a shape and hands out its first entry.
 */
using System.IO;
using System.Collections.Generic;
namespace SWF
{
	public class SWFStyles
	{
		List<SWFFillStyle> fill_styles_ = new List<SWFFillStyle>();
		public void Parse( Stream stream )
		{
			int count = stream.ReadByte();
			// A count byte of 0xff means the real count follows as a 16-bit little-endian value.
			if ( count == 0xff ) {
				count = StreamUtil.ReadUShort( stream );
			}
			for ( int i = 0; i < count; i++ ) {
				SWFFillStyle fill_style = new SWFFillStyle();
				fill_style.Parse( stream );
				fill_styles_.Add( fill_style );
			}
		}
		public SWFFillStyle GetFillStyle()
		{
			// 塗りのない図形は単色扱い
			return fill_styles_.Count > 0 ? fill_styles_[0] : new SWFFillStyle();
		}
	}
}
