# Stand-in for the game server's update script: appends a line to update.log beside it and exits.
import datetime
import os

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "update.log"), "a") as log:
    log.write(f"updated {datetime.datetime.now().isoformat()}\n")
