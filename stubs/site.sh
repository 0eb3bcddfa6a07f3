#!/bin/bash
# Stand-in for the video site: packs a short test clip as a DASH manifest (1280x720 and 640x360
# video, one audio stream), serves it on 127.0.0.1 and runs the given command while it is up.
# The manifest's address is in QD_SITE_URL; the program's output folder (XDG_VIDEOS_DIR) is
# kept in the same temporary folder.
set -e
dir=$(mktemp -d)
mkdir "$dir/site" "$dir/videos"
ffmpeg -loglevel error -f lavfi -i testsrc2=size=1280x720:rate=25:duration=2 \
    -f lavfi -i sine=frequency=440:duration=2 -map 0:v -map 0:v -map 1:a \
    -c:v libx264 -c:a aac -s:v:1 640x360 -b:v:0 1500k -b:v:1 500k -b:a 128k \
    -adaptation_sets "id=0,streams=v id=1,streams=a" -f dash "$dir/site/clip.mpd"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir/site" >/dev/null 2>&1 &
server=$!
export QD_SITE_URL="http://127.0.0.1:$port/clip.mpd" XDG_VIDEOS_DIR="$dir/videos"
for i in $(seq 50); do
    python3 -c "import urllib.request as r; r.urlopen('$QD_SITE_URL')" 2>/dev/null && break; sleep 0.1
done
set +e
"$@"
code=$?
kill $server
rm -rf "$dir"
exit $code
