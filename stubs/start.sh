#!/usr/bin/env bash
# Starts the stand-in backend (unless one already answers) and then the app on the stand-in phone.
# Arguments go to the phone: [URL] [--device FILE] [--data FOLDER] [--firestore FOLDER]. Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh > /dev/null
dotnet build DralaRel.slnx -v q --nologo > /dev/null
if ! (exec 3<>/dev/tcp/localhost/443) 2> /dev/null; then
  mkdir -p stubs/Backend/records
  dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --contentRoot "$PWD/stubs/Backend" > stubs/Backend/records/server.log 2>&1 &
  trap 'kill $!' EXIT
  until grep -qs "Backend ready" stubs/Backend/records/server.log; do sleep 0.2; done
fi
dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll "$@"
