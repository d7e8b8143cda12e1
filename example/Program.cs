// Drives a valve block: one argument is a serial port, two are an IP address and a TCP port.
using System;
using System.Net;
using Zallevia;
using Zallevia.Communication;

// Picks the transport from the argument count and connects. It then writes the rated voltage,
// inrush current and holding current of valve 1 and prints them as read back. Finally it sets
// valve and control bits, prints the valve, status and control words, and disconnects.
VAEM_API vaem;
if (args.Length == 1) {
    vaem = new VAEM_API();
    vaem.Connect(args[0]);
}
else {
    // A parameterless VAEM_API refuses the IP overload of Connect, as the tests show, so this path
    // wraps a Device_ModbusTCP.
    vaem = new VAEM_API(new Device_ModbusTCP());
    vaem.Connect(IPAddress.Parse(args[0]), int.Parse(args[1]));
}
Console.WriteLine("connected: " + vaem.IsConnected);

vaem.SetRatedVoltage(1, 24000);
vaem.SetInrushCurrent(1, 300);
vaem.SetHoldingCurrent(1, 100);
Console.WriteLine("valve 1: rated voltage " + vaem.GetRatedVoltage(1) + " mV, inrush current "
    + vaem.GetInrushCurrent(1) + " mA, holding current " + vaem.GetHoldingCurrent(1) + " mA");

vaem.ConnectedValves.Bit00_Valve1 = true;
vaem.ConnectedValves.Bit02_Valve3 = true;
Console.WriteLine("valves: " + vaem.ConnectedValves.ConnectedValves);
vaem.ControlWordBits.Bit00_Start = true;
Console.WriteLine("status: " + vaem.StatusWordBits.StatusWordBits);
vaem.ControlWordBits.Bit02_Stop = true;
Console.WriteLine("control word: " + vaem.ControlWordBits.ControlWordBits);

vaem.Disconnect();
Console.WriteLine("connected: " + vaem.IsConnected);
