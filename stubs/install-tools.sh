#!/bin/sh
# Places the tools ObdeLor starts (Findscu.exe, storescu.exe, xml2dcm.exe: stubs/dcmtk;
# MPPS_SCU.exe: stubs/MPPS_SCU) where Mono's Process.Start finds AppPath + "Findscu.exe",
# relative to the working directory: Mono first looks for the file literally named
# 'C:\CS12Sat\Findscu.exe', then runs ./C:/CS12Sat/Findscu.exe, so both are linked, for all
# four AppPaths. Usage: install-tools.sh <workingDirectory>
set -e
[ -n "$1" ] || { echo "usage: $0 <workingDirectory>" >&2; exit 2; }
s=$(cd "$(dirname "$0")" && pwd)
for app in DMSABPSat Resting12LeadSat CS12Sat StressSat; do
  mkdir -p "$1/C:/$app"
  for t in dcmtk/Findscu.exe dcmtk/storescu.exe dcmtk/xml2dcm.exe MPPS_SCU/MPPS_SCU.exe; do
    ln -sf "$s/$t" "$1/C:\\$app\\$(basename "$t")"
    ln -sf "$s/$t" "$1/C:/$app/$(basename "$t")"
  done
done
