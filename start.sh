#!/usr/bin/env bash
# Starts the app on the stand-ins: stubs/Servers on its sample data at 127.0.0.1:8080, the app's
# settings pointed at it, and stubs/Device playing the phone. Usage: bash start.sh [iCloud|web.de|Google]
set -euo pipefail
cd "$(dirname "$0")"
flavour=${1:-iCloud}
dotnet build ex_cloud_synchronizer.sln -nologo -v q >/dev/null
base=http://127.0.0.1:8080/
mono stubs/Servers/bin/Debug/net48/Servers.exe stubs/Servers/data 8080 </dev/null >/dev/null &
server=$!
trap 'kill $server' EXIT
case $flavour in
    web.de) export WEBDE_CONTACTS_URL=$base WEBDE_CALENDARS_URL=$base ;;
    Google) export GOOGLE_CARDDAV_URL=${base}.well-known/carddav GOOGLE_AUTH_URL=${base}authorize GOOGLE_TOKEN_URL=${base}token ;;
    *) export ICLOUD_CONTACTS_URL=$base ICLOUD_CALENDARS_URL=$base ;;
esac
# The flavour is the string named iCloud in the app's resources.
phone=$(mktemp -d)
mkdir -p "$phone/resources"
cp -r stubs/Device/bin/Debug/net48/Resources/. "$phone/resources"
sed -i "s#<string name=\"iCloud\">iCloud</string>#<string name=\"iCloud\">$flavour</string>#" "$phone/resources/values/Strings.xml"
# Mono takes the personal folder, where the app keeps its database, from HOME at start.
HOME="$phone" mono stubs/Device/bin/Debug/net48/Device.exe "$phone" "$phone/resources"
