#!/bin/sh
# STAND-IN for Install-OpenVINO.cmd (OpenVINO for Intel graphics). Here: the openvino record for
# `doctor`; the openvino-gpu backend only when an Intel video adapter is seen in /sys/class/drm.
. "$(dirname "$0")/stand-in.sh"
say "OpenVINO"
fetch openvino
BACKENDS='["openvino-cpu"]'
grep -qs 0x8086 /sys/class/drm/card*/device/vendor && BACKENDS='["openvino-gpu", "openvino-cpu"]'
record openvino '{"openvino": "2025.2 (stand-in)"}' "$BACKENDS"
