// Stand-in for the Unity player's entry point (not the real engine): `Player --data-dir=DIR [game arguments]`.
using System;

namespace HopSlashPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            PlayerHost.Boot(args);
            int code = PlayerHost.Run(Console.In, Console.Out);
            Environment.Exit(code);
            return code;
        }
    }
}
