using System;
using BuildStats.Example;

// Commands come one a line on standard input; the end of the input closes the game.
var host = new Host(System.Console.Out);
for (string line; !host.HasQuit && (line = System.Console.ReadLine()) != null;)
{
    try
    {
        host.Run(line);
    }
    catch (Exception e)
    {
        System.Console.WriteLine($"{line.Trim()}: {e.Message}");
    }
}
if (!host.HasQuit)
{
    host.Run("quit");
}
