// Stand-in for the maker's service host: `GarsaTec.Host static|reloader settings.json`, then one
// command a line on standard input; each published result is printed as one line.
using GarsaTec.Host;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: GarsaTec.Host static|reloader <settings.json>");
    return 2;
}

await using var host = await ServiceHost.StartAsync(args[0], args[1], Console.Out);
while (Console.ReadLine() is { } line)
{
    if (!string.IsNullOrWhiteSpace(line))
        await host.RunAsync(line);
}
return 0;
