# Letto da test.sh e start.sh: compila tutto, scrive il freshclam.conf della fonte firme di
# prova e avvia il pannello di prova, fermato all'uscita dello script che lo legge.
export PANEL_URL=${PANEL_URL:-http://127.0.0.1:5180}
dotnet build IxveLor.slnx
bash stubs/signatures/setup.sh
dotnet stubs/Panel/bin/Debug/net10.0/Panel.dll > /dev/null &
panel=$!
trap 'kill $panel 2>/dev/null || true' EXIT
for _ in $(seq 100); do curl -s -o /dev/null "$PANEL_URL" && break; sleep 0.2; done
