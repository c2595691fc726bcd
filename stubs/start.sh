#!/usr/bin/env bash
# Builds and starts FlightMSFS under Mono with what it needs from stubs/: the SimConnect stand-in
# replaying a recorded flight (SIMCONNECT_REPLAY, default: the sample flight that
# SimConnect/sample_flight.py writes), the powershell.exe stand-in on PATH, and settings.json
# pointed at the localhost addresses of the licence and update stand-ins (and at the sample flight
# plans when no plan folder is chosen yet).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
dotnet build "$root/src/FlightMSFS.csproj" -nologo -v q >&2

config_dir="${XDG_CONFIG_HOME:-$HOME/.config}/MSFS2024_VIP"
mkdir -p "$config_dir"
python3 - "$config_dir/settings.json" "$here/SimConnect/plans" <<'PY'
import json, os, sys
path, plans = sys.argv[1], sys.argv[2]
settings = {}
if os.path.exists(path):
    try:
        with open(path, encoding="utf-8-sig") as f:
            settings = json.load(f) or {}
    except ValueError:
        settings = {}
settings["LicenseServerUrl"] = os.environ.get("LICENSE_STUB_URL", "http://localhost:8765")
settings["UpdateManifestUrl"] = os.environ.get("UPDATE_STUB_URL", "https://localhost:8766/version.json")
if not settings.get("FlightPlanFolder"):
    settings["FlightPlanFolder"] = plans
with open(path, "w", encoding="utf-8") as f:
    json.dump(settings, f, ensure_ascii=False, indent=2)
PY

if [ -z "${SIMCONNECT_REPLAY:-}" ]; then
    python3 "$here/SimConnect/sample_flight.py" "$here/SimConnect/sample-flight.csv"
    export SIMCONNECT_REPLAY="$here/SimConnect/sample-flight.csv"
fi
export MONO_TRACE_LISTENER="${MONO_TRACE_LISTENER:-Console.Out}"
export PATH="$here/powershell:$PATH"
exec mono "$root/src/bin/Debug/net48/FlightMSFS.exe" "$@"
