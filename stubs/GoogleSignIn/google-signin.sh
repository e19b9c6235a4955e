#!/usr/bin/env bash
# Stand-in for Google sign-in (a browser sign-in is not rebuilt here): writes into the Google calendar plug-in's data store folder
# the token that a finished sign-in leaves there for a timeline key, so that the plug-in's own authorization finds it and opens no browser.
# usage: google-signin.sh <data store folder: the plug-in's content folder> <timeline key> <access token>
set -euo pipefail
dir=$1 key=$2 token=$3
now=$(date -u +%Y-%m-%dT%H:%M:%S.000Z)
mkdir -p "$dir"
printf '{"access_token":"%s","token_type":"Bearer","expires_in":315360000,"Issued":"%s","IssuedUtc":"%s"}' "$token" "$now" "$now" \
    > "$dir/Google.Apis.Auth.OAuth2.Responses.TokenResponse-$key"
