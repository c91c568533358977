// Stand-in for the gateway on the serial line: starts the Modbus RTU slave on the port named by
// the one argument and answers until the process is stopped.
using System;
using System.Threading;
using Device;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Device -- <port>");
    return 1;
}

new GatewayDevice(args[0]).Start();
Console.WriteLine($"Modbus RTU slave {GatewayDevice.SlaveAddress} answering on {args[0]}; Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
return 0;
