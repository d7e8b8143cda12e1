using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zallevia.Communication {
    /// <summary>
    /// Implements the communication interface Ethernet.
    /// This class realizes a Modbus-TCP communication over Ethernet which can be used to access the VAEM-API module.
    /// </summary>
    public class Device_ModbusTCP : ObjectDevices {
        /// <summary>
        /// Initialze a Modbus TCP communication object.
        /// </summary>
        public Device_ModbusTCP() {
            // The client made here is replaced by Connect; it only keeps Disconnect from meeting a
            // null client before any connection.
            myTcpClient = new TcpClient();
            // Default of 1000 ms; the search ends only after one full timeout passes with no
            // reply, so each search takes at least this long.
            this.SearchDeviceinNetTimeout = 1000;
            this.SearchDeviceinNetAddress = IPAddress.Broadcast;
        }


        /// <summary>
        /// Created anew by each Connect call and closed by Disconnect or by a failed connect.
        /// </summary>
        private TcpClient myTcpClient;
        /// <summary>
        /// Null until the first successful Connect; both Modbus exchanges write to and read from
        /// this stream.
        /// </summary>
        private NetworkStream myStream;

        /// <summary>
        /// Receive timeout in milliseconds used while searching the VAEM-API modules in network.
        /// </summary>
        public int SearchDeviceinNetTimeout;

        /// <summary>
        /// Address the search request is sent to, the broadcast address by default.
        /// </summary>
        public IPAddress SearchDeviceinNetAddress;

        /// <summary>
        /// Search the VAEM-API modules in network.
        /// </summary>
        /// <param name="sHeader">Characters string which sent to modules. The VAEM-API modules recognize this header and reply with requested values.</param>
        /// <returns>The list of the information of the VAEM-API in the Netwok</returns>
        public List<DeviceInNet> SearchDeviceInNetwork(string sHeader) {
            // Search replies are expected to carry the connection information from offset 32; a
            // datagram shorter than 32 plus the structure size is skipped.
            Byte[] receivedata;
            // The telegram is always 255 bytes. Bytes not set below stay 0, because a new array
            // starts zeroed.
            Byte[] writedata = new Byte[255];
            IPEndPoint iep = null;
            List<DeviceInNet> DevicesInNet = new List<DeviceInNet>();

            // Setup the timeout for UdpClient object. It decides the time to find the VAEM-API in network.
            using UdpClient client = new UdpClient(61852);
            // Requests go to SearchDeviceinNetAddress on port 7508; with the broadcast address only
            // modules in the local broadcast domain can answer.
            IPEndPoint RemoteEndPoint = new IPEndPoint(SearchDeviceinNetAddress, 7508);
            client.Client.ReceiveTimeout = SearchDeviceinNetTimeout;

            // Generation of telegram
            Byte[] sendHeader = System.Text.Encoding.ASCII.GetBytes(sHeader);
            // The header must fit in bytes 0 to 11. Bytes 12 and 13 and 18 to 25 are overwritten
            // next, and a header over 255 bytes makes this copy throw.
            Array.Copy(sendHeader, writedata, sendHeader.Length);
            // Bytes 12 and 13 mark the telegram as a request. A reply is recognised by byte 13
            // being 0x90 instead of 0x10.
            writedata[12] = 0x01;
            writedata[13] = 0x10;
            // Bytes 18 to 25 are the target address field; all 0xFF addresses every module.
            for (int i = 0; i < 8; i++) writedata[18 + i] = 0xFF;  // Set up Broadcast MAC address
            client.Send(writedata, 255, RemoteEndPoint);

            // Search the VAEM-API in network
            while (true) {
                // A fresh object for each reply, so every list entry has its own MAC address and
                // connection information.
                DeviceInNet aNewDevice = new DeviceInNet();
                try {
                    // Blocks until a datagram arrives or the receive timeout passes. A timeout
                    // throws, and that is the normal way the loop ends.
                    receivedata = client.Receive(ref iep);
                    // Datagrams without the reply marker or too short are skipped, including the
                    // request's own broadcast echo if it is received.
                    if (receivedata.Length >= 32 + Marshal.SizeOf(aNewDevice.ConnectionInfo) && receivedata[13] == 0x90) {   //  响应字节帧

                        // Get the MAC address
                        for (int i = 0; i < 8; i++) aNewDevice.MACaddress = (aNewDevice.MACaddress << 8) + receivedata[25 - i];   // Get the device MAC address
                        // Get the Connection information
                        int size = Marshal.SizeOf(aNewDevice.ConnectionInfo);      // Get the length of structure
                        // Unmanaged memory serves as a staging area because PtrToStructure needs a
                        // pointer; the structure layout decides how the bytes are read.
                        IntPtr ptr = Marshal.AllocHGlobal(size);                   // Alloc memory
                        // Copies size bytes starting at offset 32, which is where the connection
                        // information sits in the reply.
                        Marshal.Copy(receivedata, 32, ptr, size);                  // Copy the data from connection info bytes to the allocated memory.
                        aNewDevice.ConnectionInfo = (DeviceInNet.StructOfConnectionInfo)Marshal.PtrToStructure(ptr, typeof(DeviceInNet.StructOfConnectionInfo));    // Convert the memory to the Structure
                        Marshal.FreeHGlobal(ptr);                                  // Free the memory
                        // Replies are added in arrival order, and nothing removes duplicates; a
                        // module that answers twice appears twice.
                        DevicesInNet.Add(aNewDevice);
                    }
                }
                catch {
                    // The timeout, or any other receive error, ends the search, and the devices
                    // found so far are returned.
                    break;
                }
            }

            // Releases port 61852 so the next search can bind it; the using releases it when the
            // method throws.
            client.Close();
            return DevicesInNet;
        }

        /// <summary>
        /// Connect to the VAEM-API module with the specified IP address and port number.
        /// </summary>
        /// <param name="ip">IP address of module.</param>
        /// <param name="port">Port number.</param>
        public void Connect(IPAddress ip, int port) {
            // An earlier client and its stream are closed before they are replaced.
            myTcpClient.Close();
            // Setup the timeout value.
            myTcpClient = new TcpClient();
            // Connects asynchronously so that the wait below can cap the attempt at 2 seconds
            // instead of the system connect timeout.
            IAsyncResult ar = myTcpClient.BeginConnect(ip, port, null, null);
            
            try {
                // A false result means no connection within 2 s. The TimeoutException is caught
                // below and wrapped with the connect message.
                if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2), false)) {
                    throw new TimeoutException("Connection not possible!\nWrong IP-Address? Wrong Port number?");
                }

                // EndConnect rethrows a refused or failed connection that has already completed
                // within the 2 s.
                myTcpClient.EndConnect(ar);
                // Reads and writes on the stream fail after 2 s. The exchange methods then
                // disconnect and throw.
                myTcpClient.ReceiveTimeout = 2000;
                myTcpClient.SendTimeout = 2000;



                // The stream is taken only after the connection is complete; GetStream throws on a
                // socket that is not connected.
                myStream = myTcpClient.GetStream();
                // IsConnected shows the socket state at this moment; it is not updated if the peer
                // drops the connection later.
                IsConnected = myTcpClient.Connected;
            }
            catch(Exception e) {
                // The client is closed on any failure, so a failed Connect leaves no open socket
                // and IsConnected false. myStream keeps the closed stream of an earlier connection.
                myTcpClient.Close();
                IsConnected = false;
                throw new Exception("Failed to connect via ethernet. " + e.Message);
            }
        }

        /// <summary>
        /// Terminate the conection to the VAEM-API module.
        /// </summary>
        public void Disconnect() {
            // The client is closed before the stream. myStream is still null if Connect never
            // succeeded.
            myTcpClient.Close();
            myStream?.Close();
            myStream?.Dispose();
            IsConnected = false;
        }

        /// <summary>
        /// Connect to the VAEM-API module with the specified IP address
        /// </summary>
        /// <param name="ip">IP address of module</param>
        public void Connect(IPAddress ip) {
            // Port 502 is the standard Modbus TCP port.
            Connect(ip, 502);
        }
        
        // Modbus TCP communication constants
        private const int iPositionTransactionIdentifierUpperByte = 0;
        /// <summary>
        /// Offsets in the MBAP header. Bytes 2, 3, 4 and 6 are never written, so protocol id, upper
        /// length byte and unit id are always sent as 0.
        /// </summary>
        private const int iPositionTransactionIdentifierLowerByte = 1;
        private const int iPositionProtocolIdentifierUpperByte = 2;
        private const int iPositionProtocolIdentifierLowerByte = 3;
        private const int iPositionLengthFieldUpperByte = 4;
        private const int iPositionLengthFieldLowerByte = 5;
        private const int iPositionUnitIdentifier = 6;
        private const int iPositionFunctionCode = 7;
        /// <summary>
        /// The header length equals the function code offset, 7 bytes: transaction id 2, protocol
        /// id 2, length 2, unit id 1.
        /// </summary>
        private const int iModbusHeaderLength = iPositionFunctionCode;
        /// <summary>
        /// Header plus function code, 8 bytes. A response byte count, or the first data byte of a
        /// 0x17 response, follows at offset 8.
        /// </summary>
        private const int iModbusHeaderPlusFunctionCodeLength = 8;

        /// <summary>
        /// 16-bit Modbus transaction id. It wraps from 65535 to 0, and the first request after
        /// construction uses 1.
        /// </summary>
        private uint uiTransactionIdentifier;
        /// <summary>
        /// Large enough for the 31-byte 0x17 request and the 12-byte 0x04 request; both reuse this
        /// buffer.
        /// </summary>
        private byte[] cOutBuffer = new byte[56];
       
        /// <summary>
        /// A 0x04 response takes 9 + 2 * ucLength bytes, so ucLength must stay at or below 195 to
        /// fit.
        /// </summary>
        private byte[] cInBuffer = new byte[400];            //MAX Pack is 288 for Response of all objects

        // Data Exchange ModbusTCP

        private void FvReadAndWriteMultipleRegisters0x17(byte cReadWriteObjectFunction, byte ucDatatyp, ushort usObjectIndex, byte ucObjectSubindex, ref byte[] arrucValue, out byte cReadWriteObjectFunctionError) {
            // Sends one Modbus function 0x17 request (read/write multiple registers) that carries
            // an object read or write in its 14 data bytes. It returns the object's 8 value bytes,
            // or all 0xFF when the module reports an error.
            byte cFunctionCode = 0x17;
            // 14 data bytes: function, data type, index high, index low, subindex, length, and 8
            // value bytes.
            byte cInOutBufferDataSize = 0x0E;
            // Byte count after the length field: 17 + 14 - 6 = 25. That is unit id 1, function 1,
            // read start 2, read count 2, write start 2, write count 2, byte count 1 and data 14.
            byte cPduBytes = (byte)(17 + cInOutBufferDataSize - 6);
            uint uiResponseMinSize;

            int cPosition;
            UInt16 usProtocolDataUnitInLength;
            int iInLength;

            // Update the value of the current transaction identifier.
            if (uiTransactionIdentifier >= UInt16.MaxValue) {
                // Wraps before the value leaves 16 bits, so the two bytes written below always
                // hold the complete id.
                uiTransactionIdentifier = 0;
            } else {
                uiTransactionIdentifier++;
            }


            // MBap header
            cOutBuffer[iPositionTransactionIdentifierUpperByte] = (byte)(uiTransactionIdentifier >> 8);
            cOutBuffer[iPositionTransactionIdentifierLowerByte] = (byte)(uiTransactionIdentifier & 0xFF);
            // Only the low length byte is set; 25 fits in one byte, and byte 4 stays 0.
            cOutBuffer[iPositionLengthFieldLowerByte] = cPduBytes;
            // Function code
            cOutBuffer[iPositionFunctionCode] = cFunctionCode;
            // Data
            cPosition = iPositionFunctionCode + 1;
            cOutBuffer[cPosition] = 0x00;
            cOutBuffer[cPosition + 1] = 0x00;
            cOutBuffer[cPosition + 2] = 0x00;
            // Read range: 7 registers from address 7, which is 14 bytes and matches the data size.
            cOutBuffer[cPosition + 3] = 0x07;  //Modbus pos: 11
            cOutBuffer[cPosition + 4] = 0x00;
            cOutBuffer[cPosition + 5] = 0x00;
            cOutBuffer[cPosition + 6] = 0x00;
            // Write range: the same 7 registers from address 7, so the response returns the data
            // block that was just written.
            cOutBuffer[cPosition + 7] = 0x07;  //Modbus pos: 15
            cOutBuffer[cPosition + 8] = cInOutBufferDataSize;
            // ReadWriteObjectFunction
            cPosition = cPosition + 9;
            cOutBuffer[cPosition + 0] = cReadWriteObjectFunction;
            cOutBuffer[cPosition + 1] = ucDatatyp;
            // The object index is sent big-endian, high byte first.
            cOutBuffer[cPosition + 2] = (byte)(usObjectIndex >> 8);
            cOutBuffer[cPosition + 3] = (byte)(usObjectIndex);
            cOutBuffer[cPosition + 4] = ucObjectSubindex;
            cOutBuffer[cPosition + 5] = 0x00; // transfereds data length, always 0
            // Value bytes are passed through as given. Callers put the value big-endian in the
            // low-order end, with byte 7 least significant.
            cOutBuffer[cPosition + 6] = arrucValue[0];
            cOutBuffer[cPosition + 7] = arrucValue[1];
            cOutBuffer[cPosition + 8] = arrucValue[2];
            cOutBuffer[cPosition + 9] = arrucValue[3];
            cOutBuffer[cPosition + 10] = arrucValue[4];
            cOutBuffer[cPosition + 11] = arrucValue[5];
            cOutBuffer[cPosition + 12] = arrucValue[6];
            cOutBuffer[cPosition + 13] = arrucValue[7];

            // Send the data to device, and then receive the response information from device.
            try {
                // Sends 6 + 25 = 31 bytes: the header up to the length field plus the counted
                // bytes.
                myStream.Write(cOutBuffer, 0, iPositionUnitIdentifier + cPduBytes);
            }
            catch (System.Exception ex) {
                // Any send failure tears down the connection before the error is thrown, so the
                // caller must reconnect.
                this.Disconnect();
                throw new Exception(ex.Source + ":/n" + ex.Message);
            }

            // Check Modbus TCP header
            iInLength = 0; // the data has been read out currently
                           //the elements consists a Modbus TCP length and an Unit ID, a Function code
            uiResponseMinSize = iModbusHeaderLength;
            try {
                while (iInLength < uiResponseMinSize) {
                    // One Read may return fewer bytes than asked for, so reading repeats until at
                    // least 7 bytes are in the buffer.
                    int iReadLength = myStream.Read(cInBuffer, iInLength, cInBuffer.Length - iInLength);
                    // 0 bytes: the module closed the connection, or the frame is longer than the buffer.
                    if (iReadLength == 0) throw new Exception("Modbus TCP connection closed or frame too long!");
                    iInLength += iReadLength;
                }
            }
            catch (System.Exception ex) {
                this.Disconnect();
                throw new Exception(ex.Source + ":/n" + ex.Message);
            }

            // Pdu Bytes in message
            usProtocolDataUnitInLength = (UInt16)(iPositionUnitIdentifier + (cInBuffer[iPositionLengthFieldUpperByte] << 8) + cInBuffer[iPositionLengthFieldLowerByte]);


            //Check Modbus TCP ProtocolDataUnit
            try {
                // Reads until the whole frame announced by the length field is in the buffer.
                while (iInLength < usProtocolDataUnitInLength) {
                    int iReadLength = myStream.Read(cInBuffer, iInLength, cInBuffer.Length - iInLength);
                    // 0 bytes: the module closed the connection, or the frame is longer than the buffer.
                    if (iReadLength == 0) throw new Exception("Modbus TCP connection closed or frame too long!");
                    iInLength += iReadLength;
                }
            }
            catch (System.Exception ex) {
                this.Disconnect();
                throw new Exception(ex.Source + ":/n" + ex.Message);
            }


            // The response must echo function 0x17. A different code, for example a Modbus
            // exception response, is treated as a protocol error.
            if (iInLength >= iModbusHeaderPlusFunctionCodeLength && cInBuffer[iPositionFunctionCode] == cFunctionCode) {
                if (iInLength < iModbusHeaderLength + 2)
                    throw new Exception("Modbus TCP protocoll error!");
            }
            else {
                throw new Exception("Modbus TCP protocoll error!");
            }

            // Offset 14 = 9 + 5. The response data starts at 9, so this is the slot that carried
            // the length byte in the request; the module reports its error code there.
            cPosition = iModbusHeaderPlusFunctionCodeLength + 6;
            cReadWriteObjectFunctionError = cInBuffer[cPosition];


            if (cReadWriteObjectFunctionError > 0) {
                // Any non-zero error code turns the returned value into all 0xFF.
                arrucValue[7] = 0xff;
                arrucValue[6] = 0xff;
                arrucValue[5] = 0xff;
                arrucValue[4] = 0xff;
                arrucValue[3] = 0xff;
                arrucValue[2] = 0xff;
                arrucValue[1] = 0xff;
                arrucValue[0] = 0xff;
            }
            else {
                // The 8 value bytes follow the error byte, at offsets 15 to 22.
                cPosition = cPosition + 1;
                arrucValue[0] = cInBuffer[cPosition + 0];
                arrucValue[1] = cInBuffer[cPosition + 1];
                arrucValue[2] = cInBuffer[cPosition + 2];
                arrucValue[3] = cInBuffer[cPosition + 3];
                arrucValue[4] = cInBuffer[cPosition + 4];
                arrucValue[5] = cInBuffer[cPosition + 5];
                arrucValue[6] = cInBuffer[cPosition + 6];
                arrucValue[7] = cInBuffer[cPosition + 7];
            }
        }

        /// <summary>
        /// Reads ucLength input registers from usStartAddress with function 0x04 and returns their
        /// raw bytes, 2 per register, in wire order.
        /// </summary>
        public void FvReadInputRegisters0x04(
            UInt16 usStartAddress,
            byte ucLength,
            out byte[] arrucValue) {
            byte cFunctionCode = 0x04;
            byte cInOutBufferDataSize = 0x06;
            // 6 counted bytes: unit id 1, function 1, start address 2, register count 2.
            byte cPduBytes = cInOutBufferDataSize;

            int cPosition;
            UInt16 usProtocolDataUnitInLength;
            int iInLength;

            //Update the value of the current transaction identifier.
            if (uiTransactionIdentifier >= UInt16.MaxValue) {
                uiTransactionIdentifier = 0;
            }
            else {
                uiTransactionIdentifier++;
            }

            // Modbus TCP header
            cOutBuffer[iPositionTransactionIdentifierUpperByte] = (byte)(uiTransactionIdentifier >> 8);
            cOutBuffer[iPositionTransactionIdentifierLowerByte] = (byte)(uiTransactionIdentifier & 0xFF);
            cOutBuffer[iPositionLengthFieldLowerByte] = cPduBytes;
            // Modbus TCP unit ID and function code
            cOutBuffer[iPositionFunctionCode] = cFunctionCode;
            // Data
            cPosition = iPositionFunctionCode + 1;
            cOutBuffer[cPosition] = (byte)(usStartAddress >> 8);
            cOutBuffer[cPosition + 1] = (byte)(usStartAddress);
            cOutBuffer[cPosition + 2] = 0x00;
            // The upper count byte is always 0, so at most 255 registers can be requested.
            cOutBuffer[cPosition + 3] = ucLength;

            //Send the data to device, and then receive the response information from device.
            try {
                // Sends 6 + 6 = 12 bytes.
                myStream.Write(cOutBuffer, 0, iPositionUnitIdentifier + cPduBytes);
            }
            catch (System.Exception ex) {
                this.Disconnect();
                throw new Exception(ex.Source + ":/n" + ex.Message);
            }

            // Check Modbus TCP Header
            iInLength = 0; // the data has been read out currently
            // 7 bytes cover the header up to the unit id, the same minimum as in the 0x17
            // exchange.
            uint uiResponseMinSize = iModbusHeaderLength;

            try {
                while (iInLength < uiResponseMinSize) {
                    int iReadLength = myStream.Read(cInBuffer, iInLength, cInBuffer.Length - iInLength);
                    // 0 bytes: the module closed the connection, or the frame is longer than the buffer.
                    if (iReadLength == 0) throw new Exception("Modbus TCP connection closed or frame too long!");
                    iInLength += iReadLength;
                }
            }
            catch (System.Exception ex) {
                this.Disconnect();
                throw new Exception(ex.Source + ":/n" + ex.Message);
            }

            // Pdu Bytes in message
            usProtocolDataUnitInLength = (UInt16)(iPositionUnitIdentifier + (cInBuffer[iPositionLengthFieldUpperByte] << 8) + cInBuffer[iPositionLengthFieldLowerByte]);

            //Check Modbus TCP Protocol Data Unit
            try {
                // Reads until the whole frame announced by the length field is in the buffer.
                while (iInLength < usProtocolDataUnitInLength) {
                    int iReadLength = myStream.Read(cInBuffer, iInLength, cInBuffer.Length - iInLength);
                    // 0 bytes: the module closed the connection, or the frame is longer than the buffer.
                    if (iReadLength == 0) throw new Exception("Modbus TCP connection closed or frame too long!");
                    iInLength += iReadLength;
                }
            }
            catch (System.Exception ex) {
                this.Disconnect();
                throw new Exception(ex.Source + ":/n" + ex.Message);
            }


            // The response must echo function 0x04; anything else is treated as a protocol error.
            if (iInLength >= iModbusHeaderPlusFunctionCodeLength && cInBuffer[iPositionFunctionCode] == cFunctionCode) {
                if (iInLength < iModbusHeaderLength + 2)
                    throw new Exception("Modbus TCP protocoll error!");
            }
            else {
                throw new Exception("Modbus TCP protocoll error!");
            }

            // data is returned.
            arrucValue = new byte[2 * ucLength];
            // Register data starts after the byte count at offset 8. Example: ucLength 2 copies
            // bytes 9 to 12.
            Buffer.BlockCopy(cInBuffer, iModbusHeaderPlusFunctionCodeLength + 1, arrucValue, 0, 2 * ucLength);
        }


        /// <summary>
        /// Shared lock for synchronous data communication.
        /// </summary>
        public static object _syncRoot = new object();




        /// <summary>
        /// Get the UINT64 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>UINT64 value.</returns>
        public override UInt64 GetValueUint64(UInt16 index, byte subindex) {
            // Read, type code 0x04, 64 bit. The 8 bytes arrive big-endian, byte 0 most
            // significant.
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    FvReadAndWriteMultipleRegisters0x17(0x00,
                                                        0x04, index,
                                                        subindex, ref cValue,
                                                        out cReadWriteObjectFunctionError);
                    if (cReadWriteObjectFunctionError == 0) {
                        if (BitConverter.IsLittleEndian) {
                            // After the reverse, byte 0 is the least significant. Example: wire 00
                            // 00 00 00 00 00 12 34 becomes 34 12 00 ..., read as 0x1234.
                            Array.Reverse(cValue);
                        }
                        Monitor.PulseAll(_syncRoot);
                        return BitConverter.ToUInt64(cValue, 0);
                    }
                    else {
                        Monitor.PulseAll(_syncRoot);
                        // This throw is caught by the catch below, so the caller sees both
                        // messages nested: the outer prefix, then this one with the module's error
                        // code.
                        throw new Exception("Read object UINT64 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }
                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new System.Exception("Read object UINT64 error. " + ex.ToString());

                }
            }

        }

        /// <summary>
        /// Get the UINT32 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>UINT32 value.</returns>
        public override UInt32 GetValueUint32(UInt16 index, byte subindex) {
            // Type code 0x03, 32 bit. After the reverse, ToUInt32 reads bytes 0 to 3, which are
            // the last four wire bytes.
            var cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    FvReadAndWriteMultipleRegisters0x17(0x00,
                                                         0x03,
                                                         index,
                                                         subindex,
                                                         ref cValue,
                                                         out cReadWriteObjectFunctionError);

                    if (cReadWriteObjectFunctionError == 0) {
                        if (BitConverter.IsLittleEndian) {
                            Array.Reverse(cValue);
                        }
                        Monitor.PulseAll(_syncRoot);
                        return BitConverter.ToUInt32(cValue, 0);
                    }
                    else {
                        Monitor.PulseAll(_syncRoot);
                        throw new Exception("Read object UINT32 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }
                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new System.Exception("Read object UINT32 error. " + ex.ToString());

                }
            }
        }

        /// <summary>
        /// Get the UINT16 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>UINT16 value.</returns>
        public override UInt16 GetValueUint16(UInt16 index, byte subindex) {
            // Type code 0x02, 16 bit. After the reverse, ToUInt16 reads the last two wire bytes.
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    FvReadAndWriteMultipleRegisters0x17(0x00,
                                                        0x02,
                                                        index,
                                                        subindex,
                                                        ref cValue,
                                                        out cReadWriteObjectFunctionError);

                    if (cReadWriteObjectFunctionError == 0) {
                        if (BitConverter.IsLittleEndian) {
                            Array.Reverse(cValue);
                        }
                        Monitor.PulseAll(_syncRoot);
                        return BitConverter.ToUInt16(cValue, 0);
                    }
                    else {
                        Monitor.PulseAll(_syncRoot);
                        throw new Exception("Read object UINT16 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }
                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new System.Exception("Read object UINT16 error. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Get the UINT8 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>UINT8 value.</returns>
        public override byte GetValueUint08(UInt16 index, byte subindex) {
            // Type code 0x01, 8 bit. No reverse is needed: the value is the last wire byte, index
            // 7.
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;

            lock (_syncRoot) {
                try {
                    FvReadAndWriteMultipleRegisters0x17(0x00,
                                                        0x01,
                                                        index,
                                                        subindex,
                                                        ref cValue,
                                                        out cReadWriteObjectFunctionError);

                    if (cReadWriteObjectFunctionError == 0) {
                        Monitor.PulseAll(_syncRoot);
                        return cValue[7];
                    }
                    else {
                        Monitor.PulseAll(_syncRoot);
                        throw new Exception("Read object UINT08 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }
                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new System.Exception("Read object UINT08 error. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Set the UINT8 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint08(UInt16 index, byte subindex, byte value) {
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    // Encodes the value as a 16-bit integer. After reversing all 8 bytes it ends
                    // up at index 7. Example: 0xAB gives AB 00 00 ... and then ... 00 AB.
                    BitConverter.GetBytes((Int16)(value)).CopyTo(cValue, 0);
                    if (BitConverter.IsLittleEndian) {
                        Array.Reverse(cValue);
                    }
                    // Function 0x01 writes. The response is only checked for the error code, and
                    // the echoed value is discarded.
                    FvReadAndWriteMultipleRegisters0x17(0x01,
                                                        0x01,
                                                        index,
                                                        subindex,
                                                        ref cValue,
                                                        out cReadWriteObjectFunctionError);
                    if (cReadWriteObjectFunctionError > 0) {
                        Monitor.PulseAll(_syncRoot);
                        throw new System.Exception("Write object UINT08 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }

                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new System.Exception("Write object UINT08 error. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Set the UINT16 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint16(UInt16 index, byte subindex, UInt16 value) {
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    // Bytes 0 and 1 get the value little-endian. The reverse moves them to 6 and 7
                    // in big-endian order. Example: 0x1234 gives 00 ... 12 34.
                    BitConverter.GetBytes(value).CopyTo(cValue, 0);
                    if (BitConverter.IsLittleEndian) {
                        Array.Reverse(cValue);
                    }
                    FvReadAndWriteMultipleRegisters0x17(0x01,
                                                        0x02,
                                                        index,
                                                        subindex,
                                                        ref cValue,
                                                        out cReadWriteObjectFunctionError);
                    if (cReadWriteObjectFunctionError > 0) {
                        Monitor.PulseAll(_syncRoot);
                        throw new System.Exception("Write object UINT16 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }

                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new System.Exception("Write object UINT16 error. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Set the UINT32 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint32(UInt16 index, byte subindex, UInt32 value) {
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    // The four value bytes end up at 4 to 7, big-endian, after the reverse.
                    BitConverter.GetBytes(value).CopyTo(cValue, 0);
                    if (BitConverter.IsLittleEndian) {
                        Array.Reverse(cValue);
                    }
                    FvReadAndWriteMultipleRegisters0x17(0x01,
                                                        0x03,
                                                        index,
                                                        subindex,
                                                        ref cValue,
                                                        out cReadWriteObjectFunctionError);
                    if (cReadWriteObjectFunctionError > 0) {
                        Monitor.PulseAll(_syncRoot);
                        throw new System.Exception("Write object UINT32 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }

                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new Exception("Write object UINT32 error. " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Set the UINT64 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint64(UInt16 index, byte subindex, UInt64 value) {
            byte[] cValue = new byte[8];
            byte cReadWriteObjectFunctionError = 0;
            lock (_syncRoot) {
                try {
                    // All 8 bytes are reversed into big-endian order, byte 0 most significant.
                    BitConverter.GetBytes(value).CopyTo(cValue, 0);
                    if (BitConverter.IsLittleEndian) {
                        Array.Reverse(cValue);
                    }
                    FvReadAndWriteMultipleRegisters0x17(0x01,
                                                        0x04,
                                                        index,
                                                        subindex,
                                                        ref cValue,
                                                        out cReadWriteObjectFunctionError);
                    if (cReadWriteObjectFunctionError > 0) {
                        Monitor.PulseAll(_syncRoot);
                        throw new System.Exception("Write object UINT64 error." + "Feedback of VAEM: " + "E" + cReadWriteObjectFunctionError.ToString());
                    }

                }
                catch (System.Exception ex) {
                    Monitor.PulseAll(_syncRoot);
                    throw new Exception("Write object UINT64 error. " + ex.ToString());
                }
            }
        }
    }


}
