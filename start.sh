#!/usr/bin/env bash
# Avvia il servizio su questa macchina (come root: i suoi dati stanno sotto /usr/share) con
# gli stand-in di stubs/: il pannello di prova e la fonte firme offline.
set -eu
cd "$(dirname "$0")"
export PANEL_URL=${PANEL_URL:-http://127.0.0.1:5180}
dotnet build IxveLor.slnx
bash stubs/signatures/setup.sh
dotnet stubs/Panel/bin/Debug/net10.0/Panel.dll > /dev/null &
panel=$!
trap 'kill $panel 2>/dev/null || true' EXIT
for _ in $(seq 100); do curl -s -o /dev/null "$PANEL_URL" && break; sleep 0.2; done
# PanelUrl punta al pannello di prova solo se il file impostazioni non ne ha già uno.
python3 - "$PANEL_URL" <<'PY'
import json, os, sys
path = "/usr/share/BrideMex/Shield/config.json"
cfg = json.load(open(path)) if os.path.exists(path) else {}
if not cfg.get("PanelUrl"):
    cfg["PanelUrl"] = sys.argv[1]
    os.makedirs(os.path.dirname(path), exist_ok=True)
    json.dump(cfg, open(path, "w"), indent=2)
PY
dotnet 003_IxveLorService/bin/Debug/net10.0/IxveLor.Service.dll
