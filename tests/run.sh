#!/usr/bin/env bash
# Builds the program, starts the update-server stand-in and runs one case a job.
cd "$(dirname "$0")/.." || exit 1
T=$(mktemp -d); O=$T/out; S=$O/WTUCheckProfile.xml; P=$O/Profile.xml; L=$O/WTUCheckProfile.log
mkdir -p "$T/srv" "$O/TestMode"
python3 stubs/update_server.py 18080 "$T/srv" 2> /dev/null & server=$!
trap 'kill $server; rm -rf "$T"' EXIT
dotnet build src -o "$O" -v q || exit 1
profile() { echo "<Profile><Version>$1</Version><AutoDiskClean>0</AutoDiskClean></Profile>" > "$2"; }
setting() { sed -i "s|<$1>.*</$1>|<$1>$2</$1>|" "$S"; }
run() { dotnet "$O/WTUCheckProfile.dll" "$@" > /dev/null 2>&1; code=$?; }
has() { grep -q "<$1>$2</$1>" "${3:-$S}"; }
pass=0; fail=0
check() { if eval "$2"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }

setting ServerUrl http://localhost:18080/; profile 1 "$P"; profile 2 "$T/srv/Profile.xml"
run 1 0
check update '[ $code = 0 ] && has Version 2 $P && has AutoDiskClean 1 $P && has AutoClickClose 0 $P && has LastVersion 2 && has UpdateCount 1 && has CheckCount 1'
run 1 1
check 'nothing newer' 'tail -1 $L | grep -q "returned with 0x00001000" && has CheckCount 2 && has LastVersion 2'
sleep 30 & busy=$!; setting ProcessName sleep; profile 3 "$T/srv/Profile.xml"
run 1 1; kill $busy
check 'tool running' 'has Version 2 $P'
profile T "$O/TestMode/Profile.xml"; setting TestMode 1
run 1 1
check 'test mode' '[ $code = 0 ] && has Version T $P && has LastVersion T'
setting TestModeErr 7; run 1 1
check 'test-mode error' '[ $code = 7 ]'
run 1
check 'wrong switches' '[ $code = 4 ] && tail -1 $L | grep -q "Number of args"'
rm "$S"; profile B "$P.bak"; run 1 1
check 'backup restored' '[ $code = 1 ] && has Version B $P && [ ! -e $P.bak ]'
echo "$pass passed, $fail failed"
[ $fail = 0 ]
