#!/bin/sh
# Stand-in telnet server on socat: stubs/telnet-server.sh [port], on 127.0.0.1, port 2323 by default.
# Each connection gets IAC WILL ECHO and a greeting with an ANSI colour sequence, then an echo.
export GREETING='\377\373\001\033[32mBienvenue sur le serveur de test\033[0m\r\n'
exec socat TCP-LISTEN:"${1:-2323}",bind=127.0.0.1,reuseaddr,fork SYSTEM:'printf \"$GREETING\"; exec cat'
