#!/bin/sh
# STAND-IN for Install-TensorRT.cmd (TensorRT for RTX cards). Here: the tensorrt record for `doctor`
# when the machine has an NVIDIA card; without one it refuses.
. "$(dirname "$0")/stand-in.sh"
say "TensorRT"
nvidia || fail "На этой машине нет видеокарты NVIDIA: TensorRT не ставится"
fetch tensorrt
record tensorrt '{"tensorrt": "10.9 (stand-in)"}' '["tensorrt"]'
