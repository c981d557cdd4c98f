// Stand-in for Java 21 and the game, which can't run here: it writes the arguments it was given to
// javaw-args.txt in its working directory (the game folder) and exits 0, or, as Java does, fails when the
// client jar (the first -cp entry) is missing.
using System;
using System.IO;

public static class Javaw
{
    public static int Main(string[] args)
    {
        int cp = Array.IndexOf(args, "-cp");
        if (cp < 0 || cp + 2 >= args.Length || !File.Exists(args[cp + 1].Split(';')[0]))
        {
            Console.Error.WriteLine("Error: Could not find or load main class " + (cp >= 0 && cp + 2 < args.Length ? args[cp + 2] : ""));
            return 1;
        }
        File.WriteAllLines("javaw-args.txt", args);
        return 0;
    }
}
