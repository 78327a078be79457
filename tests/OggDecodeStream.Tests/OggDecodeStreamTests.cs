/*
 * Holds xUnit tests for OggDecodeStream, decoding stereo.ogg and mono.ogg from the test output
 * folder. They check the reported format and byte lengths, refusal of input that is not Vorbis or
 * cannot seek, and reading to the end. They also cover looping from a sample position, seeking
 * from each origin, argument checks, and closing both the decoder and its source.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Rentanix
{
	namespace Audio
	{
		public class OggDecodeStreamTests
		{
			private static Stream open(string name)
			{
				// The test files are looked up beside the test assembly, so they must be copied to
				// the output folder.
				return File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
			}

			// Reads in pieces of 3001 bytes, which is no whole number of frames.
			private static byte[] readAll(Stream stream)
			{
				MemoryStream pcm = new MemoryStream();
				byte[] buffer = new byte[3001];
				int read;
				// Only a zero read ends the loop, so the result must total exactly Length.
				while((read = stream.Read(buffer, 0, buffer.Length)) != 0)
				{
					pcm.Write(buffer, 0, read);
				}
				return pcm.ToArray();
			}

			[Fact]
			public void OpensWithEitherConstructor()
			{
				using(OggDecodeStream stereo = new OggDecodeStream(open("stereo.ogg")))
				{
					Assert.Equal(44100, stereo.SamplesPerSecond);
					Assert.Equal(2, stereo.Channels);
					Assert.Equal(16, stereo.BitsPerSample);
					// 11025 frames × 2 channels × 2 bytes = 44100 bytes.
					Assert.Equal(11025L * 2 * 2, stereo.Length);
				}
				using(OggDecodeStream mono = new OggDecodeStream(open("mono.ogg"), 100))
				{
					Assert.Equal(22050, mono.SamplesPerSecond);
					Assert.Equal(1, mono.Channels);
					// 4410 frames × 1 channel × 2 bytes = 8820 bytes; the loop point does not
					// change Length.
					Assert.Equal(4410L * 2, mono.Length);
				}
			}

			[Fact]
			public void RefusesWhatIsNotSeekableOggVorbis()
			{
				IOException e = Assert.Throws<IOException>(() => new OggDecodeStream(new MemoryStream(new byte[4096])));
				// The message carries the native return code in brackets.
				Assert.Equal("ov_open_callbacks 失敗[-132]", e.Message);

				MemoryStream gzip = new MemoryStream();
				using(Stream zip = new GZipStream(gzip, CompressionMode.Compress))
				{
					open("mono.ogg").CopyTo(zip);
				}
				// A decompressing GZipStream cannot seek, so even valid Ogg data is refused.
				Stream unseekable = new GZipStream(new MemoryStream(gzip.ToArray()), CompressionMode.Decompress);
				Assert.Throws<IOException>(() => new OggDecodeStream(unseekable));
			}

			[Fact]
			public void ReadsTheWholeStream()
			{
				using(OggDecodeStream stream = new OggDecodeStream(open("stereo.ogg")))
				{
					byte[] pcm = readAll(stream);
					Assert.Equal(stream.Length, pcm.Length);
					// Once the end is reached, further reads return 0.
					Assert.Equal(0, stream.Read(new byte[4], 0, 4));
					// Two loud sines (peak near 0.7 of full scale), not silence.
					Assert.True(Enumerable.Range(0, pcm.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2))) > 16000);
				}
			}

			[Fact]
			public void LoopsFromTheLoopPoint()
			{
				byte[] whole;
				using(OggDecodeStream once = new OggDecodeStream(open("mono.ogg")))
				{
					whole = readAll(once);
				}
				using(OggDecodeStream loop = new OggDecodeStream(open("mono.ogg"), 1000))
				{
					byte[] buffer = new byte[whole.Length + 3000];
					// A looping stream fills the whole request even though it is longer than
					// Length.
					Assert.Equal(buffer.Length, loop.Read(buffer, 0, buffer.Length));
					// The first pass matches the unlooped decoding byte for byte.
					Assert.Equal(whole, buffer.Take(whole.Length));
					// Sample 1000 of a mono stream starts at byte 2000.
					Assert.Equal(whole.Skip(2000).Take(3000), buffer.Skip(whole.Length));
				}
			}

			[Fact]
			public void SeeksFromEachOrigin()
			{
				using(OggDecodeStream stream = new OggDecodeStream(open("stereo.ogg")))
				{
					byte[] whole = readAll(stream);
					// Seek returns the new position in bytes.
					Assert.Equal(4000, stream.Seek(4000, SeekOrigin.Begin));
					Assert.Equal(6000, stream.Seek(2000, SeekOrigin.Current));
					// Seeking to -400 from End lands 400 bytes before the end.
					Assert.Equal(whole.Length - 400, stream.Seek(-400, SeekOrigin.End));
					stream.Position = 8000;
					Assert.Equal(8000, stream.Position);
					byte[] buffer = new byte[400];
					Assert.Equal(400, stream.Read(buffer, 0, 400));
					Assert.Equal(whole.Skip(8000).Take(400), buffer);
					// A position past the end throws instead of being clamped.
					Assert.Throws<IOException>(() => stream.Seek(4, SeekOrigin.End));
				}
			}

			[Fact]
			public void ReadChecksItsArguments()
			{
				using(OggDecodeStream stream = new OggDecodeStream(open("stereo.ogg")))
				{
					Assert.Throws<ArgumentNullException>(() => stream.Read(null, 0, 4));
					Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(new byte[4], -1, 4));
					Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(new byte[4], 0, -4));
					// Offset 2 plus count 4 runs past a 4-byte buffer.
					Assert.Throws<ArgumentException>(() => stream.Read(new byte[4], 2, 4));
				}
			}

			[Fact]
			public void CloseFreesTheDecoderAndTheSource()
			{
				Stream source = open("stereo.ogg");
				OggDecodeStream stream = new OggDecodeStream(source);
				stream.Close();
				// A second Close must not throw.
				stream.Close();
				// Closing the decoder also closes the stream it was given.
				Assert.False(source.CanRead);
				Assert.False(stream.CanRead);
				Assert.False(stream.CanSeek);
				Assert.Throws<ObjectDisposedException>(() => stream.Length);
				Assert.Throws<ObjectDisposedException>(() => stream.Position);
				Assert.Throws<ObjectDisposedException>(() => stream.Read(new byte[4], 0, 4));
				Assert.Throws<ObjectDisposedException>(() => stream.Seek(0, SeekOrigin.Begin));
				Assert.Throws<ObjectDisposedException>(() => stream.Channels);

				source = open("mono.ogg");
				// Dispose through using closes the source just as Close does.
				using(new OggDecodeStream(source))
				{
				}
				Assert.False(source.CanRead);
			}
		}
	}
}
