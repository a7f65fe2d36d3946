#!/bin/bash
# Builds Cunpianxia and starts it under Mono with the stand-ins from stubs/ for what this machine
# lacks. `./start.sh members` starts the members service stand-in instead (run it first, apart).
# MEMBERS_PORT (default 8765) is where the members stand-in listens and where the program looks.
set -e
cd "$(dirname "$0")"
root=$PWD out=$PWD/src/bin/Release/net48 port=${MEMBERS_PORT:-8765}
dotnet build src -c Release -nologo -v q
if [ "$1" = members ]; then
  mcs -out:"$out/members.exe" stubs/members.cs
  exec mono "$out/members.exe" "http://localhost:$port/"
fi
# The helpers go where Install looks for them, so it skips its downloads.
data=${XDG_DATA_HOME:-$HOME/.local/share}/Cunpianxia/1.0
mkdir -p "$data"
ln -sf "$root/stubs/yt-dlp" "$data/yt-dlp.exe"
for f in deno ffmpeg ffprobe; do ln -sf "$root/stubs/helper" "$data/$f.exe"; done
# The setting points the member panel at the stand-in; the browser stand-in is linked on PATH
# under the account page's URL, the only name under which Mono 6.8 starts an opener.
sed -i "s#key=\"MembersUrl\" value=\"[^\"]*\"#key=\"MembersUrl\" value=\"http://localhost:$port/\"#" "$out/Cunpianxia.exe.config"
mkdir -p "$out/open/http:/localhost:$port"
ln -sf "$root/stubs/browser" "$out/open/http:/localhost:$port/account"
export PATH="$root/stubs:$out/open:$PATH"
if [ -n "$DISPLAY" ]; then exec mono "$out/Cunpianxia.exe"; fi
exec xvfb-run -a -s "-screen 0 1024x768x24" mono "$out/Cunpianxia.exe"
