#!/bin/sh
# Starts DesktopRain as it runs here: under Mono, on the X display in DISPLAY or, without one, on
# a new Xvfb screen with Debian's trayer as the notification area. Arguments go to the program
# (for example /s for the screensaver or /c for the settings).
cd "$(dirname "$0")"
out=$PWD/src/bin/Debug/net48
export LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs/bin:$PATH"
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:${RAIN_SCREEN:-99}
    Xvfb "$DISPLAY" -screen 0 1920x1080x24 -nolisten tcp &
    screen=$!
    sleep 1
    # Mono's NotifyIcon docks only where a system tray runs.
    trayer --edge bottom --align right --widthtype pixel --width 120 --heighttype pixel --height 28 &
    tray=$!
    trap 'kill $tray $screen' EXIT
    sleep 1
fi
mono "$out/DesktopRain.exe" "$@"
