# STAND-IN helpers shared by the installer stand-ins (install/*.cmd), sourced with `.`: the real
# installers are Windows batch files that download Python, PyTorch, the model weights and FFmpeg.
# Here each part puts in place what it gives on this machine, relative to the program's root (the
# folder above install/), and leaves a record of itself in install/installed/<part>.json that the
# engine stand-in's `doctor` reads: {"part": ..., "fields": {doctor fields}, "backends": [...]}.
ROOT=$(cd "$(dirname "$0")/.." && pwd)
DOWNLOAD="$ROOT/install/download"

say() { printf '%s\n' "$*"; }
fail() { printf '%s\n' "$*"; exit 1; }

# fetch <name>: stands for a download into install/download (DropDownloads removes the folder).
fetch() {
    mkdir -p "$DOWNLOAD" || fail "Не удалось создать $DOWNLOAD"
    say "Скачиваю $1…"
    printf 'stand-in download of %s\n' "$1" > "$DOWNLOAD/$1.txt"
    say "Скачано: $1"
}

# record <part> <fields JSON object> <backends JSON array>
record() {
    mkdir -p "$ROOT/install/installed" || fail "Не удалось создать install/installed"
    printf '{"part": "%s", "fields": %s, "backends": %s}\n' "$1" "$2" "$3" > "$ROOT/install/installed/$1.json"
    say "Установлено: $1"
}

# nvidia: true when this machine has an NVIDIA card with its driver.
nvidia() {
    command -v nvidia-smi >/dev/null 2>&1 || [ -e /proc/driver/nvidia/version ]
}
