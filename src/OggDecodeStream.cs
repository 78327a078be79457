using System;
using System.Runtime;
using System.Runtime.Remoting;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.VisualC;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.IO;
											
											
											
namespace Rentanix
{
	namespace Audio
	{

		public unsafe partial class OggDecodeStream : Stream
		{
			//コンストラクタ
			public OggDecodeStream(Stream oggVorbisStream, int loopPointSampleIndex)
			{

				// Repeat playback is on, with the loop point kept as a sample index.
				autoRepeat = true;
				loopPointSample = loopPointSampleIndex;

				bool success = false;
				try
				{
					init(oggVorbisStream);
					success = true;
				}
				finally
				{
					// If init throws, only the base class is disposed before the exception leaves
					// the constructor, so this class's own cleanup never runs on a half-built
					// object.
					if(!success)
						base.Dispose(true);
				}
			}

			public OggDecodeStream(Stream oggVorbisStream)
			{
				// Repeat stays off, and loopPointSample keeps its default of 0.
				autoRepeat = false;

				bool success = false;
				try
				{
					init(oggVorbisStream);
					success = true;
				}
				finally
				{
					if(!success)
						base.Dispose(true);
				}
			}


			private void Dispose()
			{
				if(disposed == false)
				{
					// The flag is set before Close because Close comes back through Dispose(bool)
					// into this method, and the flag stops that second pass.
					disposed = true;
					this.Close();
					// ov_clear also closes the source stream through closeFunc.
					ov_clear(pvf);
					freeNative();
				}
			}

			//
			// Summary:
			//     読み取りをサポートするストリームである場合は true。それ以外の場合は、false。
			//
			// Returns:
			//     読み取りをサポートするストリームである場合は true。それ以外の場合は、false。
			public override bool CanRead
			{
				get
				{
					// Reading and seeking are both reported as unavailable once disposed.
					return !disposed;
				}
			}
			//
			// Summary:
			//     書き込みをサポートするかどうかを示す値を取得します。
			//
			// Returns:
			//     書き込みをサポートするストリームである場合は true。それ以外の場合は、false。
			public override bool CanWrite
			{
				get
				{
					//書き込みは未サポートです
					return false;
				}
			}
			//
			// Summary:
			//     シークをサポートするかどうかを示す値を取得します。
			//
			// Returns:
			//     シークをサポートするストリームである場合は true。それ以外の場合は、false。
			public override bool CanSeek { 
				get 
				{
					return !disposed;
				}
			}
			//
			// Summary:
			//     ストリームの長さをバイト単位で取得します。
			//
			// Returns:
			//     ストリームの長さ (バイト)。
			//
			// Exceptions:
			//   System.NotSupportedException:
			//     派生クラスでサポートされていません。
			//
			//   System.ObjectDisposedException:
			//     メソッドは、現在のストリームが閉じられているときに呼び出されます。
			public override long Length
			{
				get
				{
					if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");

					return this.pcmStreamLength;
				}				
			}
			//
			// Summary:
			//     ストリーム内の位置を取得または設定します。
			//
			// Returns:
			//     ストリームの現在の位置。
			//
			// Exceptions:
			//   System.NotSupportedException:
			//     派生クラスでサポートされていません。
			//
			//   System.ObjectDisposedException:
			//     メソッドは、現在のストリームが閉じられているときに呼び出されます。
			public override long Position
			{
				get
				{
					if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");

					return ov_pcm_tell(pvf) * v_info->channels * 2;
				}
				set
				{
					// Setting the position goes through Seek, measured from the beginning.
					this.Seek(value, SeekOrigin.Begin);
				}
			}

			public override unsafe int Read(byte[] buffer, int offset, int count)
			{
				if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");
				if(buffer == null) throw new ArgumentNullException("buffer");
				if(offset < 0) throw new ArgumentOutOfRangeException("offset");
				if(count < 0) throw new ArgumentOutOfRangeException("count");
				if(buffer.Length - offset < count) throw new ArgumentException("offset および count が配列の長さよりも大きくなります。");

				// ov_read refuses a request smaller than one sample frame, so only whole frames are asked for.
				count -= count % (v_info->channels * 2);
				int totalRead = 0;
				fixed(byte* p = buffer)
				{
					while(true)
					{
						totalRead += internalRead(p, offset + totalRead, count - totalRead);
						if(!autoRepeat || count <= totalRead)
						{
							break;
						}
						// The decoded data has ended: playback goes on from the loop point.
						int result = ov_pcm_seek(pvf, loopPointSample);
						if(result < 0) throw new IOException("ov_pcm_seek 失敗["+result+"]");
					}
				}
				return totalRead;
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");

				if(origin == SeekOrigin.Current)
				{
					offset += this.Position;
				}else if(origin == SeekOrigin.End)
				{
					offset += this.pcmStreamLength;
				}
				int result = ov_pcm_seek(pvf, offset / (v_info->channels * 2));
				if(result < 0) throw new IOException("ov_pcm_seek 失敗["+result+"]");
				return this.Position;
			}
			//
			// Summary:
			//     現在のストリームからバイトのブロックを読み取り、読み取ったバイト数をデータ バッファに書き込みます。
			//
			// Parameters:
			//   buffer:
			//     データの格納先の配列。
			//
			//   offset:
			//     バイトの読み取りを開始する buffer 内の、0 から始まるバイト オフセット。
			//
			//   count:
			//     現在のストリームから読み取る最大バイト数。
			//
			// Returns:
			//     現在のストリームからバッファに読み取られたバイトの合計数。バイト数がストリームの終わりなので、読み取りの対象
			//     データが存在しなくなった場合は、0 (ゼロ)。現在使用できないんでストリームによってはブロック解除されている可能性があります。
			//
			// Exceptions:
			//   System.ArgumentException:
			//     offset および count が配列の長さよりも大きくなります。
			//
			//   System.ArgumentNullException:
			//     buffer が null です。
			//
			//   System.ArgumentOutOfRangeException:
			//     offset または count が、負の値です。
			//
			//   System.NotSupportedException:
			//     派生クラスでサポートされていません。
			//
			//   System.ObjectDisposedException:
			//     メソッドは、現在のストリームが閉じられているときに呼び出されます。
			//
			//   System.IO.IOException:
			//   I/O エラーが発生する可能性があります。
			public unsafe int internalRead(byte* buffer, int offset, int count)
			{
			
				int totalRead = 0;
				// A zero or negative count reads nothing and returns 0 without calling the
				// decoder. The caller must provide at least count writable bytes starting at
				// buffer + offset.
				if(0 < count)
				{
					int read;
					sbyte* destination = (sbyte*)(buffer + offset);

					// ov_read may return fewer bytes than asked, so reading continues until count
					// is filled or the decoder reports the end of data.
					while(true)
					{

						// Asks for little-endian, signed 16-bit samples, which must agree with
						// BitsPerSample returning 16. The request shrinks by what is already read,
						// so for a count of 4096 after a 1500-byte read the next call asks for
						// 2596.
						read = ov_read(pvf, destination + totalRead, count - totalRead,
							0, 2 , 1, null);
						// Zero means the decoded data has ended; whatever was gathered so far is
						// returned as a short read.
						if(read == 0)
						{
							break;
						}else if(read < 0)
						{
							// A negative value is a decoder error code; it is put into the message
							// and never added to the total.
							throw new IOException("ov_read 失敗["+read+"]");
						}else{
							totalRead += read;
						}
							

						if(count <= totalRead)
						{
							break;
						}
					}
				}
				return totalRead;
			}

			//
			// Summary:
			//     現在のストリームに書き込みます。
			//
			// Parameters:
			//   buffer:
			//     データ書き込み元のバッファ。
			//
			//   offset:
			//     バイトの書き込みを開始する buffer 内の、0 から始まるバイト オフセット。
			//
			//   count:
			//     現在のストリームに書き込むバイト数。
			//
			// Exceptions:
			//   System.ArgumentException:
			//     offset および count が配列の長さよりも大きくなります。
			//
			//   System.ArgumentNullException:
			//     buffer が null です。
			//
			//   System.ArgumentOutOfRangeException:
			//     offset または count が、負の値です。
			//
			//   System.ObjectDisposedException:
			//     メソッドは、現在のストリームが閉じられているときに呼び出されます。
			//
			//   System.NotSupportedException:
			//     現在のストリームで書き込みがサポートされていません。
			//
			//   System.IO.IOException:
			//     I/O エラーが発生しています。
			public override void Write(byte[] buffer, int offset, int count)
			{
				//書き込みは未サポートです。
				throw new NotSupportedException();
			}
			//
			// Summary:
			//     このストリームに関連付けられているすべてのバッファの内容をデータをクリアしますが、クリアしたデータはすべて、しかるべき場所に書き込みます。
			//
			// Exceptions:
			//   System.ObjectDisposedException:
			//     System.IO.FileStream が閉じられています。
			//
			//   System.NotSupportedException:
			//     派生クラスでサポートされていません。
			//
			//   System.IO.IOException:
			//     オートフラッシュの最中に I/O エラーが発生しています。
			//CanWrite がfalseのストリームでは呼ぶことは出来ません
			public override void Flush()
			{
				// Throws even though nothing is buffered for writing, in line with CanWrite being
				// false.
				throw new NotSupportedException();
				//ベースサーチスにだけ送る予定もないし、データ書き込みバッファ領域はOggDecodeでは持っていません。
			}
			//
			// Summary:
			//     現在のストリームの長さを、指定された値に設定します。
			//
			// Parameters:
			//   length:
			//     現在のストリームの必要な長さ (バイト単位)。
			//
			// Exceptions:
			//   System.IO.IOException:
			//     I/O エラーが発生しました。現在の実装では、一時ファイルが繰り越されていない場合に発生します。
			//
			//   System.NotSupportedException:
			//     派生クラスでサポートされていません。
			//
			//   System.ObjectDisposedException:
			//     メソッドは、現在のストリームが閉じられているときに呼び出されます。
			public override void SetLength(long length)
			{
				//変更はサポートしない予定です。
				throw new NotSupportedException();
			}

			public int SamplesPerSecond
			{
				get
				{
					if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");

					return v_info->rate;
				}
			}
			public int Channels
			{
				get
				{
					if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");

					return v_info->channels;
				}
			}
			public int BitsPerSample
			{
				get
				{
					if(disposed) throw new ObjectDisposedException("閉じたストリームにアクセスすることはできません。");

					// Fixed at 16 because ov_read is always asked for 2-byte words; with 2
					// channels one sample frame is 4 bytes.
					return 16;
				}
			}

			protected override void Dispose(bool disposing)
			{
				try
				{
					// The private cleanup runs only for an explicit dispose; the base class is
					// disposed in every case, even if that cleanup throws.
					if(disposing)
					{
						this.Dispose();
					}
				}
				finally
				{
					base.Dispose(disposing);
				}
			}

			private void init(Stream oggVorbisStream)
			{
				baseStream = oggVorbisStream;
				datasource = (IntPtr*)Marshal.AllocHGlobal(sizeof(IntPtr));
				*datasource = GCHandle.ToIntPtr(GCHandle.Alloc(oggVorbisStream));
				pvf = (OggVorbis_File*)Marshal.AllocHGlobal(sizeof(OggVorbis_File));

				int result = ov_open_callbacks(datasource, pvf, null, 0, callbacks);
				if(result == 0 && ov_seekable(pvf) == 0)
				{
					// Length, Seek and the loop need a seekable source; OV_ENOSEEK is the decoder's code for that.
					ov_clear(pvf);
					result = -138;
				}
				if(result != 0)
				{
					freeNative();
					throw new IOException("ov_open_callbacks 失敗["+result+"]");
				}
				v_info = ov_info(pvf, -1);
				pcmStreamLength = ov_pcm_total(pvf, -1) * v_info->channels * 2;
			}

			private void freeNative()
			{
				Marshal.FreeHGlobal((IntPtr)pvf);
				GCHandle.FromIntPtr(*datasource).Free();
				Marshal.FreeHGlobal((IntPtr)datasource);
			}

			//ov_callbacks の read 関数: size×nmemb バイトを読み、読めた要素数を返します
			private static unsafe IntPtr readFunc(void* ptr, IntPtr size, IntPtr nmemb, void* datasource)
			{
				Stream stream = (Stream)GCHandle.FromIntPtr(*(IntPtr*)datasource).Target;
				byte[] buffer = new byte[(long)size * (long)nmemb];
				int read = stream.Read(buffer, 0, buffer.Length);
				Marshal.Copy(buffer, 0, (IntPtr)ptr, read);
				return (IntPtr)(read / (long)size);
			}

			//ov_callbacks の seek 関数: whence 0/1/2 は SeekOrigin の Begin/Current/End です
			private static unsafe int seekFunc(void* datasource, long offset, int whence)
			{
				Stream stream = (Stream)GCHandle.FromIntPtr(*(IntPtr*)datasource).Target;
				if(!stream.CanSeek) return -1;
				stream.Seek(offset, (SeekOrigin)whence);
				return 0;
			}

			//ov_callbacks の close 関数: データソースのストリームを閉じます
			private static unsafe int closeFunc(void* datasource)
			{
				((Stream)GCHandle.FromIntPtr(*(IntPtr*)datasource).Target).Close();
				return 0;
			}

			//ov_callbacks の tell 関数: データソースのストリーム位置を返します
			private static unsafe int tellFunc(void* datasource)
			{
				// datasource points at an IntPtr holding a GCHandle whose target is the source
				// Stream.
				GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*)datasource);
				return (int)((Stream)handle.Target).Position;
			}

			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern int ov_clear(OggVorbis_File* vf);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern int ov_read(OggVorbis_File* vf, sbyte* buffer, int length, int bigendianp, int word, int sgned, int* bitstream);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern int ov_pcm_seek(OggVorbis_File* vf, long pos);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern long ov_pcm_tell(OggVorbis_File* vf);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern long ov_pcm_total(OggVorbis_File* vf, int i);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern vorbis_info* ov_info(OggVorbis_File* vf, int link);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern int ov_seekable(OggVorbis_File* vf);
			[DllImport("vorbisfile.dll", CallingConvention = CallingConvention.Cdecl)]
			private static extern int ov_open_callbacks(void* datasource, OggVorbis_File* vf, sbyte* initial, int ibytes, ov_callbacks callbacks);

			// The delegates stay referenced here for as long as the class can be called back.
			private static readonly ov_read_func readDelegate = readFunc;
			private static readonly ov_seek_func seekDelegate = seekFunc;
			private static readonly ov_close_func closeDelegate = closeFunc;
			private static readonly ov_tell_func tellDelegate = tellFunc;
			private static readonly ov_callbacks callbacks = new ov_callbacks {
				read_func = Marshal.GetFunctionPointerForDelegate(readDelegate),
				seek_func = Marshal.GetFunctionPointerForDelegate(seekDelegate),
				close_func = Marshal.GetFunctionPointerForDelegate(closeDelegate),
				tell_func = Marshal.GetFunctionPointerForDelegate(tellDelegate) };

			private Stream baseStream;
			private IntPtr* datasource;
			private OggVorbis_File* pvf;
			private vorbis_info* v_info;
			private Int64 pcmStreamLength;

			private bool disposed = false;

			private bool autoRepeat = false;
			private int loopPointSample = 0;
		}
	}
}
