# STAND-IN for Check-Machine.ps1, written in sh code (not PowerShell): the powershell.exe stand-in
# runs it with sh. Reads this machine's CPU (/proc/cpuinfo), memory (/proc/meminfo), OS
# (/etc/os-release) and video adapters (lspci, else /sys/class/drm, else none) and prints one JSON
# line with the keys MachineInfo parses. No NVIDIA card is assumed to be usable here.

esc() { printf '%s' "$1" | sed 's/\\/\\\\/g; s/"/\\"/g'; }

CPU=$(sed -n 's/^model name[[:space:]]*:[[:space:]]*//p' /proc/cpuinfo 2>/dev/null | head -n 1)
KB=$(sed -n 's/^MemTotal:[[:space:]]*\([0-9]*\).*/\1/p' /proc/meminfo 2>/dev/null)
RAM=$(( (${KB:-0} + 524288) / 1048576 ))
OS=$( . /etc/os-release 2>/dev/null; printf '%s' "${PRETTY_NAME:-Linux}")

ADAPTERS=""
if command -v lspci >/dev/null 2>&1; then
    ADAPTERS=$(lspci 2>/dev/null | grep -Ei 'vga|3d controller|display' | sed 's/^[^:]*:[^:]*: //')
elif ls /sys/class/drm/card*/device/vendor >/dev/null 2>&1; then
    for d in /sys/class/drm/card*/device; do
        [ -r "$d/vendor" ] || continue
        NAME=$(sed -n 's/^DRIVER=//p' "$d/uevent" 2>/dev/null)
        ADAPTERS=$(printf '%s\n%s' "$ADAPTERS" "${NAME:-adapter} $(cat "$d/vendor"):$(cat "$d/device" 2>/dev/null)")
    done
fi
LIST=""
INTEL=false; AMD=false
OLDIFS=$IFS; IFS='
'
for a in $ADAPTERS; do
    [ -n "$a" ] || continue
    LIST="$LIST${LIST:+, }\"$(esc "$a")\""
    case "$a" in *Intel*|*0x8086*|*i915*) INTEL=true ;; esac
    case "$a" in *AMD*|*ATI*|*0x1002*|*amdgpu*) AMD=true ;; esac
done
IFS=$OLDIFS

printf '{"adapters": [%s], "nvidia": false, "nvidia_name": "", "nvidia_driver": "", "nvidia_memory_gb": 0, "intel": %s, "amd": %s, "cpu": "%s", "ram_gb": %d, "os": "%s", "torch": "cpu", "torch_version": "", "rtx": false, "tensorrt": false, "tensorrt_version": "", "card_old": false, "ffmpeg": "latest", "cuda_minimum_driver": "", "problems": [], "vcredist": true, "winget": false}\n' \
    "$LIST" "$INTEL" "$AMD" "$(esc "$CPU")" "$RAM" "$(esc "$OS")"
