#!/usr/bin/env bash
# Starts the Worldline stand-in on 127.0.0.1:5079 and the example host on http://127.0.0.1:5080 together;
# the host reaches Worldline only through the stand-in, which posts its webhooks back to the host.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build WorldlinePayment.slnx
dotnet stubs/WorldlineServer/bin/Debug/net10.0/WorldlineServer.dll --port 5079 --webhook-url http://127.0.0.1:5080/worldline-webhook &
server=$!
trap 'kill $server' EXIT
WORLDLINE_API_URL=http://127.0.0.1:5079/ dotnet example/bin/Debug/net10.0/Example.dll
