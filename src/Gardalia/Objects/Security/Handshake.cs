/*
 * Holds an RSA key for a key exchange. A generating handshake has a private key and can decrypt;
 * one built from packed data has only the public key and can encrypt. Pack writes the public key
 * XML as a length-prefixed string, and Unpack or the byte-array constructor rebuild a public-only
 * provider from it, while JUnpack reads modulus and exponent as int-length-prefixed byte arrays.
 * Encrypt and Decrypt use PKCS#1 v1.5 padding and trace failures before rethrowing. Dispose clears
 * the provider and drops both key strings.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
    public class Handshake : Gardalia.Interfaces.ITransmittable, IDisposable
    {
				private string _publicKey, _privateKey;
				RSACryptoServiceProvider _rsa;
				public const int KEYSIZE = 3072;
				// Making a key pair of KEYSIZE bits takes seconds, so one pair is made per process and
				// every generating handshake takes it.
				private static string _generatedKey;
				private static readonly object _generateLock = new object();
				public Handshake() : this(true)
				{
				}
				/// <summary>
				/// With generate false no key is loaded, and _rsa stays null until Unpack or
				/// JUnpack is called.
				/// </summary>
				public Handshake(bool generate)
				{
						System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceVerbose, "Handshake Constructor");
						try
						{
								if(generate)
								{
										// These parameters are used only for the one-time
										// generation; each instance loads the shared key from XML
										// instead.
										CspParameters cspp = new CspParameters();
										cspp.ProviderType = 1;
										cspp.KeyNumber = (int)KeyNumber.Exchange;
										cspp.KeyContainerName = "Encryption.GardaliaKeyExchange." + Guid.NewGuid().ToString();
										cspp.Flags = CspProviderFlags.UseArchivableKey;

										lock(_generateLock)
										{
												// Checked under the lock so that threads building
												// handshakes at the same time make a single key
												// pair, which every later generating handshake in
												// the process reuses.
												if(_generatedKey == null)
														using(RSACryptoServiceProvider generator = new RSACryptoServiceProvider(KEYSIZE, cspp))
														{
																// The pair is kept only as XML in _generatedKey, not
																// in the key container.
																generator.PersistKeyInCsp = false;
																_generatedKey = generator.ToXmlString(true);
														}
										}
										_rsa = new RSACryptoServiceProvider();
										_rsa.FromXmlString(_generatedKey);
										// Both forms are kept, but Pack sends only the public one.
										_privateKey = _rsa.ToXmlString(true);
										_publicKey = _rsa.ToXmlString(false);
								}
						}
						catch(Exception e)
						{
								System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error in handshake constructor\r\n" + e.ToString());
						        throw;
						}
				}
        public Handshake(byte[] data)
        {
            // Do not regenerate keys just create from the data
            this.Unpack(data);            
        }
        #region Encrypt
        // Encrypt this data for operations like key exchanges
        public byte[] Encrypt(byte[] data)
        {
						try 
						{
								// False selects PKCS#1 v1.5 padding; with a KEYSIZE key the data
								// can be at most 384 - 11 = 373 bytes.
								return _rsa.Encrypt(data, false);
						} 
						catch(Exception e)
						{
								System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error in Handshake.Encrypt\r\n" + e.ToString());
								throw;
						}
        }
				#endregion
				#region Decrypt
				public byte[] Decrypt(byte[] data)
				{
						try 
						{
							// Works only when _rsa holds the private key, which is the case for a
							// generating handshake and not for one built from packed data.
							return _rsa.Decrypt(data, false);
						} 
						catch(Exception e)
						{
							System.Diagnostics.Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceError, "Error in Handshake.Decrypt\r\n" + e.ToString());
							    throw;
						}
				}
        #endregion
        #region Pack unpack
        // Pack up and unpack handshake, can be sent once and stored on either ends.
        public byte[] Pack()
        {
            byte[] result;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    // Write(string) puts a 7-bit encoded length before the UTF-8 bytes, and this
                    // is the format ReadString in Unpack expects.
                    writer.Write(_publicKey);
                }
                result = ms.ToArray();
            }
            return result;
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    _publicKey = reader.ReadString();
                }
            }
            // The new provider holds only the public key, so after this call Decrypt can no longer
            // succeed on this handshake.
            _rsa = new RSACryptoServiceProvider();
						_rsa.FromXmlString(_publicKey);
        }

				// Fallback for mac
				public void JUnpack(byte[] data)
				{
						using (MemoryStream ms = new MemoryStream(data))
						{
								using (BinaryReader reader = new BinaryReader(ms))
								{
										// Each length is a four-byte little-endian int placed
										// before its bytes.
										int nLen = reader.ReadInt32();
										Byte[] modulus = reader.ReadBytes(nLen);
										int eLen = reader.ReadInt32();
										Byte[] exponent = reader.ReadBytes(eLen);
										_rsa = new RSACryptoServiceProvider();
										RSAParameters RSAKeyInfo = new RSAParameters();
										RSAKeyInfo.Exponent = exponent;
										RSAKeyInfo.Modulus = modulus;
										// With only modulus and exponent set the provider is
										// public-only, and _publicKey keeps its old value.
										_rsa.ImportParameters(RSAKeyInfo);
								}
						}
				}
				#endregion
				#region Dispose
				public void Dispose()
				{
						try
						{
								if(_rsa != null)
								{
										// Clear releases the key before Dispose, and the finally
										// block nulls _rsa even if either call throws.
										_rsa.Clear();
										_rsa.Dispose();
								}
						}
						finally
						{
								_rsa = null;
						}

						_publicKey = null;
						_privateKey = null;
				}
				#endregion
    }
}
