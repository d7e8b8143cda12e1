// Stand-in for the valve block, not the device: see VaemDevice.cs.
using System;
using System.Threading;

var device = new Stubs.VaemDevice(args.Length > 0 ? int.Parse(args[0]) : 502);
Console.WriteLine("serial: " + device.SerialPath);
Console.WriteLine("tcp:    127.0.0.1:" + device.TcpPort);
Thread.Sleep(Timeout.Infinite);
