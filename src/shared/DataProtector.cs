/*
 * Decrypts the service credentials that are stored DPAPI-protected in the machine's store.
 */
using System.Security.Cryptography;

namespace ixvevo.sam.shared
{
	public class DataProtector
	{
		public DataProtector()
		{
		}

		public byte[] Decrypt(byte[] cipherText, byte[] optionalEntropy)
		{
			return ProtectedData.Unprotect(cipherText, optionalEntropy, DataProtectionScope.LocalMachine);
		}
	}
}
