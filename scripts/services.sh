#!/usr/bin/env bash
# Installs and starts what SmartTerminal's jobs and tests need on this machine (run as root):
#  - Debian's openssh-server on 127.0.0.1:$SMARTTERM_SSH_PORT (2222), password login for the test
#    user $SMARTTERM_SSH_USER (smartterm) with password $SMARTTERM_SSH_PASSWORD (smartterm-pass);
#  - the docker stand-in stubs/docker on that user's PATH, with stubs/docker-state.json as its state;
#  - the LLM server stand-in stubs/llm_server.py on 127.0.0.1:$SMARTTERM_LLM_PORT (11435).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${SMARTTERM_SSH_PORT:-2222}
user=${SMARTTERM_SSH_USER:-smartterm}
password=${SMARTTERM_SSH_PASSWORD:-smartterm-pass}
llm_port=${SMARTTERM_LLM_PORT:-11435}

if [ ! -x /usr/sbin/sshd ] || [ ! -x /usr/bin/python3 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server python3 >/dev/null
fi

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
install -d -o "$user" "$home/bin"
install -m 755 "$root/stubs/docker" "$home/bin/docker"
install -m 644 -o "$user" "$root/stubs/docker-state.json" "$home/docker-state.json"
touch "$home/.bashrc"
grep -q 'HOME/bin' "$home/.bashrc" || sed -i '1i export PATH="$HOME/bin:$PATH"' "$home/.bashrc"
[ -s "$home/.bashrc" ] || echo 'export PATH="$HOME/bin:$PATH"' > "$home/.bashrc"

mkdir -p /run/sshd
ssh-keygen -A >/dev/null
config=/etc/ssh/smartterminal_sshd_config
cat > "$config" <<CONF
Port $port
ListenAddress 127.0.0.1
PasswordAuthentication yes
KbdInteractiveAuthentication no
PrintMotd no
MaxStartups 100:30:200
UsePAM yes
AllowTcpForwarding yes
Subsystem sftp /usr/lib/openssh/sftp-server
PidFile /run/sshd-smartterminal.pid
CONF
if ! pgrep -f "sshd -f $config" >/dev/null; then
  /usr/sbin/sshd -f "$config"
fi

if ! pgrep -f "llm_server.py $llm_port" >/dev/null; then
  nohup /usr/bin/python3 "$root/stubs/llm_server.py" "$llm_port" >/tmp/smartterminal-llm-stub.log 2>&1 &
fi

for _ in $(seq 50); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && (exec 3<>"/dev/tcp/127.0.0.1/$llm_port") 2>/dev/null; then
    echo "services: sshd on 127.0.0.1:$port, LLM stand-in on 127.0.0.1:$llm_port"
    exit 0
  fi
  sleep 0.2
done
echo "services: sshd or the LLM stand-in did not start" >&2
exit 1
