/*
 * Stand-in for the tool that stores the service account's credentials: encrypts a user name and
 * a password with the machine's DPAPI store and writes them as the binary values userName and
 * password into the HKLM key that the program reads. Usage: mono setreg.exe DOMAIN\name password
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

class setreg
{
	static void Main(string[] args)
	{
		RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\MellaDor\\SAM\\identity\\ASPNET_SETREG");
		key.SetValue("userName", Protect(args[0]), RegistryValueKind.Binary);
		key.SetValue("password", Protect(args[1]), RegistryValueKind.Binary);
		key.Close();
	}

	static byte[] Protect(string value)
	{
		return ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
	}
}
