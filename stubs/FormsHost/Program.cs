// The start: the host stand-in run by a person, reading commands from standard input.
using FormsHost;

using var host = new AppHost(Console.Out, Console.ReadLine);
Console.CancelKeyPress += (_, e) =>
{
    host.Sleep();
    Environment.Exit(0);
};
host.Start();
string line;
while ((line = Console.ReadLine()) != null)
    host.Do(line);
host.Sleep();
