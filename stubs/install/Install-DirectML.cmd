#!/bin/sh
# STAND-IN for Install-DirectML.cmd (ONNX Runtime with DirectML). Here: the directml record for `doctor`.
. "$(dirname "$0")/stand-in.sh"
say "DirectML (ONNX Runtime)"
fetch onnxruntime-directml
record directml '{"directml": true, "onnxruntime": "1.20.1 (stand-in)"}' '["directml"]'
