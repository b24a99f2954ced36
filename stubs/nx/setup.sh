#!/usr/bin/env bash
# Stand-in for NX (not NX): builds the stand-in run_journal and ugraf, lays them out as an NX
# folder (<nxroot>/NXBIN/run_journal.exe, <nxroot>/NXBIN/ugraf.exe) and registers that folder in
# Mono's emulated registry the way an NX install does:
#   HKLM\SOFTWARE\Siemens\<key>  UGII_BASE_DIR = <nxroot>   (a plain Unix path)
# The key is written by a small Mono program through Microsoft.Win32.Registry, so it lands in
# Mono's own format under $MONO_REGISTRY_PATH when set, else under /etc/mono/registry.
#
# Usage: stubs/nx/setup.sh [nxroot]          nxroot defaults to stubs/nx/install
#   NX_STANDIN_KEY=<key>                     registry key name (default NX2606)
#   MONO_REGISTRY_PATH=<dir>                 a private registry (e.g. for tests)
# Then run the executor as: MONO_IOMAP=all mono cad-executor.exe nx-status out.json
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="${1:-$here/install}"
mkdir -p "$root"
root="$(cd "$root" && pwd)"
key="${NX_STANDIN_KEY:-NX2606}"

dotnet build "$here/RunJournal/RunJournal.csproj" -nologo -v q -o "$root/NXBIN"
dotnet build "$here/Ugraf/Ugraf.csproj" -nologo -v q -o "$root/NXBIN"
dotnet build "$here/Register/Register.csproj" -nologo -v q -o "$root/setup"
mono "$root/setup/register-nx-standin.exe" "$key" "$root"
