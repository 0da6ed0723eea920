#!/bin/sh
# STAND-IN for an installed Outlook 2016: writes into Mono's registry what Outlook keeps there for
# a user with one mail account (Office version, default profile and the profile's account key),
# so the client finds them and writes the default signature names under that account. Outlook and
# Word themselves are not rebuilt: under Mono no running Outlook is found over COM.
# Usage: sh stubs/Outlook/outlook-profile.sh [profile name, default Outlook]
profile=${1:-Outlook}
csharp -e "
var outlook = @\"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Office\16.0\Outlook\";
Microsoft.Win32.Registry.SetValue(outlook, \"OutlookName\", \"Outlook\");
Microsoft.Win32.Registry.SetValue(outlook, \"DefaultProfile\", \"$profile\");
Microsoft.Win32.Registry.SetValue(outlook + @\"\Profiles\\$profile\9375CFF0413111d3B88A00104B2A6676\00000001\", \"clsid\", System.Guid.NewGuid().ToString(\"B\"));
"
