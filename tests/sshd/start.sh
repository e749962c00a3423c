#!/usr/bin/env bash
# Starts a throwaway OpenSSH server on 127.0.0.1 for the Ssh tests (run as root; safe to run again).
# Port 1 takes passwords and keys; port 2 takes keyboard-interactive (PAM) prompts only.
# The tests read the settings file it writes (path in DRAVONOR_TEST_SSH_SETTINGS, default below).
set -euo pipefail
DIR=/tmp/dravonor-sshd
SETTINGS=${DRAVONOR_TEST_SSH_SETTINGS:-$DIR/settings}
USER_NAME=dravonor-test
PASSWORD=dravonor-test-pw

if [ ! -x /usr/sbin/sshd ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq openssh-server >/dev/null
fi
mkdir -p "$DIR" /run/sshd
chmod 700 "$DIR"

# A second run replaces the server it started before.
OLD=$(cat "$DIR/sshd.pid" 2>/dev/null || true)
if [ -n "$OLD" ] && kill "$OLD" 2>/dev/null; then
  for _ in $(seq 50); do kill -0 "$OLD" 2>/dev/null || break; sleep 0.1; done
fi

id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
HOME_DIR=$(getent passwd "$USER_NAME" | cut -d: -f6)

[ -f "$DIR/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_ed25519"
[ -f "$DIR/user_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C dravonor-test -f "$DIR/user_ed25519"
install -d -m 700 -o "$USER_NAME" -g "$USER_NAME" "$HOME_DIR/.ssh"
install -m 600 -o "$USER_NAME" -g "$USER_NAME" "$DIR/user_ed25519.pub" "$HOME_DIR/.ssh/authorized_keys"

free_port() {
  local port=$1
  while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
  echo "$port"
}
PORT=$(free_port 2222)
PROMPT_PORT=$(free_port $((PORT + 1)))

cat >"$DIR/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port $PORT
Port $PROMPT_PORT
HostKey $DIR/host_ed25519
PidFile $DIR/sshd.pid
UsePAM yes
# PAM's pam_motd already prints the message of the day, as in Debian's own sshd_config.
PrintMotd no
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication yes
PermitRootLogin no
AllowUsers $USER_NAME
PermitTTY yes
AllowTcpForwarding yes
PermitOpen any
GatewayPorts no
Subsystem sftp internal-sftp
LogLevel VERBOSE
Match LocalPort $PROMPT_PORT
  PasswordAuthentication no
  PubkeyAuthentication no
EOF
/usr/sbin/sshd -t -f "$DIR/sshd_config"
/usr/sbin/sshd -f "$DIR/sshd_config" -E "$DIR/sshd.log"
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done

cat >"$SETTINGS" <<EOF
HOST=127.0.0.1
PORT=$PORT
PROMPT_PORT=$PROMPT_PORT
USER=$USER_NAME
PASSWORD=$PASSWORD
KEY=$DIR/user_ed25519
PIN=$(ssh-keygen -lf "$DIR/host_ed25519.pub" | cut -d' ' -f2)
EOF
echo "sshd on 127.0.0.1:$PORT and :$PROMPT_PORT; settings in $SETTINGS"
