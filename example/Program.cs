using System;

namespace Example
{
    // The start: the mod loader loads the plug-in, the game runs a session, and each line typed
    // on standard input is done in it until "quit" or the end of input.
    public static class Program
    {
        public static void Main()
        {
            World world = World.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!world.Type(line))
                    return;
            }
            world.Quit();
        }
    }
}
