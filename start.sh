#!/usr/bin/env bash
# Installs what is missing, builds, and starts the app with its stand-ins on a fresh database:
# nginx on http://127.0.0.1:8480 -> fastcgi-mono-server4 -> src/, the SQL Server and Yubico
# stand-ins (stubs/Servers) and FreeRADIUS. bash stop.sh ends them all.
set -euo pipefail
cd "$(dirname "$0")"
PACKAGES="mono-fastcgi-server4 libmono-system-web-mvc3.0-cil libmono-system-net-http4.0-cil libmono-system-servicemodel4.0a-cil nginx-light freeradius oathtool sqlite3 curl"
dpkg -s $PACKAGES >/dev/null 2>&1 || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $PACKAGES; }
dotnet build -v q -nologo src/PasswordstateMobile.csproj
dotnet build -v q -nologo stubs/Servers/Servers.csproj -o stubs/Servers/bin/out

RUN=$PWD/run
[ -f $RUN/pids ] && bash stop.sh
rm -rf $RUN /tmp/mobile-login-mail
mkdir -p $RUN /tmp/mobile-login-mail

dotnet stubs/Servers/bin/out/Servers.dll 14330 $RUN/mobile.db 8489 1 '+vdnAH+CMoh5UkpswreJa3FE4k8=' src/Database/Schema.sql src/Database/ExampleData.sql > $RUN/servers.log 2>&1 &
echo $! >> $RUN/pids

# FreeRADIUS from a copy of its packaged config, with the example RADIUS user
cp -a /etc/freeradius/3.0 $RUN/raddb
sed -i '1i bob Cleartext-Password := "hello"' $RUN/raddb/mods-config/files/authorize
sed -i 's/^proxy_requests.*/proxy_requests = no/' $RUN/raddb/radiusd.conf
sed -i 's/ipaddr = \*/ipaddr = 127.0.0.1/; s/ipv6addr = ::/ipv6addr = ::1/' $RUN/raddb/sites-enabled/default
freeradius -d $RUN/raddb -f -l stdout > $RUN/radius.log 2>&1 &
echo $! >> $RUN/pids

fastcgi-mono-server4 /applications=/:$PWD/src /socket=tcp:127.0.0.1:9480 > $RUN/fastcgi.log 2>&1 &
echo $! >> $RUN/pids

cat > $RUN/nginx.conf <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
	access_log off;
	server {
		listen 127.0.0.1:8480;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:9480;
		}
	}
}
CONF
nginx -c $RUN/nginx.conf -p $RUN > $RUN/nginx.log 2>&1 &
echo $! >> $RUN/pids

for i in $(seq 120); do
	curl -sf -o /dev/null http://127.0.0.1:8480/Account/QuerySAMLSessionVariables && { echo "Serving on http://127.0.0.1:8480"; exit 0; }
	sleep 1
done
echo "The app did not answer; see $RUN/*.log" >&2
exit 1
