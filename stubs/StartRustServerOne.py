# Stand-in for the game server's launcher script: runs the RustDedicated stand-in
# beside it with the startup argument list of ServerStartupArgs.py and waits on it.
import os
import subprocess

import ServerStartupArgs

here = os.path.dirname(os.path.abspath(__file__))
subprocess.run([os.path.join(here, "RustDedicated")] + ServerStartupArgs.get_startup_args(), cwd=here)
