#!/bin/sh
# Starts DesktopRain as it runs here: under Mono, on the X display in DISPLAY or, without one, on
# a new Xvfb screen with Debian's trayer as the notification area. Arguments go to the program
# (for example /s for the screensaver or /c for the settings). On its own screen it waits, after
# the program, for the installed copy an install hands over to, and then stops the screen.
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
    # The program runs in the background, where Ctrl+C doesn't reach it, so the exit stops it too.
    trap 'kill $program $tray $screen 2>/dev/null' EXIT
    trap 'exit' INT TERM
    sleep 1
else
    exec mono "$out/DesktopRain.exe" "$@"
fi
mono "$out/DesktopRain.exe" "$@" &
program=$!
wait $program
# The installer starts the installed copy with --wait-for and this copy's process id.
while pgrep -f -- "--wait-for $program( |\$)" >/dev/null; do sleep 1; done
