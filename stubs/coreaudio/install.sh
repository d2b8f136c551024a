#!/usr/bin/env bash
# Builds the CoreAudio stand-in (a stand-in for CoreAudio's HAL and libSystem's clock on Linux,
# so MimeLia's capture and playback run here) and installs the one library at both paths that
# CoreAudioNative binds. Run as root; running it again rebuilds and reinstalls.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$here/build"
gcc -shared -fPIC -O2 -Wall -o "$here/build/libcoreaudio-standin.so" "$here/coreaudio.c" -lpthread

install -D -m 0755 "$here/build/libcoreaudio-standin.so" /System/Library/Frameworks/CoreAudio.framework/CoreAudio
install -D -m 0755 "$here/build/libcoreaudio-standin.so" /usr/lib/libSystem.dylib
