-- Stand-in for the game's Lua (not the game): defines Main and logs that it ran.
Main = {}
CS.MinoNo.Boot.BootLog.Write("lua", "Main ran (stand-in Lua)")
