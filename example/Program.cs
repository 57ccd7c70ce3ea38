// The example host: starts the plug-in in the stand-in game and plays the player's actions read from
// standard input, one a line (see README).
using System;
using System.IO;

Game.Start(Directory.GetCurrentDirectory());
string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    if (!Game.Do(line)) break;
}
