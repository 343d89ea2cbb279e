#!/usr/bin/env bash
# Runs the app on the phone stand-in against the cloud, sign-in and thermometer stand-ins, all on
# loopback: builds once, starts stubs/Cloud, stubs/SignIn and stubs/Device on free ports, runs
# stubs/Phone in the foreground (arguments: [type id], as a notification opens the app) and stops the
# others when it ends.
# MELDERIO_DATA is the app's data folder, kept between runs (default ~/.local/share/Melderio).
# Until the app's first run is done the thermometer starts in set-up mode; the home network it sees
# is "home", password "secret".
set -euo pipefail
cd "$(dirname "$0")/.."

logs=$(mktemp -d)
for project in Cloud SignIn Device Phone; do
	dotnet build -nologo -v q "stubs/$project/$project.csproj" >"$logs/build.log" || { cat "$logs/build.log" >&2; exit 1; }
done

used=""
free_port() {
	local port
	while :; do
		port=$((20000 + RANDOM % 20000))
		if [[ " $used " != *" $port "* ]] && ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
			used="$used $port"
			echo "$port"
			return
		fi
	done
}
cloud_port=$(free_port)
signin_port=$(free_port)
rpc_port=$(free_port)
radio_port=$(free_port)

export MELDERIO_DATA="${MELDERIO_DATA:-${XDG_DATA_HOME:-$HOME/.local/share}/Melderio}"
export MELDERIO_CLOUD="http://127.0.0.1:$cloud_port"
export MELDERIO_SIGNIN="http://127.0.0.1:$signin_port"
export MELDERIO_RADIO="127.0.0.1:$radio_port"
mkdir -p "$MELDERIO_DATA"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet stubs/SignIn/bin/Debug/net10.0/SignIn.dll "$signin_port" >"$logs/signin.log" 2>&1 &
pids+=($!)
dotnet stubs/Cloud/bin/Debug/net10.0/Cloud.dll "$cloud_port" --signin "$MELDERIO_SIGNIN" >"$logs/cloud.log" 2>&1 &
pids+=($!)
setup=--setup
if grep -qs '"firstrundone_key": true' "$MELDERIO_DATA/settings.json"; then
	setup=
fi
dotnet stubs/Device/bin/Debug/net10.0/Device.dll A1B2C3D4E5F6 "$rpc_port" "$radio_port" "$MELDERIO_CLOUD" $setup home:secret >"$logs/device.log" 2>&1 &
pids+=($!)
for _ in $(seq 50); do
	(exec 3<>"/dev/tcp/127.0.0.1/$cloud_port") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$signin_port") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$radio_port") 2>/dev/null && break
	sleep 0.2
done
echo "cloud $MELDERIO_CLOUD, sign-in $MELDERIO_SIGNIN, thermometer A1B2C3D4E5F6 ${setup:+in set-up mode }(radio $MELDERIO_RADIO), data $MELDERIO_DATA, logs $logs" >&2
dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll "$@"
