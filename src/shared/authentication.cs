/*
 * Windows logon for the service account whose credentials the click handlers decrypt.
 */
using System.Runtime.InteropServices;

namespace ixvevo.sam.shared
{
	public class authentication
	{
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
			int dwLogonType, int dwLogonProvider, out int phToken);
	}
}
