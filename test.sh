#!/usr/bin/env bash
# Baut Programm, Stand-ins und Tests, startet die Server der Tests und führt die Tests unter Wine aus.
set -euo pipefail
cd "$(dirname "$0")"
pakete="wine64 xvfb dovecot-imapd"
if ! dpkg -s $pakete >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $pakete
fi
rid=win-x64; [ "$(uname -m)" = aarch64 ] && rid=win-arm64

dotnet publish src -c Release -r $rid --self-contained -o out/app
dotnet publish tests -c Release -r $rid --self-contained -o out/tests
# >>> Aufgabenplanung (schtasks, powershell, dism)
dotnet publish stubs/Aufgabenplanung -c Release -r $rid --self-contained -p:PublishSingleFile=true -p:PublishTrimmed=true -o out/aufgabenplanung
for d in out/app out/tests; do
  for n in schtasks powershell dism; do cp out/aufgabenplanung/Aufgabenplanung.exe $d/$n.exe; done
done
# <<< Aufgabenplanung

export WINEPREFIX=$(mktemp -d) WINEDEBUG=-all
pids=()
aufraeumen() {
  wineserver -k 2>/dev/null || true
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  rm -rf "$WINEPREFIX"
}
trap aufraeumen EXIT
DISPLAY= wineboot -i
wineserver -w   # erst enden lassen, was ohne Anzeige lief, sonst scheitern spätere Fenster
export LANVEDOR_APP=$(winepath -w "$PWD/out/app/LanvedorSystemCleaner.exe")
# >>> Mailserver und dovecot
dotnet build stubs/MailServer -c Release -o out/mailserver
frei() { local p; while p=$((20000 + RANDOM % 20000)); (: > /dev/tcp/127.0.0.1/$p) 2>/dev/null; do :; done; echo $p; }
warten() { for _ in $(seq 100); do (: > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.1; done; echo "Port $1 antwortet nicht" >&2; return 1; }
mail=$(mktemp -d); chmod 711 "$mail"   # dovecot liest die Mails als nobody
trap 'aufraeumen; rm -rf "$mail"' EXIT
ms_port=$(frei); imap_port=$(frei)
dotnet out/mailserver/MailServer.dll "$ms_port" tests/daten/mailserver.json > out/mailserver.log 2>&1 &
pids+=($!)
sed -e "s#@ORDNER@#$mail#g" -e "s#@PORT@#$imap_port#g" stubs/dovecot/dovecot.conf > "$mail/dovecot.conf"
cp stubs/dovecot/passwd "$mail/passwd"
install -d -o nobody -g nogroup "$mail/mail"
dovecot -F -c "$mail/dovecot.conf" &
pids+=($!)
warten "$ms_port"; warten "$imap_port"
export LANVEDOR_MAILSERVER=http://127.0.0.1:$ms_port LANVEDOR_IMAP_PORT=$imap_port
# <<< Mailserver und dovecot
# Der Ordnerdialog braucht eine Anzeige.
Xvfb -displayfd 3 -nolisten tcp 3>"$WINEPREFIX/anzeige" 2>/dev/null &
pids+=($!)
until [ -s "$WINEPREFIX/anzeige" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$WINEPREFIX/anzeige")

set +e
wine out/tests/LanvedorTests.exe 2>&1 | tee out/tests.log
rc=${PIPESTATUS[0]}
# Die Schlusszeile von xunit als "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/tests.log | tail -1 \
  | while read t e f s; do echo "$((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; done
exit $rc
