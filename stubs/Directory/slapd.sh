#!/bin/sh
# STAND-IN for Active Directory: sets up OpenLDAP's slapd (Debian's slapd package) on
# ldap://127.0.0.1:3389/ with the base dc=quarolio,dc=example, the client's DirectoryPath setting,
# and seeds one user: the logged-on user, with mail and proxyAddresses as AD keeps them.
# Usage: sh stubs/Directory/slapd.sh [state folder]    Stop: kill $(cat <state folder>/slapd.pid)
set -e
dir=${1:-/tmp/quarolio-slapd}
user=$(id -un)
[ -f "$dir/slapd.pid" ] && kill "$(cat "$dir/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$dir"
mkdir -p "$dir/db"
cat > "$dir/slapd.conf" <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
attributetype ( 1.2.840.113556.1.2.210 NAME 'proxyAddresses' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 )
objectclass ( 1.3.6.1.4.1.99999.1.1 NAME 'quarolioMailUser' AUXILIARY MAY proxyAddresses )
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $dir/slapd.pid
database mdb
suffix "dc=quarolio,dc=example"
rootdn "cn=admin,dc=quarolio,dc=example"
directory $dir/db
EOF
slapadd -q -f "$dir/slapd.conf" <<EOF
dn: dc=quarolio,dc=example
objectClass: dcObject
objectClass: organization
dc: quarolio
o: Quarolio

dn: uid=$user,dc=quarolio,dc=example
objectClass: inetOrgPerson
objectClass: quarolioMailUser
uid: $user
cn: Anna Novak
sn: Novak
mail: anna@quarolio.example
proxyAddresses: SMTP:anna@quarolio.example
proxyAddresses: smtp:a.novak@quarolio.example
proxyAddresses: X500:/o=Quarolio/cn=anna
EOF
slapd -f "$dir/slapd.conf" -h ldap://127.0.0.1:3389/
