#!/bin/sh
# Opens the desktop window (MainAppForm with the WebView2 stand-in) under Mono and Xvfb on a URL,
# and checks its title and the address it navigated to.
# Needs Debian's mono-runtime, libmono-system-windows-forms4.0-cil, xvfb, xauth, xdotool.
cd "$(dirname "$0")/.." || exit 1
out=$(mktemp -d)
url=http://127.0.0.1:5123/Home
if dotnet build DALRONO.Desktop/DALRONO.Desktop.csproj -nologo -v q -o "$out" &&
  xvfb-run -a sh -c '
    mono "$1/DALRONO.Desktop.exe" "$2" "$1" > "$1/stdout" 2>&1 & pid=$!
    for i in $(seq 40); do
      xdotool search --name "^Hotel & Dharamshala Management System\$" > /dev/null &&
        grep -qx "WebView2 stand-in navigated to $2" "$1/stdout" && ok=1 && break
      sleep 1
    done
    kill $pid; wait $pid
    [ -n "$ok" ] || { cat "$1/stdout"; exit 1; }' sh "$out" "$url"
then r=0; echo "desktop window opened on $url"; echo '1 passed, 0 failed'
else r=1; echo '0 passed, 1 failed'
fi
rm -rf "$out"
exit $r
