#!/bin/sh
# STAND-IN for Install-Model.cmd (YOLO weights). Here: a placeholder weights file in models/ (a small
# text file; the engine stand-in does not read it).
. "$(dirname "$0")/stand-in.sh"
say "Модель распознавания"
fetch yolo26s
mkdir -p "$ROOT/models" || fail "Не удалось создать models"
printf 'placeholder for the yolo26s.pt weights: the engine stand-in does not read them\n' > "$ROOT/models/yolo26s.pt"
say "Веса: models/yolo26s.pt"
