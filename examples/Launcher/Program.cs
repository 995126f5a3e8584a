// The host's part only: starts the app's launcher activity on the Android host stand-in and hands
// standard input to the stand-in's screen console, one command a line; prints the screen after each.
using System;
using Android.App;

static class Program
{
    static int Main()
    {
        AndroidHost.Start(typeof(CyclopsLoggerAndroid.MainActivity).Assembly);
        Console.Write(AndroidHost.Command("screen"));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.Write(AndroidHost.Command(line));
            if (line.Trim() == "quit") break;
        }
        AndroidHost.Shutdown();
        return AndroidHost.ExpectFailed ? 1 : 0;
    }
}
