/*
 * Tests for the SWF reader and renderer, built on byte helpers that assemble a movie in memory. B
 * joins raw bytes, Bits packs bit fields, Tag wraps a body in a tag header, and Z deflates image
 * data. Render wraps the given tags in a header and a closing frame, then feeds them through
 * Tags.MakeNewObject into an ObjectSet. It attaches shapes to that set and redraws every placement
 * seen so far at each frame tag. The remaining tests drive the bit reader, the rectangle and tag
 * parsers and the pixel blender directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using SWF;
using Xunit;

namespace tests
{
	public class SwfTests
	{
		// bytes and byte[] joined
		static byte[] B( params object[] parts )
		{
			MemoryStream ms = new MemoryStream();
			foreach ( object p in parts ) {
				// Each non-array part is unboxed as int, so passing a boxed byte or any other type
				// throws InvalidCastException.
				if ( p is byte[] a ) ms.Write( a, 0, a.Length );
				else ms.WriteByte( (byte)(int)p );
			}
			return ms.ToArray();
		}

		// pairs (bit count, value), most significant bit first, padded to a byte
		static byte[] Bits( params int[] n_v )
		{
			List<object> ret = new List<object>();
			int acc = 0, n = 0;
			for ( int i = 0; i < n_v.Length; i += 2 ) {
				for ( int b = n_v[i] - 1; b >= 0; b-- ) {
					// Each value's bits go out from its highest, and a full byte is flushed after
					// every eighth bit; for example Bits(4, 0xA, 4, 0xB) gives the single byte
					// 0xAB.
					acc = acc << 1 | ( n_v[i + 1] >> b & 1 );
					if ( ++n == 8 ) { ret.Add( acc ); acc = n = 0; }
				}
			}
			// A partial last byte is shifted up and zero-padded: Bits(1, 1) gives 0x80.
			if ( n > 0 ) ret.Add( acc << ( 8 - n ) & 0xff );
			return B( ret.ToArray() );
		}

		// tag with the long (0x3f) length form
		static byte[] Tag( int code, params object[] parts )
		{
			byte[] body = B( parts );
			// The 16-bit header and 32-bit length come from BitConverter, so on the usual
			// platforms they are written little-endian, the order the parser reads.
			return B( BitConverter.GetBytes( (ushort)( code << 6 | 0x3f ) ), BitConverter.GetBytes( body.Length ), body );
		}

		static byte[] Z( params object[] parts )
		{
			byte[] data = B( parts );
			MemoryStream z = new MemoryStream();
			// The using block must close the deflater before ToArray, so that its last block and
			// trailer reach the stream.
			using ( DeflaterOutputStream d = new DeflaterOutputStream( z ) ) d.Write( data, 0, data.Length );
			return z.ToArray();
		}

		// an 8x8 SWF of these tags, a ShowFrame and the end tag; the last frame, drawn from every placement so far
		static Bitmap Render( params object[] tags )
		{
			// The rectangle runs 0 to 160 on both axes, which becomes 160 / 20 = 8 pixels in the
			// frame. The four bytes after it are skipped by the Seek below. The trailing 0x40, 0
			// is a short tag 1 of length 0, as SimpleTagReadsLongLength shows, and the tag 0 after
			// it ends the loop.
			MemoryStream s = new MemoryStream( B( Bits( 5, 15, 15, 0, 15, 160, 15, 0, 15, 160 ), 0, 12, 1, 0, B( tags ), 0x40, 0, 0, 0 ) );
			SWFRect rect = new SWFRect();
			rect.Parse( s );
			s.Seek( 4, SeekOrigin.Current );
			ObjectSet set = new ObjectSet();
			List<TagsPlaceObject2> places = new List<TagsPlaceObject2>();
			Bitmap frame = null;
			Tags t;
			while ( ( t = Tags.MakeNewObject( s ) ) != null ) {
				set.AddObject( t );
				if ( t is TagsDefineShape3 shape ) shape.Attach( set );
				if ( t is TagsPlaceObject2 place ) places.Add( place );
				if ( t is TagsShowFrame ) {
					frame = new Bitmap( rect.x_max / 20, rect.y_max / 20 );
					using ( Graphics g = Graphics.FromImage( frame ) )
						foreach ( TagsPlaceObject2 p in places ) p.Place( set, frame, g );
				}
			}
			// Every byte must be consumed, so a tag parser that reads too little or too much fails
			// here; frame.Width below throws if no frame was ever drawn.
			Assert.Equal( s.Length, s.Position );
			Assert.Equal( 8, frame.Width );
			return frame;
		}

		// 1x1 opaque blue, id 1
		static readonly byte[] blue_ = Tag( 36, 1, 0, 5, 1, 0, 1, 0, Z( 255, 0, 0, 255 ) );

		[Fact]
		public void FrameOfBuiltSwfShowsBothImages()
		{
			// A 4x4 blue bitmap is JPEG-encoded and embedded as its own image, so the frame mixes
			// a lossless image with a JPEG.
			Bitmap blue = new Bitmap( 4, 4 );
			using ( Graphics g = Graphics.FromImage( blue ) ) g.Clear( Color.Blue );
			MemoryStream jpeg = new MemoryStream();
			blue.Save( jpeg, ImageFormat.Jpeg );

			// the shape's colour transform halves alpha alone
			Bitmap frame = Render(
				Tag( 36, 1, 0, 5, 2, 0, 2, 0, Z( 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 0, 0, 0, 0 ) ),
				Tag( 32, 2, 0, Bits( 5, 15, 15, 0, 15, 40, 15, 0, 15, 40 ), 1, 0x41, 1, 0, Bits( 1, 0, 1, 0, 5, 0 ) ),
				Tag( 26, 0x0e, 1, 0, 2, 0, Bits( 1, 0, 1, 0, 5, 8, 8, 60, 8, 20 ), Bits( 1, 0, 1, 1, 4, 9, 9, 256, 9, 256, 9, 256, 9, 128 ) ),
				Tag( 21, 3, 0, jpeg.ToArray() ),
				Tag( 26, 0x06, 2, 0, 3, 0, Bits( 1, 0, 1, 0, 5, 8, 8, 0, 8, 80 ) ),
				Tag( 19, 0, 0, 0, 0, 7, 7 ) );

			Color red = frame.GetPixel( 3, 1 ), jpg = frame.GetPixel( 1, 5 );
			// Bounds are loose because halving alpha may round either way, and the lossy JPEG only
			// has to give a clearly blue, opaque pixel.
			Assert.InRange( red.A, 127, 129 );
			Assert.True( red.R > 250 && red.G < 5 && red.B < 5 );
			Assert.True( jpg.A == 255 && jpg.B > 200 && jpg.R < 60 );
			// A new Bitmap starts fully transparent, so alpha 0 at these points shows nothing was
			// drawn there.
			foreach ( Point p in new[] { new Point( 4, 2 ), new Point( 2, 1 ), new Point( 0, 3 ), new Point( 5, 1 ) } )
				Assert.Equal( 0, frame.GetPixel( p.X, p.Y ).A );
		}

		[Fact]
		public void PlacementWithoutMatrixDrawsAtOrigin()
		{
			// The single blue pixel must land exactly at 0,0.
			Assert.Equal( Color.Blue.ToArgb(), Render( blue_, Tag( 26, 0x02, 1, 0, 1, 0 ) ).GetPixel( 0, 0 ).ToArgb() );
		}

		[Fact]
		public void MoveOfAPlacedDepthIsRead()
		{
			// The only checks are Render's own: with an extra frame (0x40, 0) in between, the
			// following tag must still be parsed to its exact length and a frame drawn.
			Render( blue_, Tag( 26, 0x06, 1, 0, 1, 0, Bits( 1, 0, 1, 0, 5, 0 ) ), 0x40, 0, Tag( 26, 0x05, 1, 0, Bits( 1, 0, 1, 0, 5, 8, 8, 20, 8, 20 ) ) );
		}

		[Fact]
		public void NamedPlacementIsRead()
		{
			// Only Render's checks apply, so the placement's trailing bytes must be consumed
			// exactly.
			Render( blue_, Tag( 26, 0x26, 1, 0, 1, 0, Bits( 1, 0, 1, 0, 5, 0 ), 97, 0 ) );
		}

		[Fact]
		public void ColormappedLosslessTakesItsPalette()
		{
			// 2 RGBA colours (green, red), then 2x2 indices in rows padded to 4 bytes
			Bitmap frame = Render( Tag( 36, 1, 0, 3, 2, 0, 2, 0, 1, Z( 0, 255, 0, 255, 255, 0, 0, 255, 0, 1, 0, 0, 1, 0, 0, 0 ) ),
				Tag( 26, 0x06, 1, 0, 1, 0, Bits( 1, 0, 1, 0, 5, 0 ) ) );
			// Each row holds 2 indices plus 2 pad bytes: row 0 is 0, 1 and row 1 is 1, 0. So (0,0)
			// takes entry 0 (lime), and (1,0) and (0,1) take entry 1 (red).
			Assert.Equal( new[] { Color.Lime.ToArgb(), Color.Red.ToArgb(), Color.Red.ToArgb() },
				new[] { frame.GetPixel( 0, 0 ).ToArgb(), frame.GetPixel( 1, 0 ).ToArgb(), frame.GetPixel( 0, 1 ).ToArgb() } );
		}

		[Fact]
		public void GetBitReadsAcrossBytes()
		{
			MemoryStream s = new MemoryStream( new byte[] { 0xAB, 0xCD, 0xEF } );
			int pos = 0;
			uint bits = 0;
			// pos and bits carry the unread remainder between calls, so one read may span bytes.
			// 0xAB 0xCD gives 0xA and then 0xBCD, and 0xEF (1110 1111) then splits into 111 and
			// 01111.
			Assert.Equal( 0xAu, StreamUtil.GetBit( s, ref pos, ref bits, 4 ) );
			Assert.Equal( 0xBCDu, StreamUtil.GetBit( s, ref pos, ref bits, 12 ) );
			Assert.Equal( 7u, StreamUtil.GetBit( s, ref pos, ref bits, 3 ) );
			Assert.Equal( 0xFu, StreamUtil.GetBit( s, ref pos, ref bits, 5 ) );

			SWFRect rect = new SWFRect();
			// The 5-bit size of 13 sets the width of the four fields, and 8191, the largest 13-bit
			// value, comes back unchanged.
			rect.Parse( new MemoryStream( Bits( 5, 13, 13, 1, 13, 8191, 13, 300, 13, 4000 ) ) );
			Assert.Equal( new[] { 13, 1, 8191, 300, 4000 }, new[] { rect.size, rect.x_min, rect.x_max, rect.y_min, rect.y_max } );
		}

		[Fact]
		public void SimpleTagReadsLongLength()
		{
			MemoryStream s = new MemoryStream( B( Tag( 36, 9, 8, 7 ), 0x40, 0 ) );
			SimpleTag tag = new SimpleTag( s );
			Assert.Equal( 36, tag.tag );
			Assert.Equal( new byte[] { 9, 8, 7 }, tag.data );
			// The constructor leaves the stream right after the 3-byte body, so Parse reads the
			// short header 0x40, 0 that follows: tag 1, size 0.
			tag.Parse( s );
			Assert.Equal( 1, tag.tag );
			Assert.Equal( 0, tag.size );
		}

		[Fact]
		public void CopyImageBlendsAndClips()
		{
			Bitmap bitmap = new Bitmap( 3, 3 );
			using ( Graphics g = Graphics.FromImage( bitmap ) ) g.Clear( Color.Blue );
			// 2x2: opaque white, transparent, opaque red, half green
			byte[] argb = { 255, 255, 255, 255, 0, 9, 9, 9, 255, 255, 0, 0, 128, 0, 255, 0 };
			// Drawn at x 2, y -1 with opacity 128, only source pixel (0,1), opaque red, falls
			// inside, landing on (2,0); half red over blue gives R and B near 128.
			Drawing.CopyImage( bitmap, argb, 2, -1, 2, 2, 128 );
			Color c = bitmap.GetPixel( 2, 0 );
			Assert.Equal( 255, c.A );
			Assert.InRange( c.R, 127, 129 );
			Assert.InRange( c.B, 126, 128 );
			// At x -1, y 1 only the source's right column lands, on x 0. Its transparent pixel
			// leaves (0,1) blue, while its half green mixes with blue at (0,2).
			Drawing.CopyImage( bitmap, argb, -1, 1, 2, 2, 255 );
			Assert.Equal( Color.Blue.ToArgb(), bitmap.GetPixel( 0, 1 ).ToArgb() );
			c = bitmap.GetPixel( 0, 2 );
			Assert.True( c.A == 255 && c.G >= 127 && c.G <= 129 && c.B >= 126 && c.B <= 128 );
			int changed = 0;
			for ( int y = 0; y < 3; y++ )
				for ( int x = 0; x < 3; x++ )
					if ( bitmap.GetPixel( x, y ).ToArgb() != Color.Blue.ToArgb() ) changed++;
			// Clipped pixels must not wrap or spill elsewhere, so only (2,0) and (0,2) differ from
			// blue.
			Assert.Equal( 2, changed );
		}
	}
}
