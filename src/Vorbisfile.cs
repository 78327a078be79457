/*
 * Declares the interop layouts used with libvorbisfile: an opaque buffer for the decoder state,
 * the leading fields of vorbis_info, the ov_callbacks table, and cdecl delegate types whose
 * function pointers fill that table.
 */
using System;
using System.Runtime.InteropServices;

namespace Rentanix
{
	namespace Audio
	{
		// libvorbisfile の OggVorbis_File: メンバーは読まないので、ネイティブ構造体 (64bit Linux で 944 バイト) 以上の領域だけ持ちます
		[StructLayout(LayoutKind.Sequential)]
		internal unsafe struct OggVorbis_File
		{
			/// <summary>
			/// A fixed buffer sits inline in the struct, so the whole state can be allocated and
			/// passed by pointer without marshalling.
			/// </summary>
			private fixed byte data[944];
		}

		// libvorbisfile の vorbis_info の先頭部分 (rate はネイティブでは long、下位 32 ビットだけ読みます)
		[StructLayout(LayoutKind.Sequential)]
		internal struct vorbis_info
		{
			public int version;
			public int channels;
			public int rate;
		}

		// ov_open_callbacks に値渡しする 4 つの関数ポインタ
		[StructLayout(LayoutKind.Sequential)]
		internal struct ov_callbacks
		{
			public IntPtr read_func;
			public IntPtr seek_func;
			public IntPtr close_func;
			public IntPtr tell_func;
		}

		/// <summary>
		/// Cdecl matches the C callback convention; a delegate turned into a function pointer must
		/// stay referenced while native code may call it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal unsafe delegate IntPtr ov_read_func(void* ptr, IntPtr size, IntPtr nmemb, void* datasource);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal unsafe delegate int ov_seek_func(void* datasource, long offset, int whence);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal unsafe delegate int ov_close_func(void* datasource);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal unsafe delegate int ov_tell_func(void* datasource);
	}
}
