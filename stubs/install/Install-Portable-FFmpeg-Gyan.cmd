#!/bin/sh
# STAND-IN for Install-Portable-FFmpeg-Gyan.cmd (a portable FFmpeg build). Here: this machine's
# ffmpeg, ffprobe and ffplay linked as Tools/ffmpeg/bin/<tool>.exe.
. "$(dirname "$0")/stand-in.sh"
say "FFmpeg"
fetch ffmpeg-release
BIN="$ROOT/Tools/ffmpeg/bin"
mkdir -p "$BIN" || fail "Не удалось создать $BIN"
for t in ffmpeg ffprobe ffplay; do
    P=$(command -v $t) || fail "$t не найден на этой машине: поставьте пакет ffmpeg"
    ln -sf "$P" "$BIN/$t.exe" || fail "Не удалось положить $BIN/$t.exe"
    say "$t -> $BIN/$t.exe"
done
say "FFmpeg готов"
