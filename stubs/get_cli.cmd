#!/bin/sh
# Stand-in door command (the real get_cli.cmd is a Windows batch file that starts the real worker):
# runs the worker stand-in system_core/cli.py with python3, passing every argument on.
exec python3 "$(dirname "$0")/system_core/cli.py" "$@"
