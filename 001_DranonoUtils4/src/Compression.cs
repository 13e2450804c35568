/*
 * Compresses and decompresses whole byte arrays in memory as raw Deflate data, with no header or
 * checksum added.
 */
using System.IO;
using System.IO.Compression;

namespace Dranono.Utils4
{
	class Compression
	{
		public static byte[] compress(byte[] msg)
		{
			using(MemoryStream memory = new MemoryStream())
			{
				// leaveOpen is true so memory stays usable, and disposing the DeflateStream at the
				// block end flushes the last compressed block before ToArray reads it.
				using(DeflateStream compressStream = new DeflateStream(memory, CompressionMode.Compress, true))
				{ 
					compressStream.Write(msg, 0, msg.Length);         
				}
				memory.Position = 0;
				return memory.ToArray();
			}
		}

		public static byte[] decompress(byte[] msg)
		{
			using(MemoryStream memory = new MemoryStream(msg))
			{ 
				using(DeflateStream compressStream = new DeflateStream(memory, CompressionMode.Decompress, true))
				{ 
					const int size = 32768;
					byte[] buffer = new byte[size];
					using(MemoryStream decompressed = new MemoryStream())
					{ 
						int count = 0;
						// Reads 32768-byte chunks until Read returns 0, so output of any length is
						// collected.
						do
						{
							count = compressStream.Read(buffer, 0, size);
							if (count > 0)
							{
								decompressed.Write(buffer, 0, count);
							}
						}
						while (count > 0);
						return decompressed.ToArray();
					}
				}
			}
		}
	}
}
