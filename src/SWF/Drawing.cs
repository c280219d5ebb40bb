/*
 * Blends a raw ARGB pixel buffer onto a bitmap, one pixel at a time, with the source drawn over
 * what is there.
 */
using System;
using System.Drawing;
namespace SWF
{
	public class Drawing
	{
		/// <summary>
		/// ARGB の画素を (x, y) に重ねる。各画素のアルファは alpha / 255 倍。bitmap の外は捨てる
		/// </summary>
		public static void CopyImage( Bitmap bitmap, byte[] argb_data, int x, int y, int width, int height, int alpha )
		{
			// The bounds clip to the bitmap; for example, y = -3 starts at source row 3.
			for ( int i = Math.Max( 0, -y ); i < Math.Min( height, bitmap.Height - y ); i++ ) {
				for ( int j = Math.Max( 0, -x ); j < Math.Min( width, bitmap.Width - x ); j++ ) {
					// Each pixel takes four bytes in A, R, G, B order, in rows width pixels long.
					int k = 4 * ( i * width + j );
					int a = Math.Max( 0, Math.Min( 255, argb_data[k] * alpha / 255 ) );
					Color dst = bitmap.GetPixel( x + j, y + i );
					// With source A 255 and alpha 128, a = 128 and an opaque destination keeps
					// 127. Then out_a = 255 and each channel is (src * 128 + dst * 127) / 255.
					int dst_a = dst.A * ( 255 - a ) / 255;
					int out_a = a + dst_a;
					if ( out_a == 0 ) {
						continue;
					}
					bitmap.SetPixel( x + j, y + i, Color.FromArgb( out_a,
						( argb_data[k + 1] * a + dst.R * dst_a ) / out_a,
						( argb_data[k + 2] * a + dst.G * dst_a ) / out_a,
						( argb_data[k + 3] * a + dst.B * dst_a ) / out_a ) );
				}
			}
		}
	}
}
