#!/usr/bin/env bash
# Starts the SQL Server stand-in, fastcgi-mono-server4 and nginx, and serves the page laid out in
# build/web at http://127.0.0.1:8080/Default.aspx until Ctrl-C; then stops all three by their ids.
# With "smoke": checks the page once through the real host instead, then stops them.
set -eu
cd "$(dirname "$0")/../.."
B=$PWD/build
mono $B/SqlServer.exe 1433 & sql=$!
fastcgi-mono-server4 /applications=/:$B/web /socket=tcp:127.0.0.1:9000 > $B/fastcgi.log 2>&1 & fastcgi=$!
trap 'kill $sql $fastcgi $(cat $B/nginx.pid) 2>/dev/null' EXIT
trap 'exit 130' INT TERM
nginx -p $B/ -c $PWD/src/myMvcWeb/nginx.conf
url=http://127.0.0.1:8080/Default.aspx

if [ "${1-}" != smoke ]; then
    echo "Serving $url (Ctrl-C stops)"
    wait $fastcgi
fi

# Smoke test: the first load shows its message, and a new patient posted back is added.
page=$(curl -sf --retry 60 --retry-delay 1 --retry-connrefused $url)
echo "$page" | grep -q 'id="lblMessage">Enter Patient Information<' || { echo "FAILED smoke test: first load"; exit 1; }
hidden() { echo "$page" | sed -n "s/.*id=\"$1\" value=\"\([^\"]*\)\".*/\1/p"; }
curl -sf $url --data-urlencode "__VIEWSTATE=$(hidden __VIEWSTATE)" --data-urlencode "__EVENTVALIDATION=$(hidden __EVENTVALIDATION)" \
    -d txtPatientIdentity= -d txtPatientID=SMOKE -d txtFirstName=Ada -d txtLastName=Lovelace -d txtAddressLine1=1+Main+St \
    -d txtAddressLine2= -d txtCity=London -d txtState=LN -d txtZipCode=12345 -d txtDateOfBirth=12/10/1815 -d btnSave=Save \
    | grep -q 'Patient Successfully Added' || { echo "FAILED smoke test: add a patient"; exit 1; }
echo "passed smoke test: page served, patient added"
