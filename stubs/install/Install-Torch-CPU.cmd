#!/bin/sh
# STAND-IN for Install-Torch-CPU.cmd (PyTorch for the processor). Here: the torch record for `doctor`.
. "$(dirname "$0")/stand-in.sh"
say "PyTorch для процессора"
fetch torch-cpu
record torch '{"torch": "2.7.1+cpu (stand-in)"}' '["cpu"]'
