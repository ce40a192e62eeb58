// Stand-in for the game's own assembly (world part: empty placeholders for types owned by the characters half) so the plug-in can run here.
