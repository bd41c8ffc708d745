// Stand-in for the FM29i scale, which is not here: listens on 127.0.0.1 (port argument, 8899 by
// default) and takes lines on standard input that change what lies on the platform.
using SolbeDex.ScaleSimulator;

var port = args.Length > 0 ? int.Parse(args[0]) : 8899;
using var scale = new SimulatedScale();
port = scale.Start(port);
Console.WriteLine($"FM29i simulator listening on 127.0.0.1:{port}.");
Console.WriteLine("Type a load in kg (2.5), 'count <kg a piece>' (count 0.05) or 'weigh'.");

string? line;
while ((line = Console.ReadLine()) is not null)
{
    Console.WriteLine(scale.ApplyInput(line));
}

// With standard input closed the scale keeps serving what it has.
await Task.Delay(Timeout.Infinite);
