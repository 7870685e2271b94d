#!/bin/sh
# Tries the program from dist/ as a user would, under Xvfb: on a fresh root the engine offer
# (declined) and the installation from the SETUP page, then the screenshot pass and the in-program
# scenarios on five sample recordings. Everything goes to $OUT (default /tmp/cyberen-try); each
# pass leaves its screenshots and scenario.txt in a folder of its own there, and misses.txt lists
# the Russian strings English lacks.
set -e
cd "$(dirname "$0")"
out=${OUT:-/tmp/cyberen-try}
rm -rf "$out"
mkdir -p "$out/data/config" "$out/videos"
cp -R dist "$out/root"
# Five recordings of one frame size, a white box crossing the frame from left to right every five
# seconds, each at its own height and time so that no two files or pictures are alike; the third
# one's box is a bus's size. The walk scenario leaves the one named last.avi without lines.
items=""
for n in 1 2 3 4 5; do
    name=clip$n; [ $n = 5 ] && name=last
    box=80x50; [ $n = 3 ] && box=200x120
    ffmpeg -v error -f lavfi -i color=black:s=640x480:r=25:d=40 -f lavfi -i color=white:s=$box:r=25 \
        -filter_complex "[0][1]overlay=x='mod(t*200+$((150 * n)),1000)-100':y=$((100 + 50 * n)):shortest=1" \
        -c:v mpeg4 -q:v 3 "$out/videos/$name.avi"
    items="$items${items:+,}{\"Path\":\"$out/videos/$name.avi\",\"Id\":\"$name\",\"Width\":640,\"Height\":480,\"Fps\":25,\"Seconds\":40}"
done
echo "{\"Items\":[$items]}" > "$out/data/config/recordings.json"

# One start of the program through Start.exe; waits until the program has ended.
pass() {
    echo "pass $1: ${2:-screenshots}"
    BRITEREL_TRAFFIC_DATA="$out/data" BRITEREL_SHOT_DIR="$out/$1" BRITEREL_SHOT_SCENARIO="$2" \
        BRITEREL_I18N_MISSES="$out/misses.txt" xvfb-run -a -s "-screen 0 1400x900x24" sh -c "mono '$out/root/Start.exe'; sleep 3
            while pgrep -f '$out/root/[A]pp/CybeRen' > /dev/null; do sleep 1; done" 2> /dev/null
    cat "$out/$1/scenario.txt" 2>/dev/null || true
}
pass offer offer
pass setup setup
pass shots ""
# The scenarios share the window and the session, so those that would undo another's check run in
# passes of their own: camera discards the edit guard leaves for the close, and work compares the
# current recording with the first one it comes back to.
pass guard walk,guard
pass scenarios camera,count,queue,browse,player,training,report
pass work work
