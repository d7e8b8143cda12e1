/*
 * Runs VAEM_API and its two transports, Device_RS232 and Device_ModbusTCP, against the one static
 * Stand. Eight tests run once per transport through the Devices theory data. Connect builds the
 * API around the chosen device and keeps it in vaem, so Dispose can close it after each test;
 * xUnit makes a new instance per test. Stand keeps its object table for the whole run, so tests
 * that read objects first write the values they check. Tests of broken connections use their own
 * listener or a freed port instead of Stand.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;
using Zallevia;
using Zallevia.Communication;

namespace Zallevia.Tests {
    /// <summary>
    /// Every test talks to one stand-in for the valve block, started here on Modbus port 502, the
    /// port that Device_ModbusTCP.Connect(ip) takes. The tests of one class run one at a time.
    /// </summary>
    public class DriverTests : IDisposable {
        /// <summary>
        /// Static, so one Stand and its listeners serve the whole class; a second listener on the
        /// same port would fail to bind.
        /// </summary>
        static readonly VaemDevice Stand = new(502);
        /// <summary>
        /// Each theory using this runs once with "serial" and once with "tcp", the two keys Connect
        /// tells apart.
        /// </summary>
        public static TheoryData<string> Devices => new() { "serial", "tcp" };

        VAEM_API vaem;

        /// <summary>
        /// Anything but "serial" gives Modbus TCP. The device is returned so tests can call its
        /// object methods directly, while vaem wraps the same device.
        /// </summary>
        ObjectDevices Connect(string kind) {
            ObjectDevices device = kind == "serial" ? new Device_RS232() : new Device_ModbusTCP();
            vaem = new VAEM_API(device);
            if (kind == "serial") vaem.Connect(Stand.SerialPath);
            else vaem.Connect(IPAddress.Loopback, Stand.TcpPort);
            return device;
        }

        /// <summary>
        /// Runs after each test, so a failed assertion does not leave a connection open for the
        /// next test on Stand; vaem stays null in tests that never call Connect.
        /// </summary>
        public void Dispose() {
            if (vaem != null && vaem.IsConnected) vaem.Disconnect();
        }

        [Fact]
        public void ConnectsAndDisconnectsOverTheSerialPort() {
            vaem = new VAEM_API();
            vaem.Connect(Stand.SerialPath);
            Assert.True(vaem.IsConnected);
            // Mode 1 is written in the first session, so reading it in the second shows Stand kept
            // it across the reconnect; the second Connect uses the overload with a baud rate.
            vaem.SetOperationMode(1);
            vaem.Disconnect();
            Assert.False(vaem.IsConnected);

            vaem.Connect(Stand.SerialPath, 115200);
            Assert.True(vaem.IsConnected);
            Assert.Equal(1, vaem.GetOperationMode());
            vaem.Disconnect();
            Assert.False(vaem.IsConnected);
        }

        [Fact]
        public void ConnectsAndDisconnectsOverModbusTcp() {
            vaem = new VAEM_API(new Device_ModbusTCP());
            vaem.Connect(IPAddress.Loopback, Stand.TcpPort);
            Assert.True(vaem.IsConnected);
            vaem.SetOperationMode(1);
            vaem.Disconnect();
            Assert.False(vaem.IsConnected);

            var device = new Device_ModbusTCP();
            vaem = new VAEM_API(device);
            // Connecting the wrapped device directly, with no port given, and the assertion
            // expects vaem.IsConnected to follow it.
            device.Connect(IPAddress.Loopback);
            Assert.True(vaem.IsConnected);
            Assert.Equal(1, vaem.GetOperationMode());
            vaem.Disconnect();
            Assert.False(vaem.IsConnected);
        }

        [Fact]
        public void SearchFindsTheValveBlock() {
            var device = new Device_ModbusTCP();
            // Aims the search at loopback, where Stand answers on UDP port 7508 with its
            // MacAddress and TcpPort; Assert.Single fails on no reply or on more than one within
            // the timeout.
            device.SearchDeviceinNetAddress = IPAddress.Loopback;
            device.SearchDeviceinNetTimeout = 300;

            var found = Assert.Single(device.SearchDeviceInNetwork("VAEM"));
            Assert.Equal(VaemDevice.MacAddress, found.MACaddress);
            Assert.Equal(Stand.TcpPort, found.ConnectionInfo.ModbusPort);
        }

        [Theory, MemberData(nameof(Devices))]
        public void SwitchesValves(string kind) {
            Connect(kind);
            // Stand keeps the bits earlier tests left, so the word is cleared first. Trace: bits 0
            // and 2 are set, bit 7 is set then cleared, leaving Bit00_V1 | Bit02_V3.
            vaem.ConnectedValves.ConnectedValves = 0;
            vaem.ConnectedValves.Bit00_Valve1 = true;
            vaem.ConnectedValves.Bit02_Valve3 = true;
            vaem.ConnectedValves.Bit07_Valve8 = true;
            vaem.ConnectedValves.Bit07_Valve8 = false;

            Assert.Equal(ConnectedValves.Bit00_V1 | ConnectedValves.Bit02_V3, vaem.ConnectedValves.ConnectedValves);
            Assert.True(vaem.ConnectedValves.Bit02_Valve3);
            Assert.False(vaem.ConnectedValves.Bit01_Valve2);
        }

        [Theory, MemberData(nameof(Devices))]
        public void StartsStopsAndResets(string kind) {
            Connect(kind);
            // Cleared first for the same reason; the second assertion shows that clearing Start
            // leaves Stop and Reset set.
            vaem.ControlWordBits.ControlWordBits = 0;
            vaem.ControlWordBits.Bit00_Start = true;
            Assert.Equal(ControlWordBits.Bit00_Start, vaem.ControlWordBits.ControlWordBits);

            vaem.ControlWordBits.Bit00_Start = false;
            vaem.ControlWordBits.Bit02_Stop = true;
            vaem.ControlWordBits.Bit03_Reset = true;
            Assert.Equal(ControlWordBits.Bit02_Stop | ControlWordBits.Bit03_Reset, vaem.ControlWordBits.ControlWordBits);
            Assert.False(vaem.ControlWordBits.Bit00_Start);
            Assert.True(vaem.ControlWordBits.Bit03_Reset);
        }

        [Theory, MemberData(nameof(Devices))]
        public void ReadsTheStatus(string kind) {
            Connect(kind);
            // Stand answers the status word with this selection shifted up eight bits over a zero
            // low byte. So valve 1 (bit 0) reads as bit 8, valve 8 (bit 7) as bit 15, and Busy,
            // bit 0, stays clear.
            vaem.ConnectedValves.ConnectedValves = ConnectedValves.Bit00_V1 | ConnectedValves.Bit07_V8;

            Assert.Equal(StatusWordBits.Bit08_ConnectedValve1 | StatusWordBits.Bit15_ConnectedValve8, vaem.StatusWordBits.StatusWordBits);
            Assert.True(vaem.StatusWordBits.Bit08_ConnectedValve1);
            Assert.True(vaem.StatusWordBits.Bit15_ConnectedValve8);
            Assert.False(vaem.StatusWordBits.Bit09_ConnectedValve2);
            Assert.False(vaem.StatusWordBits.Bit00_Busy);
        }

        [Theory, MemberData(nameof(Devices))]
        public void SetsAndReadsValveParameters(string kind) {
            Connect(kind);
            // Distinct values per parameter make a mix-up visible. The time values exceed 65535,
            // so they pass only if those objects carry more than 16 bits. Valve 3 checks that
            // valves keep separate values.
            vaem.SetRatedVoltage(2, 24000);
            vaem.SetInrushCurrent(2, 1000);
            vaem.SetHoldingCurrent(2, 300);
            vaem.SetActuationTime(2, 70000);
            vaem.SetInrushTime(2, 80000);
            vaem.SetDelayTime(2, 90000);
            vaem.SetTau(2, 100000);
            vaem.SetRatedVoltage(3, 12000);

            Assert.Equal(24000, vaem.GetRatedVoltage(2));
            Assert.Equal(1000, vaem.GetInrushCurrent(2));
            Assert.Equal(300, vaem.GetHoldingCurrent(2));
            Assert.Equal(70000u, vaem.GetActuationTime(2));
            Assert.Equal(80000u, vaem.GetInrushTime(2));
            Assert.Equal(90000u, vaem.GetDelayTime(2));
            Assert.Equal(100000u, vaem.GetTau(2));
            Assert.Equal(12000, vaem.GetRatedVoltage(3));

            // Valve 9 means all: Stand copies a write to subindex 9 of a valve parameter into
            // subindexes 1 to 8, so valves 1 and 8 both read 250.
            vaem.SetHoldingCurrent(9, 250);
            Assert.Equal(250, vaem.GetHoldingCurrent(1));
            Assert.Equal(250, vaem.GetHoldingCurrent(8));
        }

        [Theory, MemberData(nameof(Devices))]
        public void SetsAndReadsTheOperationMode(string kind) {
            Connect(kind);
            vaem.SetOperationMode(1);
            Assert.Equal(1, vaem.GetOperationMode());
            vaem.SetOperationMode(0);
            Assert.Equal(0, vaem.GetOperationMode());
        }

        [Theory, MemberData(nameof(Devices))]
        public void LoadDefaultsRestoresWhatSaveFlashKept(string kind) {
            Connect(kind);
            // On Stand, SaveFlash copies the whole table aside and LoadDefaults copies it back. So
            // 20000 is saved, 30000 is set, and 20000 reads again after LoadDefaults; every other
            // object also returns to its saved value.
            vaem.SetRatedVoltage(4, 20000);
            vaem.SaveFlash();
            vaem.SetRatedVoltage(4, 30000);
            Assert.Equal(30000, vaem.GetRatedVoltage(4));

            vaem.LoadDefaults();
            Assert.Equal(20000, vaem.GetRatedVoltage(4));
        }

        [Theory, MemberData(nameof(Devices))]
        public void ReadsAndWritesObjectsOfEachWidth(string kind) {
            ObjectDevices device = Connect(kind);
            // One object per width. Stand keeps each as a 64-bit number, so the round trips test
            // how the driver encodes and decodes each width: the 32-bit value has its top bit set,
            // and the 64-bit value uses all eight bytes.
            device.SetValueUint08(0x09, 0, 0xAB);
            device.SetValueUint16(0x04, 5, 0xBEEF);
            device.SetValueUint32(0x07, 5, 0xDEADBEEF);
            device.SetValueUint64(0x16, 5, 0x0123456789ABCDEF);

            Assert.Equal(0xAB, device.GetValueUint08(0x09, 0));
            Assert.Equal(0xBEEF, device.GetValueUint16(0x04, 5));
            Assert.Equal(0xDEADBEEF, device.GetValueUint32(0x07, 5));
            Assert.Equal(0x0123456789ABCDEFul, device.GetValueUint64(0x16, 5));
        }

        [Fact]
        public void InputRegistersHoldTheLastObjectBlock() {
            var device = (Device_ModbusTCP)Connect("tcp");
            device.SetValueUint32(0x07, 6, 0x11223344);

            // Stand copies the 14-byte block of a 0x17 request into its registers at the write
            // start and answers 0x04 from the same registers. So seven registers from 0 return the
            // block of the last write, which the driver placed at register 0.
            device.FvReadInputRegisters0x04(0, 7, out byte[] registers);
            // Write, 32 bit, index 0x0007, subindex 6, no error, then the value big-endian.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x07, 0x06, 0x00, 0, 0, 0, 0, 0x11, 0x22, 0x33, 0x44 }, registers);
        }

        /// <summary>
        /// A module that takes one request of requestLength bytes and then closes the connection.
        /// </summary>
        static Device_ModbusTCP ConnectToAModuleThatCloses(int requestLength) {
            // Port 0 lets the system pick a free port. The task accepts one client, stops
            // listening, reads exactly requestLength bytes, then disposes the client, closing the
            // connection without an answer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() => {
                using TcpClient module = listener.AcceptTcpClient();
                listener.Stop();
                var request = new byte[requestLength];
                for (int read = 0; read < requestLength; ) read += module.GetStream().Read(request, read, requestLength - read);
            });
            var device = new Device_ModbusTCP();
            device.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            return device;
        }

        [Theory, InlineData(0x17), InlineData(0x04)]
        public async Task ExchangeFailsWhenTheModuleClosesTheConnection(int function) {
            // Request sizes: 7 header bytes plus, for 0x17, a 24-byte PDU (function, read start
            // and count, write start and count, byte count, 14-byte block) make 31; for 0x04, the
            // 5-byte PDU makes 12.
            var device = ConnectToAModuleThatCloses(function == 0x17 ? 31 : 12);
            var exchange = Task.Run(() => {
                if (function == 0x17) device.GetValueUint08(0x09, 0);
                else device.FvReadInputRegisters0x04(0, 7, out _);
            });

            // Task.Delay bounds the wait: if the driver hangs on the closed socket, WhenAny
            // returns the delay and Assert.Same fails instead of blocking the run; a faulted
            // exchange then carries its exception.
            Assert.Same(exchange, await Task.WhenAny(exchange, Task.Delay(5000)));
            Assert.NotNull(exchange.Exception);
            Assert.False(device.IsConnected);
        }

        [Theory, MemberData(nameof(Devices))]
        public void RefusedObjectsThrowWithTheFeedbackOfTheDevice(string kind) {
            ObjectDevices device = Connect(kind);

            // Stand refuses writes to 0x02 with code 2 and has no object 0x03, code 1. Both
            // transports are expected to put that code into the same message and to stay
            // connected.
            var write = Assert.Throws<Exception>(() => device.SetValueUint16(0x02, 0, 1));
            Assert.Contains("Write object UINT16 error.Feedback of VAEM: E2", write.Message);
            var read = Assert.Throws<Exception>(() => device.GetValueUint32(0x03, 0));
            Assert.Contains("Read object UINT32 error.Feedback of VAEM: E1", read.Message);
            Assert.True(vaem.IsConnected);
        }

        [Fact]
        public void ConnectFailsWithTheDriversMessage() {
            var serialApi = new VAEM_API();
            // A parameterless VAEM_API refuses the IP overload with this exact message.
            var notTcp = Assert.Throws<Exception>(() => serialApi.Connect(IPAddress.Loopback, Stand.TcpPort));
            Assert.Equal("Error. Not device with TCP communication!", notTcp.Message);

            var noPort = Assert.Throws<Exception>(() => serialApi.Connect("/dev/ttyNoSuchPort"));
            Assert.StartsWith("Failed to connect via RS232. ", noPort.Message);
            Assert.False(serialApi.IsConnected);

            // Binding port 0 and stopping at once gives a port nothing listens on, so the connect
            // below is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int unused = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var tcpApi = new VAEM_API(new Device_ModbusTCP());
            var nobody = Assert.Throws<Exception>(() => tcpApi.Connect(IPAddress.Loopback, unused));
            Assert.StartsWith("Failed to connect via ethernet. ", nobody.Message);
            Assert.False(tcpApi.IsConnected);
        }
    }
}
