// Stand-in for the phone: starts the app and runs the user's commands, one a line on standard
// input, printing the screen after each (see README).
using Tempores.Host;

int at = Array.IndexOf(args, "--device");
string folder = at >= 0 && at + 1 < args.Length
    ? args[at + 1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tempores-phone");

using var phone = new Phone(folder);
Console.WriteLine(phone.Screen());
string? line;
while (!phone.HasQuit && (line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line))
        continue;
    Console.WriteLine("> " + line.Trim());
    Console.WriteLine(phone.Run(line));
}
