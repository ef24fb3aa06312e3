// Stand-in for the game's assembly: placeholder until its classes are written.
internal static class GameAssembly { }
