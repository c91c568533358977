// Stand-in for the gateway on the serial line: starts the Modbus RTU slave, with its YMODEM-1K
// firmware receive, on the port named by the one argument, and prints each line typed on standard
// input to the port as the gateway's log. Answers until the process is stopped.
using System;
using System.Threading;
using Device;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Device -- <port>");
    return 1;
}

var device = new GatewayDevice(args[0]);
device.Start();
Console.WriteLine($"Modbus RTU slave {GatewayDevice.SlaveAddress} answering on {args[0]}; lines typed here go to the port; Ctrl+C stops it.");
string line;
while ((line = Console.ReadLine()) != null)
    device.Print(line);
Thread.Sleep(Timeout.Infinite);
return 0;
