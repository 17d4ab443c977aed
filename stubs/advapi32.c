/*
 * Stand-in for advapi32.dll's LogonUser, which does not exist off Windows; Mono finds it as
 * libadvapi32.so. It logs on the local account of that name and gives back its uid as the
 * token, which Mono's WindowsIdentity impersonates. It checks no password and ignores the
 * domain, the logon type and the provider. An unknown name gives false.
 */
#include <pwd.h>
#include <stddef.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType,
	int provider, int *token)
{
	struct passwd *account = getpwnam(user);
	if (account == NULL)
		return 0;
	*token = (int)account->pw_uid;
	return 1;
}
