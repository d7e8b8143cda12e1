// A stand-in for the valve block, not the device. It keeps the object table that the driver in
// src/ reads and writes and serves it on this machine only: a pseudo-terminal for Device_RS232,
// Modbus TCP on 127.0.0.1 for Device_ModbusTCP, and the search on UDP 127.0.0.1:7508.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs {
    public class VaemDevice {
        /// <summary>
        /// A locally administered address, so it names no maker.
        /// </summary>
        public const ulong MacAddress = 0x0200_00A1_B2C3;
        const ulong Command = 99999;
        static readonly HashSet<int> Objects = new() { 0x01, 0x02, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0B, 0x0C, 0x13, 0x16, 0x2E };
        static readonly HashSet<int> ValveParameters = new() { 0x04, 0x05, 0x06, 0x07, 0x08, 0x16, 0x2E };
        static readonly Regex Telegram = new(@"^([RW])U(08|16|32|64):I(\d+)S(\d+)(?:V(\d+))?$");

        readonly object sync = new();
        // Values not in the table read as 0; those are the starting values.
        Dictionary<(int, int), ulong> values = new(), kept = new();
        readonly byte[] registers = new byte[2 * 128];
        readonly int master;
        readonly TcpListener tcp;
        readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 7508));

        public string SerialPath { get; }
        public int TcpPort { get; }

        public VaemDevice(int tcpPort) {
            // Data on a pseudo-terminal pass at whatever line speed the driver sets, so any baud
            // rate works here, unlike a real serial line, where both ends must use the same speed.
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException("No pseudo-terminal.");
            SerialPath = Marshal.PtrToStringAnsi(ptsname(master));
            tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            tcp.Start();
            TcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            Run(ServeSerial);
            Run(() => { while (true) { var client = tcp.AcceptTcpClient(); Run(() => ServeModbus(client)); } });
            Run(AnswerSearch);
        }

        static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        /// <summary>
        /// Error codes: 1 no such object, 2 read only, 3 value refused, 4 (serial) no command.
        /// </summary>
        byte Read(int index, int subindex, out ulong value) {
            lock (sync) {
                value = 0;
                if (!Objects.Contains(index)) return 1;
                if (index == 0x02) { values.TryGetValue((0x13, 0), out value); value <<= 8; }
                else values.TryGetValue((index, subindex), out value);
                return 0;
            }
        }

        byte Write(int index, int subindex, ulong value) {
            lock (sync) {
                if (!Objects.Contains(index)) return 1;
                if (index == 0x02) return 2;
                if (index == 0x0B || index == 0x0C) {
                    if (value != Command) return 3;
                    if (index == 0x0B) kept = new(values); else values = new(kept);
                    return 0;
                }
                values[(index, subindex)] = value;
                if (subindex == 9 && ValveParameters.Contains(index))
                    for (int valve = 1; valve <= 8; valve++) values[(index, valve)] = value;
                return 0;
            }
        }

        void ServeSerial() {
            var line = new StringBuilder();
            var buffer = new byte[256];
            while (true) {
                nint n = read(master, buffer, buffer.Length);
                // Fails while no program holds the port open.
                if (n <= 0) { Thread.Sleep(20); continue; }
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, (int)n)) {
                    if (c != '\r') { line.Append(c); continue; }
                    var reply = Encoding.ASCII.GetBytes(Answer(line.ToString()) + "\n\r>");
                    write(master, reply, reply.Length);
                    line.Clear();
                }
            }
        }

        string Answer(string command) {
            var m = Telegram.Match(command);
            bool isWrite = m.Groups[1].Value == "W";
            if (!m.Success || isWrite != m.Groups[5].Success) return "E4";
            int index = int.Parse(m.Groups[3].Value), subindex = int.Parse(m.Groups[4].Value);
            if (isWrite) return "E" + Write(index, subindex, ulong.Parse(m.Groups[5].Value));
            byte error = Read(index, subindex, out ulong value);
            return error == 0 ? "V" + value : "E" + error;
        }

        void ServeModbus(TcpClient client) {
            using var stream = client.GetStream();
            var header = new byte[7];
            try {
                while (true) {
                    stream.ReadExactly(header);
                    var pdu = new byte[(header[4] << 8 | header[5]) - 1];
                    stream.ReadExactly(pdu);
                    byte[] answer = Modbus(pdu);
                    // Transaction and protocol id as asked, then the length and the unit id.
                    header[4] = (byte)((answer.Length + 1) >> 8);
                    header[5] = (byte)(answer.Length + 1);
                    stream.Write(header);
                    stream.Write(answer);
                }
            }
            catch (IOException) { }
        }

        byte[] Modbus(byte[] pdu) {
            byte function = pdu[0];
            if (function != 0x17 && function != 0x04) return new byte[] { (byte)(function | 0x80), 1 };
            int readStart = pdu[1] << 8 | pdu[2], readCount = pdu[3] << 8 | pdu[4];
            lock (sync) {
                if (function == 0x17) {
                    // The registers are written first, then the block they hold is carried out.
                    int writeStart = pdu[5] << 8 | pdu[6];
                    Array.Copy(pdu, 10, registers, 2 * writeStart, pdu[9]);
                    Execute(registers.AsSpan(2 * writeStart, 14));
                }
                if (2 * (readStart + readCount) > registers.Length) return new byte[] { (byte)(function | 0x80), 2 };
                var answer = new byte[2 + 2 * readCount];
                answer[0] = function;
                answer[1] = (byte)(2 * readCount);
                Array.Copy(registers, 2 * readStart, answer, 2, 2 * readCount);
                return answer;
            }
        }

        /// <summary>
        /// The block: function (0 read, 1 write), data type, index high and low byte, subindex,
        /// error code, then the value in 8 bytes, big-endian.
        /// </summary>
        void Execute(Span<byte> block) {
            int index = block[2] << 8 | block[3], subindex = block[4];
            ulong value = BinaryPrimitives.ReadUInt64BigEndian(block.Slice(6));
            block[5] = block[0] == 1 ? Write(index, subindex, value) : Read(index, subindex, out value);
            if (block[5] == 0) BinaryPrimitives.WriteUInt64BigEndian(block.Slice(6), value);
        }

        void AnswerSearch() {
            while (true) {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref sender);
                if (request.Length < 14 || request[13] != 0x10) continue;
                var reply = new byte[255];
                Array.Copy(request, reply, 13);
                reply[13] = 0x90;
                BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(18), MacAddress);
                // From byte 32 as StructOfConnectionInfo: address, subnet mask, gateway, Modbus
                // port, IP mode, reserve, firmware version 1.0.0.0.
                IPAddress.Loopback.GetAddressBytes().CopyTo(reply, 32);
                reply[36] = 255;
                BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(44), (ushort)TcpPort);
                reply[48] = 1;
                udp.Send(reply, reply.Length, sender);
            }
        }

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
    }
}
