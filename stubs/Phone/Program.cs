// Stands in for the phone: starts the app and shows its screen as text, then runs one command per
// line from stdin (typed or piped) until EOF or quit, drawing the screen after each.
using System;

namespace LordeTor.Stubs.Phone;

public static class Program
{
    public static int Main()
    {
        // The screen goes to stdout; the app's own Console lines go to stderr.
        var screen = Console.Out;
        Console.SetOut(Console.Error);
        var phone = Phone.Start();
        screen.WriteLine(phone.Screen());
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            screen.WriteLine("> " + line);
            screen.Flush();
            var reply = phone.Run(line);
            if (phone.QuitRequested)
            {
                break;
            }
            if (reply.Length > 0)
            {
                screen.WriteLine(reply);
            }
            screen.WriteLine(phone.Screen());
        }
        return 0;
    }
}
