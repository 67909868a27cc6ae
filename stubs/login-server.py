# Stand-in for the game's login server: a plain TCP listener on 127.0.0.1:2106 that accepts each
# connection and closes it, so the launcher's probe finds the server online.
import socket

server = socket.create_server(("127.0.0.1", 2106))
while True:
    server.accept()[0].close()
