/* Stand-in for the game runtime's miniz folder: empty, the stand-in game unpacks nothing. */
