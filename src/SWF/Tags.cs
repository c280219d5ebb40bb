/*
 * Reads tags from a stream into typed objects and draws the image-bearing ones onto a picture.
 * Tags.MakeNewObject reads each tag header, chooses a subclass by tag code and passes the stream
 * to that subclass's constructor to read the payload; codes it does not handle are kept as raw
 * bytes. Loaded tags go into an ObjectSet, where they are found by character id.
 * TagsDefineShape3.Attach has to run once its referenced bitmap tag is in the set.
 * TagsPlaceObject2.Place then looks up its referenced id and draws a JPEG, a lossless bitmap or a
 * shape at the matrix translation divided by 20, with alpha taken from the color transform.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;
namespace SWF
{
	/// <summary>
	/// Tags are searched linearly by id, so with duplicate ids the first one added wins; tags that
	/// never set an id report 0.
	/// </summary>
	public class ObjectSet
	{
		List<Tags> tag_set_ = new List<Tags>();
		public void AddObject( Tags tags )
		{
			tag_set_.Add( tags );
		}
		public Tags GetTag( int id )
		{
			for ( int i = 0; i < tag_set_.Count; i++ ) {
				if ( tag_set_[i].GetId() == id ) {
					return tag_set_[i];
				}
			}

			// Null means no added tag has this id; TagsPlaceObject2.Place returns early on it, and
			// Attach stores it so that the shape later draws nothing.
			return null;
		}

	}
	public abstract class Tags
	{
		/// <summary>
		/// タグの種類 オブジェクトタグとコントロールタグがある
		/// </summary>
		public enum ObjectType
		{
			ShowFrame	= 1,
			DefineBitsJPEG	= 6,
			SoundStreamHead	= 18,
			SoundStreamBlock	= 19,
			DefineBitsJPEG2	= 21,
			DefineUnknown	= 100,
			PlaceObject2		= 26,
			DefineShape3	= 32,
			DefineBitsLossLess2 	= 36
		}
		/// <summary>
		/// タグごとに処理
		/// </summary>
		/// <param name="stream"></param>
		public static Tags MakeNewObject( Stream stream )
		{
			// The header packs the tag code in its upper ten bits and a short length in its lower
			// six; e.g. 0x0682 gives code 26 (PlaceObject2) and length 2.
			ushort t = StreamUtil.ReadUShort( stream );
			if ( t == 0 ) {
				// 現状では終了タグのみがタグ0
				return null;
			}
			byte tag = (byte)( t >> 6 );
			int size =t & 0x3f;
			// Lengths of 63 or more are stored as 0x3f followed by a 32-bit length.
			if ( size == 0x3f ) {
				size = (int)StreamUtil.ReadUInt( stream );
			}

			Tags ret = null;
			// Each constructor receives the stream positioned at the payload; TagsShowFrame reads
			// nothing, so its payload is expected to be empty.
			switch( (ObjectType)tag ) {
			case ObjectType.ShowFrame:
				ret = new TagsShowFrame();
				break;
			case ObjectType.DefineBitsJPEG2:
				ret = new TagsDefineBitsJPEG2( stream, size );
				break;
			case ObjectType.SoundStreamBlock:
				ret = new TagsSoundStreamBlock( stream, size );
				break;
			case ObjectType.DefineBitsLossLess2:
				ret = new TagsDefineBitsLossLess2( stream, size );
				break;
			case ObjectType.PlaceObject2:
				ret = new TagsPlaceObject2( stream, size );
				break;
			case ObjectType.DefineShape3:
				ret = new TagsDefineShape3( stream, size );
				break;
			default:
				ret = new TagsUnknown( stream, size );
				break;
			}
			// Set only after construction, so constructors cannot rely on tag_.
			ret.tag_ = (ObjectType)tag;

			return ret;
		}
		protected ObjectType tag_;
		protected int size_;
		public ObjectType GetTag()
		{
			return tag_;
		}
		public int GetId()
		{
			return id_;
		}
		/// <summary>
		/// Character id read by the defining tags; it stays 0 for the other tag types.
		/// </summary>
		protected ushort id_;
		public abstract void Save( string filename );
		public abstract void Save( Stream fs );
		public override string ToString()
		{
			return tag_.ToString() + ", " + size_.ToString();
		}
	}

	/// <summary>
	/// ShowFrame を処理するタグの概要の説明です。
	/// </summary>
	public class TagsShowFrame : Tags
	{

		public override void Save( string filename )
		{
		}
		public override void Save( Stream fs )
		{
		}

	}
	/// <summary>
	/// DefineBitsJPEG2 を処理するタグの概要の説明です。
	/// </summary>
	public class TagsDefineBitsJPEG2 : Tags
	{
		/// <summary>
		/// Image bytes after the two-byte id, kept whole so that Save and GetImage use them
		/// unchanged.
		/// </summary>
		byte[] data_;
		public TagsDefineBitsJPEG2( Stream stream, int size )
		{
			id_ = StreamUtil.ReadUShort( stream );
			data_ = new byte[size - 2];
			stream.Read( data_, 0, size-2 );
			size_ = size-2;
		}
		/// <summary>
		/// Draws the decoded image with its top-left at (x, y). An alpha of 255 or more draws it
		/// directly, while lower values scale only the alpha channel through the color matrix; e.g.
		/// 128 gives 128/255 ≈ 0.50 opacity.
		/// </summary>
		public void Place( Graphics graphics, int x, int y, int alpha )
		{
			using ( Bitmap image = GetImage() ) {
				if ( alpha >= 255 ) {
					graphics.DrawImage( image, x, y );
				}
				else {
					ColorMatrix cm = new ColorMatrix();
					cm.Matrix00=1.0f;
					cm.Matrix11=1.0f;
					cm.Matrix22=1.0f;
					cm.Matrix33=alpha / 255.0f;
					cm.Matrix44=1.0f;

					using ( ImageAttributes ia = new ImageAttributes() ) {
						ia.SetColorMatrix( cm );
						graphics.DrawImage( image, new Rectangle(x,y,image.Width,image.Height), 0,0,image.Width, image.Height, GraphicsUnit.Pixel, ia );
					}
				}
			}

		}
		public override void Save( string filename )
		{
			using ( FileStream fs = new FileStream( filename, FileMode.Create, FileAccess.Write ) ) {
				Save(fs);
			}
		}
		public override void Save( Stream fs )
		{
			fs.Write( data_, 0, data_.Length );
		}
		public Bitmap GetImage()
		{
			// The MemoryStream is not disposed here because a Bitmap built from a stream needs
			// that stream to stay open for its lifetime.
			MemoryStream ms = new MemoryStream( data_ );
			return new Bitmap( ms );
		}
	}
	/// <summary>
	/// DefineShape3 を処理するタグの概要の説明です
	/// </summary>
	public class TagsDefineShape3 : Tags
	{
		byte[] data_;
		SWFRect rect_;
		SWFShapeWithStyle shape_with_style_;
		/// <summary>
		/// Bitmap tag referenced by this shape's fill style; it is set by Attach and stays null
		/// until then or when no tag matches.
		/// </summary>
		Tags attached_object_;
		/// <summary>
		/// Reads the id, buffers the rest of the payload and parses the bounds and styles from that
		/// copy.
		/// </summary>
		public TagsDefineShape3( System.IO.Stream stream, int size )
		{
			id_ = StreamUtil.ReadUShort( stream );
			data_ = new byte[size - 2];
			stream.Read( data_, 0, size-2 );
			size_ = size-2;
			MemoryStream ms = new MemoryStream( data_ );
			Parse( ms );
		}
		/// <summary>
		/// Needs the referenced bitmap tag to be in object_set already; otherwise attached_object_
		/// stays null and Place draws nothing.
		/// </summary>
		public void Attach( ObjectSet object_set )
		{
			if ( shape_with_style_ != null ) {
				SWFFillStyle fs = shape_with_style_.GetFillStyle();
				if ( fs.IsBitmap() ) {
					int ref_no = fs.GetBitmapRef();
					attached_object_ = object_set.GetTag( ref_no );
				}
			}
		}
		public void Parse( System.IO.Stream stream )
		{
			rect_ = new SWFRect();
			rect_.Parse( stream );
			shape_with_style_ = new SWFShapeWithStyle();
			shape_with_style_.Parse( stream );
		}
		/// <summary>
		/// Draws only the attached bitmap, at the translation divided by 20 with integer
		/// truncation; e.g. translate 200,400 lands at pixel 10,20, and -30 gives -1.
		/// </summary>
		public void Place( Bitmap bitmap, Graphics graphics, SWFMatrix matrix, SWFColorTransform color_trans )
		{
			if ( attached_object_ != null ) {
				if ( attached_object_.GetTag() == Tags.ObjectType.DefineBitsJPEG2 ) {
					TagsDefineBitsJPEG2 tag = (TagsDefineBitsJPEG2) attached_object_;
					tag.Place( 	graphics,
						matrix.translate_x/20,
						matrix.translate_y/20,
						color_trans==null?255:color_trans.GetColorAlphaMult() );
				}
				if ( attached_object_.GetTag() == Tags.ObjectType.DefineBitsLossLess2 ) {
					TagsDefineBitsLossLess2 tag = (TagsDefineBitsLossLess2) attached_object_;
					tag.Place( 
						bitmap,
						graphics,
						matrix.translate_x/20,
						matrix.translate_y/20,
						color_trans==null?255:color_trans.GetColorAlphaMult() );
				}
			}


		}
		public override void Save( string filename )
		{
		}
		public override void Save( Stream fs )
		{
		}
	}
	/// <summary>
	/// DefineBitsLossLess2 を処理するタグの概要の説明です
	/// </summary>
	public class TagsDefineBitsLossLess2 : Tags
	{
		/// <summary>
		/// Format byte; only format 3 is converted below, and other formats keep the inflated bytes
		/// unchanged.
		/// </summary>
		byte format_;
		ushort width_;
		ushort height_;
		byte[] data_;
		/// <summary>
		/// Reads a fixed header, plus a palette-size byte when the format is 3, then inflates the
		/// zlib payload and, for format 3, expands the palette indices to four bytes per pixel.
		/// </summary>
		public TagsDefineBitsLossLess2( System.IO.Stream stream, int size )
		{
			id_ = StreamUtil.ReadUShort( stream );
			format_ = (byte) stream.ReadByte();
			width_ = StreamUtil.ReadUShort( stream );
			height_ = StreamUtil.ReadUShort( stream );
			int colors = format_ == 3 ? stream.ReadByte() + 1 : 0;	// 8bit カラーマップ形式はパレット数を持つ
			// head counts the id (2), format (1), width (2) and height (2) bytes plus the optional
			// palette-size byte, so size-head is the compressed length.
			int head = format_ == 3 ? 8 : 7;

			byte[ ] buf = new byte[size - head];  // 6+1 (+1)
			stream.Read( buf, 0, size-head );
			size_ = size-head;
			MemoryStream ms = new MemoryStream( buf );
			InflaterInputStream fis = new InflaterInputStream( ms );
			{
				byte[] decompressed = new byte[1024];
				int decompressed_size;
				MemoryStream buffer = new MemoryStream();
				// Reads the inflated output in 1 KB chunks until Read returns 0, because the
				// decompressed length is not stored in the tag.
				while( (decompressed_size=fis.Read( decompressed, 0, decompressed.Length )) > 0 ) {
					buffer.Write( decompressed, 0, decompressed_size );
				}
				data_ = new byte[buffer.Length];
				buffer.Seek( 0, SeekOrigin.Begin );
				buffer.Read( data_, 0, data_.Length );
				buffer.Close();
			}

			fis.Close();
			ms.Close();
			if ( format_ == 3 ) {
				// RGBA のパレットと 4 バイト境界に揃えた行のインデックスを ARGB に直す
				byte[] argb = new byte[4 * width_ * height_];
				// Index rows are padded to a multiple of four bytes; e.g. width 5 gives a pitch of
				// 8.
				int pitch = ( width_ + 3 ) & ~3;
				for ( int i = 0; i < width_ * height_; i++ ) {
					// Indices start after a palette of 4*colors bytes; pixel i sits at row
					// i/width_ and column i%width_, and its index times 4 locates the palette
					// entry.
					int c = 4 * data_[4 * colors + pitch * ( i / width_ ) + i % width_];
					argb[4 * i] = data_[c + 3];
					argb[4 * i + 1] = data_[c];
					argb[4 * i + 2] = data_[c + 1];
					argb[4 * i + 3] = data_[c + 2];
				}
				data_ = argb;
			}
		}
		/// <summary>
		/// Hands the converted pixel bytes and the position to Drawing.CopyImage, which decides how
		/// alpha is applied.
		/// </summary>
		public void Place( Bitmap bitmap, Graphics graphics, int x, int y, int alpha )
		{
			Drawing.CopyImage( bitmap, data_, x, y, width_, height_, alpha );
		}
		public override void Save( string filename )
		{
			using ( FileStream fs = new FileStream( filename, FileMode.Create, FileAccess.Write ) ) {
				Save(fs);
			}
		}
		/// <summary>
		/// Writes a 32-bit uncompressed BMP: a 14-byte file header, the 40-byte info header, then
		/// the pixel rows.
		/// </summary>
		public override void Save( Stream stream )
		{
			stream.WriteByte( (byte)'B' );	// Signature
			stream.WriteByte( (byte)'M' );
			StreamUtil.WriteUInt( stream, (UInt32)(14+40+data_.Length) );	// ファイル長
			StreamUtil.WriteUShort( stream, 0 );	// Reserved
			StreamUtil.WriteUShort( stream, 0 );	// Reserved
			StreamUtil.WriteUInt( stream, 14+40 );	// データ先頭位置
			StreamUtil.WriteUInt( stream, 40 );	// オフセットへ指すヘッダサイズ　BITMAPINFOHEADER(40)固定

			StreamUtil.WriteUInt( stream, width_ );
			StreamUtil.WriteUInt( stream, height_ );
			StreamUtil.WriteUShort( stream, 1 );
			StreamUtil.WriteUShort( stream, 32 );
			StreamUtil.WriteUInt( stream, 0 );
			StreamUtil.WriteUInt( stream, 34496 );
			StreamUtil.WriteUInt( stream, 0 );
			StreamUtil.WriteUInt( stream, 0 );
			StreamUtil.WriteUInt( stream, 0 );
			StreamUtil.WriteUInt( stream, 0 );
			// Rows are written from last to first because BMP stores positive heights bottom-up,
			// and each pixel's four stored bytes are written in reverse order.
			for ( int i = height_-1; i >= 0; i-- ) {
				for ( int j = 0; j < width_; j++ ) {
					stream.WriteByte( data_[4*(i*width_+j)+3]);
					stream.WriteByte( data_[4*(i*width_+j)+2]);
					stream.WriteByte( data_[4*(i*width_+j)+1]);
					stream.WriteByte( data_[4*(i*width_+j)+0]);
				}
			}
		}
		public byte[] GetRawData()
		{
			return data_;
		}
		public int GetWidth()
		{
			return width_;
		}
		public int GetHeight()
		{
			return height_;
		}
		/// <summary>
		/// Builds the bitmap by writing the BMP form into memory and decoding it; 20000 is only the
		/// stream's starting capacity.
		/// </summary>
		public Bitmap GetImage()
		{
			MemoryStream ms = new MemoryStream( 20000 );
			Save( ms );
			ms.Seek( 0, SeekOrigin.Begin );

			Bitmap bitmap = new Bitmap( ms );

			return bitmap;
		}
	}
	/// <summary>
	/// Skips a leading four-byte value before the sound data, and Save writes only the remaining
	/// bytes.
	/// </summary>
	public class TagsSoundStreamBlock : Tags
	{
		uint unknown_;
		byte[] data_;
		public TagsSoundStreamBlock( System.IO.Stream stream, int size )
		{
			unknown_ = StreamUtil.ReadUInt( stream );	// this is not same with the document
			data_ = new byte[size-4];
			stream.Read( data_, 0, size-4 );
			size_ = size-4;
		}
		public override void Save( string filename )
		{
			using ( FileStream fs = new FileStream( filename, FileMode.Create, FileAccess.Write ) ) {
				Save(fs);
			}
		}
		public override void Save( Stream fs )
		{
			fs.Write( data_, 0, data_.Length );
		}
	}
	/// <summary>
	/// PlaceObject2 を処理するタグの概要の説明です。
	/// </summary>
	public class TagsPlaceObject2 : Tags
	{
		ushort depth_;
		/// <summary>
		/// 0xffff stands for no object id in the tag; Place then looks up 0xffff, which draws
		/// nothing unless some tag has that id.
		/// </summary>
		ushort object_id_ref_ = 0xffff;
		public SWF.SWFMatrix matrix_;
		public SWF.SWFColorTransform color_trans_;
		/// <summary>
		/// Copies the payload first so that parsing reads only this tag's bytes and the outer
		/// stream ends up at the next header.
		/// </summary>
		public TagsPlaceObject2( Stream stream, int size )
		{
			byte[] buf = new byte[size];
			stream.Read( buf, 0, size );
			size_ = size;
			MemoryStream s = new MemoryStream( buf );

			Parse( s );
			s.Close();
		}
		public void Parse( Stream stream ) 
		{
			// Flag bit 1 marks an object id, bit 2 a matrix and bit 3 a color transform; these
			// fields follow the depth in that order.
			byte flags = (byte) stream.ReadByte();

			depth_ = StreamUtil.ReadUShort( stream );
			// Either of the two top flag bits aborts parsing with an exception, because the fields
			// they announce are never read here.
			if ( (flags & 0xc0) != 0 ) {
				throw(new Exception("error"));
			}
			if ( (flags & (1<<1)) != 0 ) {
				object_id_ref_ = StreamUtil.ReadUShort( stream );
			}
			if ( (flags & (1<<2)) != 0 ) {
				matrix_ = new SWFMatrix();
				matrix_.Parse( stream );
			}
			if ( (flags & (1<<3)) != 0 ) {
				color_trans_ = new SWFColorTransform();
				color_trans_.Parse( stream, true );
			}
		}
		/// <summary>
		/// Draws the referenced tag according to its type; without a matrix, a default one places
		/// it at 0,0, and without a color transform alpha is 255.
		/// </summary>
		public void Place( ObjectSet object_set, Bitmap bitmap, Graphics graphics )
		{
			Tags tag = object_set.GetTag( object_id_ref_ );
			if ( tag == null ) {
				return;
			}
			SWFMatrix matrix = matrix_ ?? new SWFMatrix();
			if ( tag.GetTag() == Tags.ObjectType.DefineBitsJPEG2 ) {
				TagsDefineBitsJPEG2 tags = (TagsDefineBitsJPEG2) tag;
				tags.Place( 	graphics,
								matrix.translate_x/20,
								matrix.translate_y/20,
								color_trans_ == null ? 255 : color_trans_.GetColorAlphaMult() );
			}
			else if ( tag.GetTag() == Tags.ObjectType.DefineBitsLossLess2 ) {
				TagsDefineBitsLossLess2 tags = (TagsDefineBitsLossLess2) tag;
				tags.Place( 	bitmap,
								graphics,
								matrix.translate_x/20,
								matrix.translate_y/20,
								color_trans_==null?255:color_trans_.GetColorAlphaMult() );
			}
			else if ( tag.GetTag() == Tags.ObjectType.DefineShape3 ) {
				TagsDefineShape3 tags = (TagsDefineShape3) tag;
				tags.Place( bitmap, graphics, matrix, color_trans_ );
			}
		}
		public override void Save( string filename )
		{
			using ( FileStream fs = new FileStream( filename, FileMode.Create, FileAccess.Write ) ) {
				Save(fs);
			}
		}
		public override void Save( Stream fs )
		{
		}
		public override string ToString()
		{
			StringBuilder buf = new StringBuilder();

			buf.Append( base.ToString() + ", " );
			buf.Append( "depth = " + depth_.ToString() + ", " );
			buf.Append( "depth = " + object_id_ref_.ToString() + ", " );

			if ( matrix_ != null ) {
				buf.Append( matrix_.ToString() + " " );
			}
			if ( color_trans_ != null ) {
				buf.Append( color_trans_.ToString());
			}
			return buf.ToString();
		}

	}
	/// <summary>
	/// Keeps the payload raw so that reading stays aligned on the next tag header and Save can
	/// write the bytes back.
	/// </summary>
	public class TagsUnknown : Tags
	{
		byte[] data_;
		public TagsUnknown( System.IO.Stream stream, int size )
		{
			data_ = new byte[size];
			stream.Read( data_, 0, size );
			size_ = size;
		}
		public override void Save( string filename )
		{
			using ( FileStream fs = new FileStream( filename, FileMode.Create, FileAccess.Write ) ) {
				Save(fs);
			}
		}
		public override void Save( Stream fs )
		{
			fs.Write( data_, 0, data_.Length );
		}
	}
}
