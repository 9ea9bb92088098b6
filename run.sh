#!/usr/bin/env bash
# Starts PelneLia: Mono's ASP.NET runtime (fastcgi-mono-server4) behind nginx, both on 127.0.0.1,
# over a copy of the built web root (out/web) whose BuilderRoot and BuilderLocation point at a copy
# of stubs/builder with the stand-in velsalia.exe. Prints the URL and leaves both servers running.
# Usage: ./run.sh [port] [folder]   (folder: where the copies, logs and pid files go)
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
dir=${2:-$(mktemp -d /tmp/pelnelia.XXXXXX)}
fcgi=$((port + 1))
mkdir -p "$dir/nginx"
rm -rf "$dir/web" "$dir/builder"
cp -r "$here/out/web" "$dir/web"
cp -r "$here/stubs/builder" "$dir/builder"
cp "$here/out/builder/velsalia.exe" "$dir/builder/"
sed -i -E "s#(key=\"Builder(Root|Location)\" value=)\"[^\"]*\"#\1\"$dir/builder\"#" "$dir/web/web.config"
cat > "$dir/nginx/nginx.conf" <<CONF
daemon off;
pid $dir/nginx/nginx.pid;
error_log $dir/nginx/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $dir/nginx/body;
  fastcgi_temp_path $dir/nginx/fastcgi;
  proxy_temp_path $dir/nginx/proxy;
  uwsgi_temp_path $dir/nginx/uwsgi;
  scgi_temp_path $dir/nginx/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$port;
    root $dir/web;
    location / {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
(cd "$dir" && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$dir/web" /socket=tcp:127.0.0.1:$fcgi > "$dir/mono.log" 2>&1) &
echo $! > "$dir/mono.pid"
nginx -c "$dir/nginx/nginx.conf" -p "$dir/nginx" > "$dir/nginx/stdout.log" 2>&1 &
echo $! > "$dir/nginx.pid"
for i in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/v2/studio" || true)
  [ "$code" != "000" ] && [ "$code" != "502" ] && break
  sleep 1
done
echo "PelneLia: http://127.0.0.1:$port/ (folder $dir; stop: kill \$(cat $dir/*.pid))"
