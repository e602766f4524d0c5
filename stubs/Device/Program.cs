// Device stand-in: a console program that plays the phone. It starts the app, then reads the
// user's taps and typing as commands on standard input, one a line, and prints what the user sees.
// Start it with the backend stand-in running:
//   RENBEMEX_API_URL=http://127.0.0.1:5080/ dotnet run --project stubs/Device < commands.txt
using RenbeMex.Device;

var phone = Phone.Start(Console.Out);
Console.WriteLine(phone.Screen());
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    Console.WriteLine($"> {line}");
    // The first argument may be quoted when it holds spaces: type "a placeholder" some text.
    var command = line.Split(' ')[0];
    var rest = line[command.Length..].Trim();
    var quoted = rest.StartsWith('"') && rest.IndexOf('"', 1) > 0;
    var first = quoted ? rest[1..rest.IndexOf('"', 1)] : rest.Split(' ')[0];
    var parts = new[] { command, first, rest[(quoted ? first.Length + 2 : first.Length)..].Trim() };
    try
    {
        switch (command)
        {
            case "screen": Console.WriteLine(phone.Screen()); continue;
            case "flyout": Console.WriteLine(phone.Flyout()); continue;
            case "go": phone.Go(rest); break;
            case "type": phone.Type(parts[1], parts[2]); break;
            case "enter": phone.Enter(rest); break;
            case "tap": phone.Tap(rest); break;
            case "pick": phone.Pick(parts[1], parts[2]); break;
            case "select": phone.Select(int.Parse(rest)); break;
            case "scroll": phone.Scroll(double.Parse(rest)); break;
            case "answer": phone.AnswerYes = rest == "yes"; continue;
            case "link": phone.Link(rest); break;
            case "wait": Thread.Sleep(int.Parse(rest)); continue;
            default: Console.WriteLine($"unknown command {command}"); continue;
        }
        phone.Settle();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"ERROR {ex.Message}");
    }
}
