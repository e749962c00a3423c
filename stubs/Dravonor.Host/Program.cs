// Stands in for a MAUI platform head's entry point: starts the app through HeadlessHost and reads one
// command a line from standard input (see README, "Start"); end of input quits.
using Dravonor.Headless;

var host = new HeadlessHost(HostState.DefaultPath());
Console.WriteLine(host.Start());
while (!host.Quit && Console.ReadLine() is { } line)
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    Console.WriteLine(host.Execute(line));
}
if (!host.Quit) host.Execute("quit");
