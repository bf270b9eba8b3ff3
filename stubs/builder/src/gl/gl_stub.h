/* Stand-in for the game runtime's GL folder: empty, it only has to exist for the compiler's -I. */
