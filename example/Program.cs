using System;

/// <summary>
/// The caller's part: clears the guard objects of one install and prints the status string.
/// </summary>
public static class Program {
    public static int Main(string[] args) {
        if (args.Length != 3) {
            Console.Error.WriteLine("usage: ClearOwned.exe codeDir workDir installDir");
            return 2;
        }
        Console.WriteLine(ArkUpdateTrafficGuardCleanup.ClearOwned(args[0], args[1], args[2]));
        return 0;
    }
}
