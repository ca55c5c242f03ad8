#!/usr/bin/env bash
# Avvia il servizio su questa macchina (come root: i suoi dati stanno sotto /usr/share) con
# gli stand-in di stubs/: il pannello di prova e la fonte firme offline.
set -eu
cd "$(dirname "$0")"
source stubs/up.sh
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
dotnet IxveLor.Service/bin/Debug/net10.0/IxveLor.Service.dll
