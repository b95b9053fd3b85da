// Example host: stands in for the time-series host program that loads the adapter.
using WADCHost;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: WADCHost <database file> <adapter name>");
    return 2;
}

using (AdapterHost host = new(args[0], args[1], Console.Out))
    host.Run(Console.In);

return 0;
