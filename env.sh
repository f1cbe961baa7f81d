# Sourced by test.sh and start.sh: installs what a fresh machine lacks, builds the native
# stand-ins and sets the variables that Mono and the stand-ins read.
need=()
for tool in mono:mono-complete xvfb-run:xvfb xauth:xauth gcc:gcc 7zr:p7zip cert-sync:mono-complete xdotool:xdotool; do
    command -v "${tool%%:*}" >/dev/null || need+=("${tool#*:}")
done
fc-list 2>/dev/null | grep -qi "wqy\|noto.*cjk" || need+=(fonts-wqy-microhei)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
[ "$root/out/native/libkernel32.so" -nt "$root/stubs/native/kernel32.c" ] && [ "$root/out/native/libwinmm.so" -nt "$root/stubs/native/winmm.c" ] \
    || bash "$root/stubs/native/build.sh" >/dev/null
export MONO_IOMAP=all LD_PRELOAD="$root/out/native/libkernel32.so" LD_LIBRARY_PATH="$root/out/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# start_server OUT HOST SETTINGS: the server stand-in in the background ($server_pid), its CA in
# Mono's user trust store.
start_server() {
    rm -f "$3"
    python3 "$root/stubs/assets/make_assets.py" "$1"
    dotnet "$1/StandInServer/StandInServer.dll" --host "$2" --settings "$3" --certs "$1/standin-certs" \
        --assets "$1/assets" --release "$1/RF4Launcher/RF4Launcher.exe" --build 114 >"$1/standin.log" 2>&1 &
    server_pid=$!
    for _ in $(seq 100); do [ -s "$3" ] && break; sleep 0.2; done
    [ -s "$3" ] || { cat "$1/standin.log"; return 1; }
    cert-sync --quiet --user "$1/standin-certs/ca.pem" >/dev/null
}
