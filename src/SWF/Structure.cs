/*
 * Decodes bit-packed geometry and color records from a stream. Each Parse reads its fields through
 * StreamUtil.GetBit, passing a local bit cursor (pos) and carry (bits) by reference. Because that
 * state starts fresh in every Parse call, each record begins on a byte boundary, and unread bits
 * of its last byte are dropped when the call returns. Field widths come from counts read earlier
 * in the same record, so the reads must stay in this order.
 */
using System.IO;
namespace SWF
{
	/// <summary>
	/// Bounding box whose four coordinates share one bit width, which is stored in the record
	/// itself.
	/// </summary>
	public struct SWFRect
	{
		public int size;
		public int x_min;
		public int x_max;
		public int y_min;
		public int y_max;
		public void Parse( Stream stream )
		{
			uint bits;

			bits = (uint) stream.ReadByte();
			// The top five bits of the first byte give the width of each coordinate, from 0 to 31;
			// e.g. a first byte of 0x78 gives size 15.
			size = (int)(bits >> 3) & ((1<<5)-1);
			int pos = 3;
			// The remaining low three bits already belong to x_min, so they are handed on to
			// GetBit through bits, with pos set to 3.
			bits &= 0x7;

			x_min = (int)StreamUtil.GetBit( stream, ref pos, ref bits, size );
			x_max = (int)StreamUtil.GetBit( stream, ref pos, ref bits, size );
			y_min = (int)StreamUtil.GetBit( stream, ref pos, ref bits, size );
			y_max = (int)StreamUtil.GetBit( stream, ref pos, ref bits, size );
		}
	}
	/// <summary>
	/// Transform for a placed object; the scale fields default to 0x100 and the rest to zero, so
	/// any part absent from the stream keeps its default.
	/// </summary>
	public class SWFMatrix
	{
		public short scale_x = 0x100;
		public short scale_y = 0x100;
		public short rotate_skew0;
		public short rotate_skew1;
		public short translate_x;
		public short translate_y;

		public void Parse( Stream stream )
		{
			uint bits = 0;
			int pos = 0;
			// Scale and rotate/skew are each optional behind a one-bit flag, and each is followed
			// by a five-bit width shared by its pair.
			byte has_scale = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 1 );
			if ( has_scale != 0 ) {
				byte nscale_bits = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 5 );
				scale_x = (short)StreamUtil.GetBit( stream, ref pos, ref bits, nscale_bits );
				scale_y = (short)StreamUtil.GetBit( stream, ref pos, ref bits, nscale_bits );
			}
			byte has_rotate_skew = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 1 );
			if ( has_rotate_skew != 0 ) {
				byte nscale_bits = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 5 );
				rotate_skew0 = (short)StreamUtil.GetBit( stream, ref pos, ref bits, nscale_bits );
				rotate_skew1 = (short)StreamUtil.GetBit( stream, ref pos, ref bits, nscale_bits );
			}
			// Translation has no presence flag and is always read; its five-bit width comes right
			// after the optional parts.
			int ntranslate_bits = (int)StreamUtil.GetBit( stream, ref pos, ref bits, 5 );
			translate_x = (short)StreamUtil.GetBit( stream, ref pos, ref bits, ntranslate_bits );
			translate_y = (short)StreamUtil.GetBit( stream, ref pos, ref bits, ntranslate_bits );
		}
		public override string ToString()
		{
			return "(" + scale_x + ", " + scale_y + ", " + rotate_skew0 + ", " + rotate_skew1 + ", " + 
								translate_x + ", " + translate_y +")";
		}


	}
	/// <summary>
	/// Color transform whose multiply and add terms are each optional and share the four-bit width
	/// color_bits.
	/// </summary>
	public class SWFColorTransform
	{
		public bool color_has_add;
		public bool color_has_mult;
		public byte color_bits;
		public short color_red_mult;
		public short color_green_mult;
		public short color_blue_mult;
		public short color_alpha_mult;
		public short color_red_add;
		public short color_green_add;
		public short color_blue_add;
		public short color_alpha_add;

		/// <summary>
		/// Returns 255 when no multiply terms were parsed, so a transform without them yields full
		/// strength to callers.
		/// </summary>
		public short GetColorRedMult()
		{
			return color_has_mult?color_red_mult:(short)255;
		}
		public short GetColorGreenMult()
		{
			return color_has_mult?color_green_mult:(short)255;
		}
		public short GetColorBlueMult()
		{
			return color_has_mult?color_blue_mult:(short)255;
		}
		public short GetColorAlphaMult()
		{
			return color_has_mult?color_alpha_mult:(short)255;
		}

		public void Parse( Stream stream, bool is_place_object2 )
		{
			uint bits = 0;
			int pos = 0;
			byte has_add = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 1 );
			color_has_add = has_add != 0;
			byte has_mult = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 1 );
			color_has_mult = has_mult != 0;
			color_bits = (byte)StreamUtil.GetBit( stream, ref pos, ref bits, 4 );

			// Multiply terms come before add terms in the bit stream, even though the add flag is
			// read first.
			if ( color_has_mult ) {
				color_red_mult = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				color_green_mult = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				color_blue_mult = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				// Alpha terms are present only when is_place_object2 is set; otherwise the alpha
				// fields stay 0, and ToString still prints them.
				if ( is_place_object2 ) {
					color_alpha_mult = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				}
			}
			if ( color_has_add ) {
				color_red_add = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				color_green_add = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				color_blue_add = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				if ( is_place_object2 ) {
					color_alpha_add = (short)StreamUtil.GetBit( stream, ref pos, ref bits, color_bits );
				}
			}
		}
		public override string ToString()
		{
			string ret = "[";
			if ( color_has_add ) {
				ret += "add, " + color_red_add + ", " + color_green_add + ", " + color_blue_add + ", " + color_alpha_add;
			}
			if ( color_has_mult ) {
				if ( color_has_add ) {
					ret += ", ";
				}

				ret += "mult, " + color_red_mult + ", " + color_green_mult + ", " + color_blue_mult+ ", " + color_alpha_mult;
			}
			ret += "]";
			return ret;
		}

	}
	/// <summary>
	/// Holds the shape's styles and passes parsing and the fill-style lookup through to SWFStyles.
	/// </summary>
	public class SWFShapeWithStyle
	{
		SWFStyles styles = new SWFStyles();
		public void Parse( Stream stream )
		{
			styles.Parse( stream );
		}
		public SWFFillStyle GetFillStyle()
		{
			return styles.GetFillStyle();
		}
	}
}
