# Stand-in for the game server's startup argument list, in the layout the service reads and rewrites.
def get_startup_args():
    args = [
        "+server.identity", "RustServerOne",
        "+server.seed", "12345",
        "+server.worldsize", "3000",
#        "+server.levelurl", "https://example.com/custom.map",             # Custom map download URL
    ]
    uses_levelurl = "+server.levelurl" in args
    return args
