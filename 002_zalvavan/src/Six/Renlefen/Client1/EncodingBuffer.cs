using System;
using System.Collections.Generic;
using System.Text;

namespace Six.Renlefen.Client1
{
	/// <summary>
	/// Class incapsulating a byte buffer used during encoding and decoding 
	/// Renlefen application messages on the wire.
	/// </summary>
	internal class EncodingBuffer
	{
        /// <summary>
        /// Reference point to use when creating timestamps
        /// </summary>
        public static DateTime RenlefenEpochUtc = new DateTime(2012,1,1,0,0,0,DateTimeKind.Utc);
        /// <summary>
        /// Local-kind counterpart of RenlefenEpochUtc. GetDateTime measures offsets from
        /// RenlefenEpochUtc only.
        /// </summary>
        public static DateTime RenlefenEpochLocal = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Local);
        /// <summary>
        /// Indexed by encoded byte count. ORing a mask into a decoded value sign-extends it to 64
        /// bits. For 1 byte only 7 bits carry data, so 0xFF decodes to 127, bit 0x40 is set, and
        /// ORing mask[1] gives -1.
        /// </summary>
        private static readonly ulong[] sign_mask= new ulong[10]
          {
            0x0UL,                              /* 0 */
            0xFFFFFFFFFFFFFF80UL,               /* 1 */
            0xFFFFFFFFFFFFC000UL,               /* 2 */
            0xFFFFFFFFFFE00000UL,               /* 3 */
            0xFFFFFFFFF0000000UL,               /* 4 */
            0xFFFFFFF800000000UL,               /* 5 */
            0xFFFFFF8000000000UL,               /* 6 */
            0xFFFF800000000000UL,               /* 7 */
            0xFF80000000000000UL,               /* 8 */
            0x8000000000000000UL                /* 9 */
          };

        /// <summary>
        /// Exactly 10^0..10^18, the largest powers of ten a long holds. Its length also bounds the
        /// exponents and scales that decoders accept.
        /// </summary>
        private static readonly long[] powers10= new long[19]
          {
            1L,                             /* 0 */
            10L,                            /* 1 */
            100L,                           /* 2 */
            1000L,                          /* 3 */
            10000L,                         /* 4 */
            100000L,                        /* 5 */
            1000000L,                       /* 6 */
            10000000L,                      /* 7 */
            100000000L,                     /* 8 */
            1000000000L,                    /* 9 */
            10000000000L,                   /* 10 */
            100000000000L,                  /* 11 */
            1000000000000L,                 /* 12 */
            10000000000000L,                /* 13 */
            100000000000000L,               /* 14 */
            1000000000000000L,              /* 15 */
            10000000000000000L,             /* 16 */
            100000000000000000L,            /* 17 */
            1000000000000000000L            /* 18 */
          };


        /// <summary>
        /// A first byte of this value is read as null, the same as INT_PREFIX_NULL.
        /// </summary>
        private const byte INT_PREFIX_EMPTY= 5;
        private const byte INT_PREFIX_NULL= 0;

        /// <summary>
        /// Type code in front of a dictionary string. Modified carries a new id and value, and any
        /// other code is itself a key to look up.
        /// </summary>
        private enum DictionaryKeyTypes
        {
            Modified= 0
        };

		/// <summary>
		/// Constructs an instance of class incapsulating a byte buffer
		/// </summary>
		/// <param name="buffer">Byte buffer to use during data encoding and decoding</param>
		public EncodingBuffer(byte[] buffer)
		{
			this.m_buffer= buffer;
			this.m_read_pos= 0;
		}

		/// <summary>
		/// Constructs an instance of class incapsulating a byte buffer
		/// </summary>
		public EncodingBuffer()
		{
		}

		/// <summary>
		/// Prepares an existing buffer for reading. length becomes the write position, so GetEof
		/// reports the end after that many bytes.
		/// </summary>
		public void Init(byte[] buffer, int length)
		{
			this.m_buffer= buffer;
			this.m_read_pos= 0;
			this.m_write_pos= length;
		}

		/// <summary>
		/// Constructs an instance of class incapsulating a byte buffer of specified length
		/// </summary>
		/// <param name="length">Length of byte buffer to use during data encoding and decoding</param>
		public EncodingBuffer(int length)
		{
			this.m_buffer= new byte[length];
			this.m_read_pos= 0;
			this.m_write_pos= 0;
		}

		/// <summary>
		/// Dencodes an Int32 value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetInt(out int value, out bool isnull)
		{
			ulong tmp;
			this.GetUInt64(out tmp, out isnull);
			if (!isnull)
			{
				// A negative Int32 written by AddInt goes out as its 64-bit two's complement, and
				// this cast brings it back to the same Int32.
				value= (int)tmp;
			}
			else
			{
				value= 0;
			}
		}

		/// <summary>
		/// Dencodes an Int32 value
		/// </summary>
		/// <returns>Returns value encoded in byte buffer, or 0 if the value is null</returns>
		public int GetInt()
		{
			bool isnull;
			ulong tmp;
			this.GetUInt64(out tmp, out isnull);
			if (!isnull)
			{
				return (int)tmp;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Dencodes an UInt64 value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetUInt64(out ulong value, out bool isnull)
		{
			// The bits of the first byte choose the layout. A set high bit means 1 byte with 7
			// data bits. 01 means 2 bytes, 001 means 3, 0001 means 4 and 00001 means 5. Each of
			// these keeps the low data bits in the first byte and the rest in the following bytes,
			// little-endian. For 6 to 9 bytes the low 3 bits hold 1 to 4, followed by 5 to 8 plain
			// little-endian bytes.
			byte b= this.m_buffer[this.m_read_pos];
			if (b == INT_PREFIX_NULL || this.m_buffer[this.m_read_pos] == INT_PREFIX_EMPTY) 
			{
				value= 0;
				isnull= true;
				moveForwardRead(1);
				return;
			} 
			else if ((b & 128) != 0) 
			{
				value= (uint) (b & 127);
				moveForwardRead(1);
			} 
			else if ((b & 64) != 0) 
			{
				// Example: bytes 0x6C 0x04 give 0x2C + (4 << 6) = 44 + 256 = 300.
				value= (ulong)(b & 63) | ((ulong) this.m_buffer[m_read_pos + 1]) << 6;
				moveForwardRead(2);
			} 
			else if ((b & 32) != 0) 
			{
				value= (ulong)(b & 31)
					| ((ulong) this.m_buffer[m_read_pos + 1]) << 5
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 13;
				moveForwardRead(3);
			} 
			else if ((b & 16) != 0) 
			{
				value= (ulong)(b & 15)
					| ((ulong) this.m_buffer[m_read_pos + 1]) << 4
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 12
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 20;
				moveForwardRead(4);
			} 
			else if ((b & 8) != 0) 
			{
				value= (ulong)(b & 7)
					| ((ulong) this.m_buffer[m_read_pos + 1]) << 3
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 11
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 19
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 27;
				moveForwardRead(5);
			} 
			else if ((b & 7) == 1)
			{
				value= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32;
				moveForwardRead(6);

			} 
			else if ((b & 7) == 2)
			{
				value= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32
					| ((ulong) this.m_buffer[m_read_pos + 6]) << 40;
				moveForwardRead(7);

			} 
			else if ((b & 7) == 3)
			{
				value= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32
					| ((ulong) this.m_buffer[m_read_pos + 6]) << 40
					| ((ulong) this.m_buffer[m_read_pos + 7]) << 48;
				moveForwardRead(8);

			}
			else if ((b & 7) == 4)
			{
				value= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32
					| ((ulong) this.m_buffer[m_read_pos + 6]) << 40
					| ((ulong) this.m_buffer[m_read_pos + 7]) << 48
					| ((ulong) this.m_buffer[m_read_pos + 8]) << 56;
				moveForwardRead(9);

			}
			else
			{
				// An unrecognised first byte is reported as null and the read position is not
				// moved.
				isnull= true;
				value= 0;
				return;
			}
			isnull= false;
		}


		/// <summary>
		/// Dencodes an Int64 value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetInt64(out long value, out bool isnull)
		{
			byte b= this.m_buffer[this.m_read_pos];
			if (b == INT_PREFIX_NULL || this.m_buffer[this.m_read_pos] == INT_PREFIX_EMPTY) 
			{
				value= 0;
				isnull= true;
				moveForwardRead(1);
				return;
			}

			bool is_negative;
			ulong tmp;
			int advance_length;

			if ((b & 128) != 0) 
			{
				tmp= (ulong)(b & 127);
				// The top data bit of each layout is its sign bit, here bit 6 of 7.
				is_negative= (tmp & 0x0000000000000040ul) != 0;
				advance_length= 1;

			} 
			else if ((b & 64) != 0) 
			{

				tmp= (ulong)(b & 63)
					|  (((ulong) this.m_buffer[m_read_pos + 1]) << 6);
				is_negative= (tmp & 0x0000000000002000ul) != 0;
				advance_length= 2;

			} 
			else if ((b & 32) != 0) 
			{
				tmp= (ulong)(b & 31)
					| (((ulong) this.m_buffer[m_read_pos + 1]) << 5)
					| (((ulong) this.m_buffer[m_read_pos + 2]) << 13);
				is_negative= (tmp & 0x0000000000100000ul) != 0;
				advance_length= 3;
			} 
			else if ((b & 16) != 0) 
			{
				tmp= (ulong)(b & 15)
					| ((ulong) this.m_buffer[m_read_pos + 1]) << 4
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 12
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 20;
				is_negative= (tmp & 0x0000000008000000ul) != 0;
				advance_length= 4;
			} 
			else if ((b & 8) != 0) 
			{
				tmp= (ulong)(b & 7)
					| ((ulong) this.m_buffer[m_read_pos + 1]) << 3
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 11
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 19
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 27;
				is_negative= (tmp & 0x0000000400000000ul) != 0;
				advance_length= 5;
			} 
			else if ((b & 7) == 1)
			{
				tmp= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32;
				is_negative= (tmp & 0x0000008000000000ul) != 0;
				advance_length= 6;

			} 
			else if ((b & 7) == 2)
			{
				tmp= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32
					| ((ulong) this.m_buffer[m_read_pos + 6]) << 40;
				is_negative= (tmp & 0x0000800000000000ul) != 0;
				advance_length= 7;

			} 
			else if ((b & 7) == 3)
			{
				tmp= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32
					| ((ulong) this.m_buffer[m_read_pos + 6]) << 40
					| ((ulong) this.m_buffer[m_read_pos + 7]) << 48;
				is_negative= (tmp & 0x0080000000000000ul) != 0;
				advance_length= 8;

			}
			else if ((b & 7) == 4)
			{
				tmp= (ulong)this.m_buffer[m_read_pos + 1]
					| ((ulong) this.m_buffer[m_read_pos + 2]) << 8
					| ((ulong) this.m_buffer[m_read_pos + 3]) << 16
					| ((ulong) this.m_buffer[m_read_pos + 4]) << 24
					| ((ulong) this.m_buffer[m_read_pos + 5]) << 32
					| ((ulong) this.m_buffer[m_read_pos + 6]) << 40
					| ((ulong) this.m_buffer[m_read_pos + 7]) << 48
					| ((ulong) this.m_buffer[m_read_pos + 8]) << 56;
				is_negative= (tmp & 0x8000000000000000ul) != 0;
				advance_length= 9;

			}
			else
			{
				isnull= true;
				value= 0;
				return;
			}

			moveForwardRead(advance_length);
			isnull= false;
			if (is_negative)
			{
				// The byte count indexes sign_mask, which fills every bit above the encoded width.
				value= (long) (tmp | sign_mask[advance_length]);
			}			
			else
			{
				value= (long) tmp;
			}
		}

		/// <summary>
		/// Dencodes a Double value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetDouble(out double value, out bool isnull)
		{
			long mantiss;
			this.GetInt64(out mantiss, out isnull);
			if (isnull)
			{
				value= 0;
				return;
			}
			long exp;

			this.GetInt64(out exp, out isnull);
			// Exponents must lie in -18..18 so they can index powers10.
			if (exp <= -powers10.Length || exp >= powers10.Length)
			{
				throw new FormatException("Encoded exponent is out of range");
			}
			// A value is mantissa times 10^exp. For example, mantissa 125 with exponent -2 decodes
			// to 1.25.
			if (exp <= -1L) 
			{
				value= ((double) mantiss) / ((double) powers10[- exp]);
			} 
			else 
			{
				value= mantiss * (double) powers10[exp];
			}
		}

		/// <summary>
		/// Decodes a Decimal value
		/// </summary>
		/// <param name="isnull">'out' parameter value will be set to true if the value in buffer is null</param>
		/// <returns>Returns value encoded in byte buffer</returns>
		public System.Decimal GetDecimal(out bool isnull)
		{
			long unscaled;
			long scale;

			this.GetInt64(out unscaled, out isnull);
			if (isnull)
				return new System.Decimal(0);

			this.GetInt64(out scale, out isnull);
			// Scale must lie in -28..18. -28 is the smallest scale System.Decimal allows, and 18
			// is the largest power in powers10.
			if (scale < -28 || scale >= powers10.Length)
			{
				throw new FormatException("Encoded scale is out of range");
			}
			// A negative scale becomes the decimal scale directly. For example, 12345 with scale
			// -2 gives 123.45. A positive scale is multiplied into the value instead, so 12 with
			// scale 3 gives 12000 at scale 0; a product beyond the long range throws
			// OverflowException.
			if (scale < 0)
			{
				scale = -scale;
			}
			else
			{
				unscaled = checked(unscaled * powers10[(int) scale]);
				scale = 0;
			}
			bool is_negative;
			if (unscaled < 0)
			{
				is_negative = true;
				unscaled = - unscaled;
			}
			else
			{
				is_negative = false;
			}
			// The low 64 bits of the magnitude go into the decimal's lo and mid words, and the
			// sign travels separately.
			return new System.Decimal((int) (unscaled & 0xffffffffL), 
				(int) (unscaled >> 32),
				 0,
				is_negative,
				(byte)scale);
		}

		/// <summary>
		/// Dencodes a Boolean value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetBool(out bool value, out bool isnull)
		{
			ulong tmp;
			this.GetUInt64(out tmp, out isnull);
			if (isnull)
			{
				value= false;
				return;
			}
			if (tmp != 0)
			{
				value= true;
			}
			else
			{
				value= false;
			}
		}

		/// <summary>
		/// Dencodes a String value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetString(out string value, out bool isnull)
		{
			ulong length;
			this.GetUInt64(out length, out isnull);
			if (isnull)
			{
				value= null;
				return;
			}
			// Throws FormatException before UTF-8 decoding if the declared length runs past the
			// buffer end.
			checkAvailable(length);
			value= System.Text.Encoding.UTF8.GetString(m_buffer, m_read_pos, (int) length);
			moveForwardRead((int) length);
		}

		/// <summary>
		/// Dencodes a String value based on a dicitonary
		/// </summary>
		/// <param name="dict">Current dictionary of known strings and values</param>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetString(EncodingDictionary dict, out string value, out bool isnull)
		{
			ulong type;
			GetUInt64(out type, out isnull);
			// Only the type code is compared here. A null type reads as 0 and so takes the
			// Modified branch.
			if ((int)type == (int)DictionaryKeyTypes.Modified)
			{
				ulong id;
				GetUInt64(out id, out isnull);
				GetString(out value, out isnull);
				// Stores the new value under id so that later messages can refer to it by key
				// alone.
				dict.SetValue(id, value);
			} 
			else 
			{
				dict.GetValue(type, out value);
			}
		}

		/// <summary>
		/// Dencodes a Binary value
		/// </summary>
		/// <param name="value">Returns value encoded in byte buffer</param>
		/// <param name="isnull">Returns true if value is null, otherwise false</param>
		public void GetBinary(out string value, out bool isnull)
		{
			System.String str= "";
			ulong length;

			this.GetUInt64(out length, out isnull);
			if (!isnull)
			{
				checkAvailable(length);
				int i;
				for(i= 0; i < (int)length; i++)
				{
					// Each byte is prepended, so the hex string lists the last byte first. For
					// example, bytes 01 02 give "0201". A null value gives an empty string.
					str= m_buffer[m_read_pos].ToString("x2") + str;
					m_read_pos++;
				}
			}
			value= str;
		}

		/// <summary>
		/// Dencodes a Datetime value
		/// </summary>
		/// <param name="value">Parameter will be set to local datetime value of the encoded timestamp in the byte buffer</param>
		/// <param name="isnull">Parameter will be set to true if value is null (no other value will be set)</param>
		/// <param name="referenceTime">Reference time when writing and it's used to transform timestamps into smaller values</param>
		public void GetDateTime(ref DateTime value, out bool isnull, Int64 referenceTime)
		{
			Int64 value_int;
			GetInt64(out value_int, out isnull);
			if (!isnull)
			{
				// The encoded number is a millisecond offset from referenceTime, which is itself
				// milliseconds from RenlefenEpochUtc. The result is converted to local time.
				value= RenlefenEpochUtc.AddMilliseconds(value_int + referenceTime).ToLocalTime();
			} 
		}

        /// <summary>
        /// Dencodes a Byte value
        /// </summary>
        public Byte GetByte()
        {
            Byte retval= this.m_buffer[this.m_read_pos];
            moveForwardRead(1);
            return (retval);
        }
		
		private void moveForwardRead(int bytes)
		{
			this.m_read_pos+= bytes;
		}

		private void checkAvailable(ulong length)
		{
			// The first test keeps the subtraction below from going negative and wrapping when
			// cast to ulong.
			if (this.m_read_pos > this.m_buffer.Length
				|| length > (ulong)(this.m_buffer.Length - this.m_read_pos))
			{
				throw new FormatException("Encoded length exceeds buffer");
			}
		}

		private void moveForwardWrite(int bytes)
		{
			this.m_write_pos+= bytes;
		}

		public int GetPos()
		{
			return this.m_read_pos;
		}

		public bool GetEof()
		{
			return this.m_read_pos >= this.m_write_pos;
		}

		/// <summary>
		/// Returns the number of bytes AddUInt64 will use. The comparisons are strict, so 127
		/// already needs 2 bytes, even though 7 bits could hold it.
		/// </summary>
		private System.UInt64 GetLengthUInt64(ulong value)
		{
			if (value < 127) 
			{
				return 1;
			} 
			else if (value < 16383) 
			{
				return 2;
			} 
			else if (value < 2097151) 
			{
				return 3;
			} 
			else if (value < 268435455) 
			{
				return 4;
			} 
			else if (value < 34359738367L) 
			{
				return 5;
			} 
			else if (value < 1099511627775L)
			{
				return 6;
			}
			else if (value < 281474976710655L)
			{
				return 7;
			}
			else if (value < 72057594037927935L)
			{
				return 8;
			}

			return 9;
		}

		/// <summary>
		/// Byte count for a signed value. Each width has one fewer usable bit because its top bit
		/// is the sign. For example, -64..62 fits in 1 byte.
		/// </summary>
		private System.Int32 GetLengthInt64(long value)
        {
			if (value < 0)
			{
				if (value >= -64)
				{
					return 1;
				} 
				else if (value >= - 8192)
				{
					return 2;
				} 
				else if (value >= - 1048576)
				{
					return 3;
				}
				else if (value >= - 134217728)
				{
					return 4;
				}
				else if (value >= - 17179869184L)
				{
					return 5;
				}
				else if (value >= - 549755813888L)
				{
					return 6;
				}
				else if (value >= - 140737488355328L)
				{
					return 7;
				}
				else if (value >= - 36028797018963968L)
				{
					return 8;
				}
				return 9;
			}

			// Non-negative values stay below the width's sign bit so that GetInt64 does not read
			// them as negative.
			if (value < 63)
			{
				return 1;
			} 
			else if (value < 8191)
			{
				return 2;
			} 
			else if (value < 1048575)
			{
				return 3;
			}
			else if (value < 134217727)
			{
				return 4;
			}
			else if (value < 17179869183L)
			{
				return 5;
			}
			else if (value < 549755813887L)
			{
				return 6;
			}
			else if (value < 140737488355327L)
			{
				return 7;
			}
			else if (value < 36028797018963967L)
			{
				return 8;
			}
			return 9;
		}

		/// <summary>
		/// Encodes an UInt64 value into a byte buffer
		/// </summary>
		/// <param name="value">Value to encode</param>
		public void AddUInt64(System.UInt64 value)
		{
			ulong length= GetLengthUInt64(value);

			if (length == 1)
			{
				value= value | 128;
				this.m_buffer[this.m_write_pos]= (byte) value;

			}
			else if (length == 2)
			{
				// Shifting by the byte count makes room for the prefix bits in the first byte. The
				// low byte is then shifted back and tagged. For example, 300 becomes 0x6C 0x04.
				value= value << (int) length;
				value= (value & 0xffffffffffffff00) | ((value & 0xff) >> 2) | 0x40;

				this.m_buffer[this.m_write_pos]= (byte) value;
				this.m_buffer[this.m_write_pos + 1]= (byte) (value >> 8);
			}
			else if (length == 3)
			{
				value= value << (int) length;
				value= (value & 0xffffffffffffff00) | ((value & 0xff) >> 3) | 0x20;
				
				this.m_buffer[this.m_write_pos]= (byte) value;
				this.m_buffer[this.m_write_pos + 1]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 16);
			}
			else if (length == 4)
			{
				value= value << (int) length;
				value= (value & 0xffffffffffffff00) | ((value & 0xff) >> 4) | 0x10;

				this.m_buffer[this.m_write_pos]= (byte) value;
				this.m_buffer[this.m_write_pos + 1]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 16);
				this.m_buffer[this.m_write_pos + 3]= (byte) (value >> 24);
			}
			else if (length == 5)
			{
				value= value << (int) length;
				value= (value & 0xffffffffffffff00) | ((value & 0xff) >> 5) | 0x08;

				this.m_buffer[this.m_write_pos]= (byte) value;
				this.m_buffer[this.m_write_pos + 1]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 16);
				this.m_buffer[this.m_write_pos + 3]= (byte) (value >> 24);
				this.m_buffer[this.m_write_pos + 4]= (byte) (value >> 32);
			} 
			else if (length == 6)
			{
				// The first byte holds only the byte count marker (1 to 4 for 6 to 9 bytes),
				// followed by the plain little-endian value.
				this.m_buffer[this.m_write_pos]= 1;
				this.m_buffer[this.m_write_pos + 1]= (byte) value;
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 3]= (byte) (value >> 16);
				this.m_buffer[this.m_write_pos + 4]= (byte) (value >> 24);
				this.m_buffer[this.m_write_pos + 5]= (byte) (value >> 32);
			} 
			else if (length == 7)
			{
				this.m_buffer[this.m_write_pos]= 2;
				this.m_buffer[this.m_write_pos + 1]= (byte) value;
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 3]= (byte) (value >> 16);
				this.m_buffer[this.m_write_pos + 4]= (byte) (value >> 24);
				this.m_buffer[this.m_write_pos + 5]= (byte) (value >> 32);
				this.m_buffer[this.m_write_pos + 6]= (byte) (value >> 40);

			}
			else if (length == 8)
			{
				this.m_buffer[this.m_write_pos]= 3;
				this.m_buffer[this.m_write_pos + 1]= (byte) value;
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 3]= (byte) (value >> 16);
				this.m_buffer[this.m_write_pos + 4]= (byte) (value >> 24);
				this.m_buffer[this.m_write_pos + 5]= (byte) (value >> 32);
				this.m_buffer[this.m_write_pos + 6]= (byte) (value >> 40);
				this.m_buffer[this.m_write_pos + 7]= (byte) (value >> 48);

			}
			else if (length == 9)
			{
				this.m_buffer[this.m_write_pos]= 4;
				this.m_buffer[this.m_write_pos + 1]= (byte) value;
				this.m_buffer[this.m_write_pos + 2]= (byte) (value >> 8);
				this.m_buffer[this.m_write_pos + 3]= (byte) (value >> 16);
				this.m_buffer[this.m_write_pos + 4]= (byte) (value >> 24);
				this.m_buffer[this.m_write_pos + 5]= (byte) (value >> 32);
				this.m_buffer[this.m_write_pos + 6]= (byte) (value >> 40);
				this.m_buffer[this.m_write_pos + 7]= (byte) (value >> 48);
				this.m_buffer[this.m_write_pos + 8]= (byte) (value >> 56);

			} 
			this.moveForwardWrite((int)length);
		}

		/// <summary>
		/// Encodes an Int32 value into a byte buffer
		/// </summary>
		/// <param name="value">Value to encode</param>
		public void AddInt(System.Int32 value)
		{
			// A negative int is sign-extended to 64 bits and therefore always takes the 9-byte
			// form.
			this.AddUInt64((UInt64) value);
		}

		/// <summary>
		/// Encodes a NULL value into a byte buffer
		/// </summary>
		/// <param name="value">Dummy string object to keep function signatures equal</param>
		public void AddNull(System.String value)
		{
			// Writes a single zero byte, which every decoder reads as null.
			this.m_buffer[this.m_write_pos]= INT_PREFIX_NULL;
			m_write_pos++;
		}

		/// <summary>
		/// Encodes a String value into a byte buffer
		/// </summary>
		/// <param name="value">Value to encode</param>
		public void AddString(System.String value)
		{
			byte[] buffer= System.Text.Encoding.UTF8.GetBytes(value);
			this.AddUInt64((UInt64) buffer.Length);
			// Writes at the current position with no capacity check. A buffer that is too small
			// makes CopyTo throw.
			buffer.CopyTo(m_buffer, this.m_write_pos);
			moveForwardWrite(buffer.Length);
		}

		/// <summary>
		/// Encodes a byte buffer into byte buffer
		/// </summary>
		/// <param name="buf">Value to encode</param>
		public void Add(System.Byte[] buf)
		{
			buf.CopyTo(m_buffer, this.m_write_pos);
			moveForwardWrite(buf.Length);
		}

		/// <summary>
		/// Encodes a binary value into byte buffer
		/// </summary>
		/// <param name="buf">Value to encode</param>
		/// <param name="start">Index in source buffer to start encoding from</param>
		/// <param name="length">Number of bytes to encode</param>
		public void Add(System.Byte[] buf, int start, int length)
		{
			int i;
			for(i= 0; i < length; i++)
			{
				m_buffer[m_write_pos++]= buf[start + i];
			}
		}

		/// <summary>
		/// Returns the internal byte buffer, it should not be expected to be
		/// filled up completely as only parts of the buffer may have been used
		/// </summary>
		public System.Byte[] Buffer 
		{
			get
			{
				return this.m_buffer;
			}
		}

		/// <summary>
		/// Returns the number of bytes written into the byte buffer
		/// </summary>
		public int Length 
		{
			get
			{
				return m_write_pos;
			}
		}

        /// <summary>
        /// Function that will rewind the read-pointer of the buffer the write
        /// pointer stays unchanged, and the new read pointer is placed at the 
        /// beginning of the buffer.
        /// </summary>
        public void Rewind()
        {
            this.m_read_pos = 0;
        }

		/// <summary>
		/// Must be called after the body is written, because the length comes from the write
		/// position. Only the top two bits of flags are kept, and message_type fills the lower
		/// bits. Bit 32 marks a 2-byte little-endian length once the body passes 255 bytes. A
		/// message_id of -1 or less adds no id byte. Otherwise the id's low byte goes out with bit
		/// 128 set.
		/// </summary>
		public void CreateHeader(byte flags, byte message_type, int message_id)
		{
			this.m_message_type= message_type;
			this.m_message_id= message_id;
			flags&= (byte)192;
			flags|= (byte)message_type;
			if (m_write_pos > 255) {
				flags|= (byte)32;
				this.m_header[1]= (byte) (m_write_pos);
				this.m_header[2]= (byte) (m_write_pos >> 8);
				this.m_headerSize= 3;
			} else {
				this.m_header[1]= (byte) (m_write_pos);
				this.m_headerSize= 2;
			}
			this.m_header[0]= flags;
			if (message_id > -1) {
				this.m_header[this.m_headerSize++]= (byte) (message_id | 128); 
			}
		}

		/// <summary>
		/// Returns the buffer containing the header part of an application message
		/// </summary>
		public System.Byte[] Header 
		{
			get
			{
				return this.m_header;
			}
		}

		/// <summary>
		/// Returns number of bytes changed in m_header buffer after CreateHeader was called
		/// </summary>
		public int HeaderSize 
		{
			get
			{
				return this.m_headerSize;
			}
		}

		public System.Byte MessageType 
		{
			get
			{
				return this.m_message_type;
			}
		}

		public System.Int32 MessageId
		{
			get
			{
				return this.m_message_id;
			}
		}

		private System.Byte[] m_buffer= null;
		private int m_read_pos= 0;
		private int m_write_pos;

		private int m_headerSize= 0;
		private readonly System.Byte[] m_header= new System.Byte[10];
		private System.Byte m_message_type;
		private System.Int32 m_message_id;
	}
}
