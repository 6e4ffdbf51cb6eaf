#!/usr/bin/env bash
# Starts or stops a Dovecot IMAP server of its own on 127.0.0.1:10143 for the tests and the example:
# user "tester", password "secret", maildir storage, config and mail in /tmp/pelrilor-imap/.
# It leaves any system-wide Dovecot alone.
set -eu
# Under /tmp, which the mail user "nobody" can reach wherever the checkout lies.
dir=/tmp/pelrilor-imap
conf="$dir/dovecot.conf"

case "${1:-}" in
start)
    if ! [ -x /usr/sbin/dovecot ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd >/dev/null
    fi
    [ -f "$conf" ] && /usr/sbin/dovecot -c "$conf" stop 2>/dev/null || true
    rm -rf "$dir" && mkdir -p "$dir/run" "$dir/mail"
    echo 'tester:{PLAIN}secret' > "$dir/users"
    # Dovecot refuses to keep mail as uid 0: the mail belongs to nobody.
    chown nobody:nogroup "$dir/mail"
    cat > "$conf" <<CONF
base_dir = $dir/run
state_dir = $dir/run
log_path = $dir/dovecot.log
listen = 127.0.0.1
protocols = imap
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login cram-md5
mail_location = maildir:$dir/mail/%u
namespace inbox {
  inbox = yes
  separator = /
}
passdb {
  driver = passwd-file
  args = $dir/users
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$dir/mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 10143
  }
  inet_listener imaps {
    port = 0
  }
}
CONF
    /usr/sbin/dovecot -c "$conf"
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/10143) 2>/dev/null && exit 0
        sleep 0.2
    done
    echo "Dovecot did not start; see $dir/dovecot.log" >&2
    exit 1
    ;;
stop)
    [ -f "$conf" ] && /usr/sbin/dovecot -c "$conf" stop
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
