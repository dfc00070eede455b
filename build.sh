#!/usr/bin/env bash
# ./build.sh       builds the solution
# ./build.sh test  builds it, then runs every test under Mono
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
case "$(uname)" in
  MINGW*|MSYS*|CYGWIN*) ;;  # Windows: the tax device's own DLLs
  *) gcc -shared -fPIC -O2 -o stubs/taxdevice/libtaxdevice.so stubs/taxdevice/taxdevice.c ;;
esac
dotnet build EnterpriseApplications.sln
if [ "${1:-}" = test ]; then
  MONO_IOMAP=all dotnet test EnterpriseApplications.sln --no-build
fi
