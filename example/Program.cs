/*
 * Decodes an Ogg Vorbis file and writes it out as a plain PCM WAV file. It builds a 44-byte RIFF
 * header from the decoder's channel count, sample rate and bit depth. It then copies decoded bytes
 * in 4096-byte pieces until the size written in the header is reached.
 */
using System;
using System.IO;
using System.Text;

namespace Rentanix
{
	namespace Audio
	{
		// 使い方: OggToWav.exe 入力.ogg 出力.wav [ループポイント (サンプル位置)]
		// ループポイントを指定すると、ループが聞こえるように Length の 2 倍のバイト数を書き出します。
		public static class OggToWav
		{
			public static void Main(string[] args)
			{
				Stream source = File.OpenRead(args[0]);
				using(OggDecodeStream ogg = args.Length > 2 ? new OggDecodeStream(source, int.Parse(args[2])) : new OggDecodeStream(source))
				using(BinaryWriter wav = new BinaryWriter(File.Create(args[1])))
				{
					// With a loop point the data size is twice Length, so reading runs past the
					// end and into the loop.
					long dataLength = args.Length > 2 ? ogg.Length * 2 : ogg.Length;
					// Bytes per frame, for example 2 channels × 16 bits / 8 = 4.
					int blockAlign = ogg.Channels * ogg.BitsPerSample / 8;
					wav.Write(Encoding.ASCII.GetBytes("RIFF"));
					// The RIFF size counts everything after this field: 4 bytes of "WAVE", 24
					// bytes of fmt chunk, 8 bytes of data chunk header, then the data.
					wav.Write((int)(36 + dataLength));
					wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
					wav.Write(16);
					wav.Write((short)1);
					wav.Write((short)ogg.Channels);
					wav.Write(ogg.SamplesPerSecond);
					// Byte rate, for example 44100 × 4 = 176400.
					wav.Write(ogg.SamplesPerSecond * blockAlign);
					wav.Write((short)blockAlign);
					wav.Write((short)ogg.BitsPerSample);
					wav.Write(Encoding.ASCII.GetBytes("data"));
					wav.Write((int)dataLength);

					byte[] buffer = new byte[4096];
					for(long written = 0; written < dataLength; )
					{
						// Each request is capped at the bytes still owed, so no more than
						// dataLength is written.
						int read = ogg.Read(buffer, 0, (int)Math.Min(buffer.Length, dataLength - written));
						// A zero read ends the copy even if fewer than dataLength bytes were
						// written.
						if(read == 0)
						{
							break;
						}
						wav.Write(buffer, 0, read);
						written += read;
					}
				}
			}
		}
	}
}
