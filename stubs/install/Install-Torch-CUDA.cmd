#!/bin/sh
# STAND-IN for Install-Torch-CUDA.cmd (PyTorch for NVIDIA, CUDA 12.8). Here: the cuda record for
# `doctor` when the machine has an NVIDIA card; without one it refuses.
. "$(dirname "$0")/stand-in.sh"
say "PyTorch для NVIDIA (CUDA 12.8)"
nvidia || fail "На этой машине нет видеокарты NVIDIA: PyTorch для CUDA не ставится"
GPU=$(nvidia-smi --query-gpu=name --format=csv,noheader 2>/dev/null | head -n 1)
fetch torch-cu128
record cuda "{\"cuda\": true, \"gpu\": \"${GPU:-NVIDIA}\"}" '["cuda", "cpu"]'
