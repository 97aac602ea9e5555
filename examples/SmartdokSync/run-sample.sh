#!/usr/bin/env bash
# The start: the ERP database (the MariaDB stand-in) with sample rows, the Smartdok stand-in
# server with a sample file, one run of the sync against both, then the server is stopped.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root="$here/../.."
bash "$root/stubs/mariadb.sh" "$here/sample/erp.sql"
data=$(mktemp)
sed "s/TODAY/$(date +%F)/" "$here/sample/smartdok.json" > "$data"
dotnet build "$root/stubs/SmartdokServer" -nologo -v q >/dev/null
dotnet build "$here" -nologo -v q >/dev/null
dotnet "$root/stubs/SmartdokServer/bin/Debug/net10.0/SmartdokServer.dll" --urls http://127.0.0.1:5080 --data "$data" &
trap 'kill $!; rm -f "$data"' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; do sleep 0.5; done
dotnet "$here/bin/Debug/net10.0/SmartdokSync.dll" "$here/sample/settings.json" "$@"
echo "t..Import_TransMain:"
mariadb -t -e "SELECT ImportExternalID, EmployeeRef, HourActivityRef, Date, FromTime, ToTime, Dim1, OrderRef, Amount, InvoiceAmount, ArticleRef, Dim2, Dim3, Status FROM t.Import_TransMain"
