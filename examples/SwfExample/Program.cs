/*
 * Reads an SWF file, inflating it first when the signature marks it compressed, and then walks its
 * tags in order. Every tag is registered in one ObjectSet and printed. Images are saved under
 * their id, and sound stream blocks are collected into one stream. PlaceObject2 tags wait in a
 * list until the next ShowFrame draws them onto a fresh bitmap, which is saved as a numbered PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using SWF;
namespace SwfExample
{
	/// <summary>
	/// SWF のタグを表示し、画像と音声を保存し、フレームごとに PNG を描く
	/// </summary>
	class Program
	{
		static void Main( string[] args )
		{
			if ( args.Length < 2 ) {
				Console.WriteLine( "usage: SwfExample.exe input.swf output_dir" );
				return;
			}
			Directory.CreateDirectory( args[1] );
			Stream file = File.OpenRead( args[0] );
			// The 8-byte header holds the signature, the version byte and the file length; in a
			// compressed file only the bytes after it are zlib data, so the header is read before
			// the inflater wraps the stream.
			byte[] header = new byte[8];
			file.Read( header, 0, 8 );
			if ( header[0] == 'C' ) {
				file = new InflaterInputStream( file );
			}
			MemoryStream stream = new MemoryStream();
			file.CopyTo( stream );
			file.Close();
			stream.Position = 0;

			SWFRect rect = new SWFRect();
			rect.Parse( stream );
			// The stage rectangle is in twips, twenty to a pixel, so 12800 twips across gives a
			// 640-pixel frame.
			int width = ( rect.x_max - rect.x_min ) / 20;
			int height = ( rect.y_max - rect.y_min ) / 20;
			// The frame rate is 8.8 fixed point, so a stored 6144 reads as 24.0 fps.
			double rate = StreamUtil.ReadUShort( stream ) / 256.0;
			int count = StreamUtil.ReadUShort( stream );
			Console.WriteLine( (char)header[0] + "WS version " + header[3] + ", " + width + "x" + height + ", " + rate + " fps, " + count + " frames" );

			ObjectSet object_set = new ObjectSet();
			List<TagsPlaceObject2> places = new List<TagsPlaceObject2>();
			MemoryStream sound = new MemoryStream();
			int frame = 0;
			Tags tag;
			while ( stream.Position < stream.Length && ( tag = Tags.MakeNewObject( stream ) ) != null ) {
				object_set.AddObject( tag );
				Console.WriteLine( tag.ToString() );
				string name = Path.Combine( args[1], tag.GetId().ToString() );
				switch ( tag.GetTag() ) {
				case Tags.ObjectType.DefineShape3:
					( (TagsDefineShape3)tag ).Attach( object_set );
					break;
				case Tags.ObjectType.DefineBitsJPEG2:
					tag.Save( name + ".jpg" );
					break;
				case Tags.ObjectType.DefineBitsLossLess2:
					tag.Save( name + ".bmp" );
					break;
				case Tags.ObjectType.SoundStreamBlock:
					tag.Save( sound );
					break;
				case Tags.ObjectType.PlaceObject2:
					places.Add( (TagsPlaceObject2)tag );
					break;
				case Tags.ObjectType.ShowFrame:
					Bitmap bitmap = new Bitmap( width, height );
					Graphics graphics = Graphics.FromImage( bitmap );
					foreach ( TagsPlaceObject2 place in places ) {
						place.Place( object_set, bitmap, graphics );
					}
					graphics.Dispose();
					// frame++ numbers the files frame0.png, frame1.png and so on.
					bitmap.Save( Path.Combine( args[1], "frame" + frame++ + ".png" ), ImageFormat.Png );
					bitmap.Dispose();
					// Clearing the list means each PNG shows only the objects placed since the
					// previous ShowFrame.
					places.Clear();
					break;
				}
			}
			// sound.mp3 is written only when at least one SoundStreamBlock was saved.
			if ( sound.Length > 0 ) {
				File.WriteAllBytes( Path.Combine( args[1], "sound.mp3" ), sound.ToArray() );
			}
		}
	}
}
