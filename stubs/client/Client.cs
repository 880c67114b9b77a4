// Stand-in for the desktop client, which can't be had here: it prints the folder it was started in
// and exits.
internal static class Client
{
    private static void Main()
    {
        System.Console.WriteLine("StarBoat client started in " + System.Environment.CurrentDirectory);
    }
}
