#!/bin/sh
# Stand-in for the ollama program (Ollama is a host program and is not rebuilt): "serve" starts
# the LLM stand-in server on the port of OLLAMA_HOST; "--version" prints its version.
case "$1" in
  serve)
    host="${OLLAMA_HOST:-127.0.0.1:11434}"
    port="${host##*:}"
    exec mono "@SERVER@" "${port%%/*}" ;;
  -v|--version)
    echo "ollama version is 0.0.0-standin" ;;
  *)
    echo "stand-in ollama supports only: serve, --version" >&2
    exit 1 ;;
esac
