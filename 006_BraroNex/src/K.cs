/*
 * Encrypts UTF-8 text to bytes and decrypts bytes back to text with DES, using one provider whose
 * key and IV are set at construction. The IV can be read or replaced between calls, and e and d
 * each build a fresh transform from the provider's current key and IV.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace BraroNex
{
	public class K
	{
		readonly DESCryptoServiceProvider provider;

		public K(byte[] key, byte[] iv)
		{			
			provider = new DESCryptoServiceProvider();
			provider.Key = key;
			provider.IV = iv;
		}
		
		public byte[] getIV()
		{
            return provider.IV;
		}
		
		public void setIV(byte[] iv)
		{
			provider.IV = iv;	
		}

		public byte[] e(string text)
		{
			// Null or empty text yields an empty array rather than a padded block, and d maps an
			// empty array back to an empty string.
			if (String.IsNullOrEmpty(text)){return new byte[0];}
			
			byte[] data = Encoding.UTF8.GetBytes(text);
			ICryptoTransform enc = provider.CreateEncryptor();
			
			using (MemoryStream msEncrypt = new MemoryStream())
			using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, enc, CryptoStreamMode.Write)){
				// Write all data to the crypto stream
				csEncrypt.Write(data, 0, data.Length);
				// FlushFinalBlock writes the padded last block, without which the output would be
				// incomplete.
				csEncrypt.FlushFinalBlock();
	
	            // Return encrypted data
	            return msEncrypt.ToArray();
			}
		}
		
		public string d(byte[] data)
		{
			// data must not be null, since its Length is read first.
			if (data.Length==0){return "";}
			ICryptoTransform dec = provider.CreateDecryptor();
			
			using (MemoryStream msEncrypt = new MemoryStream()){
				using (CryptoStream csEncrypt = new CryptoStream(msEncrypt,dec,CryptoStreamMode.Write)){
					// Write all data to the crypto stream
					csEncrypt.Write(data, 0, data.Length);
					csEncrypt.FlushFinalBlock();
		
		            // Return decrypted string
		            return Encoding.UTF8.GetString(msEncrypt.ToArray());
				}
			}
			
		}
		
	}
}
