// Stand-in for the game's executable with its mod loader: starts the stand-in game with Jotunn and the plug-in, runs frames, and runs
// each line of standard input as a console command (frames run between lines and for a while after the end of input).
GameHost.Start(args.Length > 0 ? args[0] : null, typeof(Jotunn.Main).Assembly, typeof(BetterAngling.Plugin).Assembly);
GameHost.RunSeconds(10f);
string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    System.Console.WriteLine("> " + line);
    GameHost.Command(line);
    GameHost.RunSeconds(1f);
}
GameHost.RunSeconds(30f);
GameHost.Stop();
