/*
 * Encrypts and decrypts byte arrays with Rijndael in CBC mode under a key derived from a
 * passphrase, and wraps streams in encrypting or decrypting crypto streams. Encrypt picks a random
 * salt length and iteration count, derives the key with PasswordDeriveBytes, and writes a header
 * of total length, salt size, iteration count and salt ahead of the ciphertext. Decrypt reads that
 * header back to derive the same key, so both sides need the same passphrase, IV, algorithm name
 * and key size. The stream methods skip derivation and use the passphrase's first 16 UTF-8 bytes
 * as the key.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
		public class Encryption : IEncryption
		{
				#region Constants
				private const int SALT_LENGTH = 10;
				private const int KEY_SIZE = 256;
				private const String ALGORITHM = "SHA256";
				private const int MAX_ITERATIONS = 5;
				private const int MAX_SALT_LENGTH = 10;
				#endregion

				#region Constructor
				public Encryption()
				{
						_random = new Random();
				}
				#endregion

				#region Encrypt
				public byte[] Encrypt(byte[] data, string passphrase, byte[] iv)
				{
						// A length of -1 means the whole array is used; KEY_SIZE of 256 bits gives
						// a 32-byte key.
						return Encrypt(data, passphrase, iv, ALGORITHM, KEY_SIZE, -1);
				}
				// Setup
				public byte[] Encrypt(byte[] data, String passphrase, byte[] iv, String algorithm, int keysize, int length)
				{
						byte[] result;
						using(RijndaelManaged rm = new RijndaelManaged())
						{
								// Get some random bytes
                int saltsize = _random.Next(3, MAX_SALT_LENGTH);
								// The upper bound of Random.Next is exclusive, so the salt is 3 to
								// 9 bytes long; its size goes into the header because the salt
								// bytes are written without a length prefix.
								byte[] salt = new byte[saltsize];
								using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
								{
										rng.GetBytes(salt);
								}

								// Hash several times
								int iters = _random.Next(2, MAX_ITERATIONS);
								// The upper bound is exclusive here too, so iters is 2 to 4;
								// Decrypt must use the same salt, iteration count and algorithm
								// name to derive the same key.
								PasswordDeriveBytes pdb = new PasswordDeriveBytes( passphrase, salt, algorithm, iters);

								// 256-bit key
								byte[] key = pdb.GetBytes(keysize / 8);
								rm.Mode = CipherMode.CBC;

								ICryptoTransform encryptor = rm.CreateEncryptor(key, iv);
								using(MemoryStream ms = new MemoryStream())
								{
										using (BinaryWriter writer = new BinaryWriter(ms))
										{
												// Reserves four bytes for the total length, patched
												// after encryption; with a 7-byte salt the header is
												// 4 + 4 + 4 + 7 = 19 bytes.
												writer.Write(0);
												// More easily store where to fetch the salt
												writer.Write(saltsize);
												writer.Write(iters);
												// Store the salt that we want to pass
												writer.Write(salt);

												using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
												{
														cs.Write(data, 0, length == -1 ? data.Length : length);
														// The final padded block must be written before the
														// length is patched, so ms.Length covers header and
														// all ciphertext.
														cs.FlushFinalBlock();
														writer.Seek(0, SeekOrigin.Begin);
														// Overwrites the first four bytes with the total
														// output length, header included.
														writer.Write((int) ms.Length);
												}
										}
										// ToArray still returns the bytes after closing the writer
										// and crypto stream has closed ms.
										result = ms.ToArray();
								}
						}
						return result;
				}
				#endregion

				#region Decrypt
				public byte[] Decrypt(byte[] data, string passphrase, byte[] iv)
				{
						return Decrypt(data, passphrase, iv, ALGORITHM, KEY_SIZE, -1);
				}
				public byte[] Decrypt(byte[] data, String passphrase, byte[] iv, String algorithm, int keysize, int length)
				{
						// CBC plaintext is never longer than the ciphertext, and data also holds
						// the header, so data.Length bytes are enough.
						byte[] buffered = new byte[data.Length];

						byte[] result;
						using(RijndaelManaged rm = new RijndaelManaged())
						{
								using (MemoryStream ms = new MemoryStream(length == -1 ? data.Length : length))
								{
										ms.Write(data, 0, length == -1 ? data.Length : length);
										// Skips the four-byte total length written by Encrypt and
										// starts at the salt size.
										ms.Seek(4, SeekOrigin.Begin);

										int iters = 0;
										int saltsize = 0;
										
										byte[] salt;
										BinaryReader reader = new BinaryReader(ms);
										try
										{
												saltsize = reader.ReadInt32();
												iters = reader.ReadInt32();
												// After the salt, the position sits on the first
												// ciphertext byte, which is where the CryptoStream
												// starts reading.
												salt = reader.ReadBytes(saltsize);

												PasswordDeriveBytes pdb = new PasswordDeriveBytes( passphrase, salt, algorithm, iters);

												// 256-bit key
												byte[] key = pdb.GetBytes(keysize / 8);
												rm.Mode = CipherMode.CBC;

												ICryptoTransform decryptor = rm.CreateDecryptor(key, iv);
												using(CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
												{
														int totalLength = cs.Read(buffered, 0, buffered.Length);
														result = new byte[totalLength];
														// result is trimmed to totalLength, the number of
														// plaintext bytes this Read returned.
														System.Buffer.BlockCopy(buffered, 0, result, 0, totalLength);
												}
										} // End of try
										finally
										{
												if(reader != null)
												{
														// Disposing the reader also closes ms; the enclosing
														// using then disposes it again.
														reader.Dispose();
												}
										}
								}
						} // End using var rm
						return result;
				}
				#endregion
				#region Retrieve crypto stream
				public Stream GetEncryptionStream(Stream stream, String passphrase, byte[] iv)
				{
						if(passphrase.Length < 16)
						{
								// Padding with null characters to 16 makes sure the UTF-8 bytes
								// fill the 16-byte key; longer passphrases are cut to their first
								// 16 bytes.
								passphrase = passphrase.PadRight(16, '\0');
						}
						byte [] key = new byte[16];
						Array.Copy(System.Text.Encoding.UTF8.GetBytes(passphrase), key, 16);

						RijndaelManaged rj = new RijndaelManaged();
						rj.Mode = CipherMode.CBC;
						ICryptoTransform encryptor = rj.CreateEncryptor(key, iv);
						// Writing through the returned stream encrypts into the given stream;
						// closing it writes the final padded block.
						return new CryptoStream(stream, encryptor, CryptoStreamMode.Write);
				}
				public Stream GetDecryptionStream(Stream stream, String passphrase, byte[] iv)
				{
						if(passphrase.Length < 16)
						{
								passphrase = passphrase.PadRight(16, '\0');
						}
						byte [] key = new byte[16];
						Array.Copy(System.Text.Encoding.UTF8.GetBytes(passphrase), key, 16);

						RijndaelManaged rj = new RijndaelManaged();
						rj.Mode = CipherMode.CBC;
						ICryptoTransform decryptor = rj.CreateDecryptor(key, iv);
						// Reads return plaintext only if the key and IV match those given to
						// GetEncryptionStream.
						return new CryptoStream(stream, decryptor, CryptoStreamMode.Read);
				}
				#endregion
				#region Private members
				private Random _random;
				#endregion
		}
}
