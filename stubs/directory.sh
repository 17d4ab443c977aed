#!/bin/bash
# The directory here: provisions a throwaway Active Directory domain corp.test (NetBIOS name CORP)
# with Samba in the folder given, on loopback only, lets anonymous reads through, seeds it from
# stubs/directory.ldif and starts samba in the background. Prints samba's process id, by which the
# caller stops it. LDAP answers on port 389, the global catalog on 3268.
set -eu
dir=$1
here=$(cd "$(dirname "$0")" && pwd)
samba-tool domain provision --realm=CORP.TEST --domain=CORP --server-role=dc --dns-backend=NONE \
	--adminpass="Adm1n-$RANDOM$RANDOM" --targetdir="$dir" \
	--option="interfaces = lo" --option="bind interfaces only = yes" \
	--option="ldap server require strong auth = no" --option="server services = ldap" \
	--option="pid directory = $dir" --option="log file = $dir/samba.log" > "$dir.provision.log" 2>&1
samba-tool forest directory_service dsheuristics 0000002 -H "$dir/private/sam.ldb" > /dev/null
samba-tool dsacl set --objectdn=DC=corp,DC=test --sddl='(A;CI;RPLCLORC;;;AN)' --action=allow \
	-H "$dir/private/sam.ldb" > /dev/null
ldbadd -H "$dir/private/sam.ldb" "$here/directory.ldif" > /dev/null
samba -s "$dir/etc/smb.conf" --foreground --no-process-group > /dev/null 2>&1 &
echo $!
