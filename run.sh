#!/usr/bin/env bash
# Builds ArcUpdater, starts vsftpd and python3's http.server on free ports of 127.0.0.1 over one
# server folder, then either runs the tests (./run.sh test) or opens the updater against a small
# sample update set (./run.sh try). It stops the servers it started.
set -eu
cd "$(dirname "$0")"
mode=${1:-test}
work=$(mktemp -d /tmp/arcupdater.XXXXXX)
chmod 755 "$work"
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
export ARC_FTP_USER=arcftp ARC_FTP_PASS=arcpass ARC_SERVER="$work/server"
export ARC_FTP_PORT=$(free_port) ARC_HTTP_PORT=$(free_port)
mkdir -p "$ARC_SERVER" /var/run/vsftpd/empty
chmod 777 "$ARC_SERVER"
id "$ARC_FTP_USER" >/dev/null 2>&1 || useradd -M -d "$ARC_SERVER" -s /bin/sh "$ARC_FTP_USER"
echo "$ARC_FTP_USER:$ARC_FTP_PASS" | chpasswd
cat > "$work/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$ARC_FTP_PORT
background=NO
local_enable=YES
write_enable=YES
local_root=$ARC_SERVER
seccomp_sandbox=NO
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
CONF
vsftpd "$work/vsftpd.conf" & ftp_pid=$!
python3 -m http.server "$ARC_HTTP_PORT" --bind 127.0.0.1 --directory "$ARC_SERVER" >"$work/http.log" 2>&1 & http_pid=$!
trap 'kill $ftp_pid $http_pid 2>/dev/null' EXIT
dotnet build tests/ArcUpdater.Tests.csproj -nologo -v q
if [ "$mode" = test ]; then
    cd out/Bin
    rm -f ../results.xml
    xvfb-run -a mono xunit.console.exe ArcUpdater.Tests.dll -xml ../results.xml
    test -s ../results.xml  # a runner that dies early (seen with the X server) may exit 0 without writing it
    exit
fi
# try: an install folder with Update.exe and its DLLs, and a sample update set of three files,
# one of which is already current in the install folder.
install="$work/install"
mkdir -p "$install/Bin"
cp src/bin/Debug/net48/* "$install/Bin/"
python3 - "$install" "$ARC_SERVER" <<'PY'
import hashlib, os, sys, zipfile
install, server = sys.argv[1:]
sample = {"Bin/Sample.dll": "sample library", "Data/readme.txt": "new readme", "Data/current.txt": "current",
          "ARCUSER/arcplus.pop": "P%arcplus;1;\nsecond line\n", "ARCUSER/arcplus_third.pop": "third",
          "RESOURCE/ARCUSER/arcplus.pop": "P%arcplus;2;\n", "RESOURCE/ARCUSER/arcplus_third.pop": "third 2",
          "ARCALIB/TEMPLATE/old.tpl": "old", "RESOURCE/TEMPLATE/new.tpl": "new"}
lines = []
for name, text in sample.items():
    if name.startswith(("Bin/", "Data/")):
        lines.append(name.replace("/", "\\") + "|" + hashlib.md5(text.encode()).hexdigest())
        with zipfile.ZipFile(os.path.join(server, name.replace("/", "--") + ".zip"), "w") as z:
            z.writestr(name, text)
    if name == "Data/current.txt" or not name.startswith(("Bin/", "Data/")):
        os.makedirs(os.path.dirname(os.path.join(install, name)), exist_ok=True)
        open(os.path.join(install, name), "w").write(text)
open(os.path.join(server, "ServerFileList.cfg"), "w").write("\r\n".join(lines) + "\r\n")
PY
run="mono $install/Bin/Update.exe 127.0.0.1 $ARC_FTP_PORT $ARC_FTP_USER $ARC_FTP_PASS http://127.0.0.1:$ARC_HTTP_PORT/ en-GB"
echo "$run"
if [ -n "${DISPLAY:-}" ]; then $run; else xvfb-run -a $run; fi || true
echo "Log: $install/Bin/SelectiveUpdate.log"
