#!/bin/sh
# STAND-IN for Build_Portable_Env.cmd (the portable Python with PyTorch and Ultralytics, VC++ first).
# Here: runtime/python.exe, a wrapper that runs this machine's python3, and the torch and
# ultralytics records that `doctor` reads; without an NVIDIA card DirectML comes with it.
. "$(dirname "$0")/stand-in.sh"
say "Окружение: Python, PyTorch, Ultralytics"
PY=$(command -v python3) || fail "python3 не найден на этой машине"
fetch python-embed
mkdir -p "$ROOT/runtime" || fail "Не удалось создать runtime"
cat > "$ROOT/runtime/python.exe" <<WRAP
#!/bin/sh
# STAND-IN for the portable runtime's python.exe: runs this machine's python3.
PYTHONIOENCODING=utf-8 PYTHONUNBUFFERED=1 exec "$PY" "\$@"
WRAP
chmod +x "$ROOT/runtime/python.exe"
say "Python: $("$PY" --version 2>&1)"
fetch torch-cpu
record torch '{"torch": "2.7.1+cpu (stand-in)"}' '["cpu"]'
fetch ultralytics
record ultralytics '{"ultralytics": "8.3.0 (stand-in)"}' '[]'
nvidia || "$(dirname "$0")/Install-DirectML.cmd" || exit 1
say "Окружение готово"
