# Stand-in for the shops' SFTP host, for runs and tests on this machine: a real SFTP server
# (Debian's python3-asyncssh) on 127.0.0.1 that stores what is uploaded under ROOT.
# Usage: /usr/bin/python3 stubs/sftp_server.py ROOT PORT USER PASSWORD
import asyncio
import os
import sys

import asyncssh

racine, port, utilisateur, mot_de_passe = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]


class Serveur(asyncssh.SSHServer):
    def begin_auth(self, username):
        return True

    def password_auth_supported(self):
        return True

    def validate_password(self, username, password):
        return username == utilisateur and password == mot_de_passe


async def demarrer():
    await asyncssh.create_server(Serveur, "127.0.0.1", port,
                                 server_host_keys=[asyncssh.generate_private_key("ssh-ed25519")],
                                 sftp_factory=lambda chan: asyncssh.SFTPServer(chan, chroot=os.fsencode(os.path.abspath(racine))))
    print("sftp_server listening on 127.0.0.1:%d" % port, flush=True)
    await asyncio.Event().wait()


asyncio.run(demarrer())
