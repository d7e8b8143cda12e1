/*
 * Talks to a VAEM-API module over a serial port using text commands: reads send
 * "RUxx:I<index>S<subindex>" and writes send "WUxx:I<index>S<subindex>V<value>", each ended by a
 * carriage return. Every request holds the static _syncRoot lock and then polls the port until the
 * collected reply contains the prompt "\n\r>". If 2000 ms pass first, the port is closed and an
 * exception is thrown. Reads parse the decimal text after the last "V" in the reply, and writes
 * succeed when the reply contains "E0". RS232_Connect has to open the port before any get or set
 * call can succeed.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Zallevia.Communication{
    /// <summary>
    /// IsConnected, inherited from ObjectDevices, is set by RS232_Connect and cleared by
    /// Disconnect. Any request that times out also clears it, because it calls Disconnect.
    /// </summary>
    public class Device_RS232 : ObjectDevices {
        /// <summary>
        /// Initialze the serial port object.
        /// </summary>
        public Device_RS232() {
            // A new SerialPort keeps its defaults for every setting that RS232_Connect does not
            // assign, including parity and stop bits when their codes match no case.
            this.RS232 = new SerialPort();
        }

        /// <summary>
        /// Because the field is internal, other code in the assembly can use the port directly.
        /// Such use does not take _syncRoot, so it is not serialized with the get and set methods.
        /// </summary>
        internal SerialPort RS232;

        /// <summary>
        /// Connect to the VAEM-API device on the specified serial interface.
        /// </summary>
        /// <param name="Portname">Name of the serial port.</param>
        /// <param name="Baudrate">Baud rate.</param>
        /// <param name="DataBits">Data bits.</param>
        /// <param name="Parity">It should be 0 for "None", 1 for "Odd" and 2 for "Even".</param>
        /// <param name="StopBits">It should be 1 for "One", 2 for "Two" and 3 for "OnePointFive".</param>
        public void RS232_Connect(string Portname, int Baudrate, int DataBits, byte Parity, int StopBits) {
            try {
                // The port is closed first because SerialPort accepts a new PortName only while
                // closed. This also lets a second call switch port or settings on the same object.
                RS232.Close();
                RS232.PortName = Portname;
                RS232.BaudRate = Baudrate;
                RS232.DataBits = DataBits;
                // The get and set methods use the write timeout for their Write calls. They read
                // with ReadExisting, which returns at once, so the read timeout does not bound
                // them; the 2000 ms deadline in each method does.
                RS232.WriteTimeout = 1000;
                RS232.ReadTimeout = 1000;
				
				// A Parity code other than 0, 1 or 2 matches no case and leaves the port's current
				// parity, which is None on a new SerialPort.
				switch (Parity) {
					case 0:RS232.Parity = global::System.IO.Ports.Parity.None;break;
					case 1:RS232.Parity = global::System.IO.Ports.Parity.Odd;break;
					case 2:RS232.Parity = global::System.IO.Ports.Parity.Even;break;
				}
				
				// Code 3 maps to OnePointFive and code 2 to Two. Any other code, including 0,
				// leaves the current stop bits, which are One on a new SerialPort.
				switch (StopBits) {
					case 1: RS232.StopBits = global::System.IO.Ports.StopBits.One;break;
					case 3: RS232.StopBits = global::System.IO.Ports.StopBits.OnePointFive;break;
					case 2: RS232.StopBits = global::System.IO.Ports.StopBits.Two;break;
				}
				
                RS232.Open();
                // Set only after Open succeeds. A failure, after which the port is closed, clears
                // it and is rethrown with the serial connect message.
                IsConnected = true;
            }
            catch(Exception e) {
                IsConnected = false;
                // Only the inner message is kept in the new exception; its type and stack trace
                // are not.
                throw new Exception("Failed to connect via RS232. " + e.Message);
            }
        }

        /// <summary>
        /// Terminate the connection to the VAEM-API module.
        /// </summary>
        public void Disconnect() {
            // Every request that times out calls this while it still holds _syncRoot, after which
            // the port stays closed until RS232_Connect runs again.
            RS232.Close();
            IsConnected = false;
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
        /// <returns>Object value.</returns>
        public override UInt64 GetValueUint64(UInt16 index, byte subindex) {
            // RecData collects all text read after the command is sent. Both the prompt search and
            // the "V" search run over the whole of it.
            string RecData = "";
            string SubData = "";
            int iPosValueStart = 0;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // Index and subindex are written as decimal text. For index 300 and subindex 2 the
                // command is "RU64:I300S2", and the carriage return (0x0D) follows in a separate
                // Write.
                RS232.Write("RU64:" + "I" + index + "S" + subindex);
                RS232.Write(new byte[] { 0xD }, 0, 1);

                // The deadline starts after the command has been written, so time spent blocked in
                // Write is not counted against it.
                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                // The loop polls without sleeping, and ReadExisting may return nothing. The prompt
                // is searched in the accumulated text, so a prompt split across two chunks is
                // still found.
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    // The deadline is checked after each search, so a prompt that arrives after
                    // 2000 ms still ends in a timeout. The lock is released as the exception
                    // leaves the lock block.
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of read value UINT64. The communication is disconnected!");
                    }
                }

                // The value starts after the last "V". For the reply "V1234\n\r>", iPosValueStart
                // is 0 and iPosReady is 5, so Substring(1, 4) yields "1234". If "V" lies after the
                // prompt, the rest of the text is used. If there is no "V" (-1), the whole text
                // before the prompt is parsed.
                iPosValueStart = RecData.LastIndexOf("V");
                try {
                    string strTemp;
                    if (iPosReady < iPosValueStart) strTemp = RecData.Substring(iPosValueStart + 1, RecData.Length - iPosValueStart - 1);
                    else strTemp = RecData.Substring(iPosValueStart + 1, iPosReady - iPosValueStart - 1);
                    Monitor.PulseAll(_syncRoot);
                    // Convert.ToUInt64 parses decimal text. Text with a minus sign, a value above
                    // UInt64.MaxValue or non-numeric text throws and is caught below.
                    return Convert.ToUInt64(strTemp);
                }
                catch {
                    // A parse failure leaves the port open and IsConnected unchanged, unlike a
                    // timeout. The message carries the full reply text.
                    throw new Exception("Read object UINT64 error." + "Feedback of VAEM: " + RecData);
                }
            }
        }

        /// <summary>
        /// Get the UINT32 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>Object value.</returns>
        public override UInt32 GetValueUint32(UInt16 index, byte subindex) {
            string RecData = "";
            string SubData = "";
            int iPosValueStart = 0;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // The exchange is the same as in GetValueUint64 but with the RU32 command. Only
                // the conversion differs, so a reply above 4294967295 is reported as a read error.
                RS232.Write("RU32:" + "I" + index + "S" + subindex);
                RS232.Write(new byte[] { 0xD }, 0, 1);

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of read value UINT32. The communication is disconnected!");
                    }
                }

                iPosValueStart = RecData.LastIndexOf("V");
                try {
                    string strTemp;
                    if (iPosReady < iPosValueStart) strTemp = RecData.Substring(iPosValueStart + 1, RecData.Length - iPosValueStart - 1);
                    else strTemp = RecData.Substring(iPosValueStart + 1, iPosReady - iPosValueStart - 1);
                    Monitor.PulseAll(_syncRoot);
                    return Convert.ToUInt32(strTemp);
                }
                catch {
                    throw new  Exception("Read object UINT32 error." + "Feedback of VAEM: " + RecData);
                }
            }
        }

        /// <summary>
        /// Get the UINT16 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>Object value.</returns>
        public override UInt16 GetValueUint16(UInt16 index, byte subindex) {
            string RecData = "";
            string SubData = "";
            int iPosValueStart = 0;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // The exchange is the same as in GetValueUint64 but with the RU16 command. A reply
                // above 65535 overflows the conversion and is reported as a read error.
                RS232.Write("RU16:" + "I" + index + "S" + subindex);
                RS232.Write(new byte[] { 0xD }, 0, 1);

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of read value UINT16. The communication is disconnected!");
                    }
                }

                iPosValueStart = RecData.LastIndexOf("V");
                try {
                    string strTemp;
                    if (iPosReady < iPosValueStart) strTemp = RecData.Substring(iPosValueStart + 1, RecData.Length - iPosValueStart - 1);
                    else strTemp = RecData.Substring(iPosValueStart + 1, iPosReady - iPosValueStart - 1);
                    Monitor.PulseAll(_syncRoot);
                    return Convert.ToUInt16(strTemp);
                }
                catch {
                    throw new Exception ("Read object UINT16 error." + "Feedback of VAEM: " + RecData);
                }
            }
        }

        /// <summary>
        /// Get the UINT8 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <returns>Object value.</returns>
        public override byte GetValueUint08(UInt16 index, byte subindex) {
            string RecData = "";
            string SubData = "";
            int iPosValueStart = 0;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                RS232.Write("RU08:" + "I" + index + "S" + subindex);
                RS232.Write(new byte[] { 0xD }, 0, 1);

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of read value UINT08. The communication is disconnected!");
                    }
                }

                iPosValueStart = RecData.LastIndexOf("V");
                try {
                    string strTemp;
                    if (iPosReady < iPosValueStart) strTemp = RecData.Substring(iPosValueStart + 1, RecData.Length - iPosValueStart - 1);
                    else strTemp = RecData.Substring(iPosValueStart + 1, iPosReady - iPosValueStart - 1);
                    Monitor.PulseAll(_syncRoot);
                    // Convert.ToByte accepts only 0 to 255. For example, the reply "V300"
                    // overflows and is reported as the read error below.
                    return Convert.ToByte(strTemp);
                }
                catch {
                    throw new Exception("Read object UINT08 error." + "Feedback of VAEM: " + RecData);
                }
            }
        }

        /// <summary>
        /// Set the UINT8 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint08(UInt16 index, byte subindex, byte value) {
            string RecData = "";
            string SubData = "";
            int iPosErrorStart = -1;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // The command and its carriage return go out in a single Write. For index 300,
                // subindex 2 and value 200 the text is "WU08:I300S2V200\r".
                RS232.Write("WU08:" + "I" + index.ToString() + "S" + subindex.ToString() + "V" + value.ToString() + "\r");

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of write value UINT08. The communication is disconnected!");
                    }
                }
                
                // Success depends only on an "E0" somewhere in the collected reply. Without it,
                // the reply text is thrown while the port stays open and PulseAll is skipped.
                iPosErrorStart = RecData.LastIndexOf("E0");
                if (iPosErrorStart < 0) {
                    throw new Exception ("Write object UINT08 error." + "Feedback of VAEM: " + RecData);
                }
                Monitor.PulseAll(_syncRoot);
            }
        }

        /// <summary>
        /// Set the UINT16 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint16(UInt16 index, byte subindex, UInt16 value) {
            string RecData = "";
            string SubData = "";
            int iPosErrorStart = -1;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // The exchange is the same as in SetValueUint08 but with the WU16 command. The
                // value is sent as unsigned decimal text, up to "65535".
                RS232.Write("WU16:" + "I" + index.ToString() + "S" + subindex.ToString() + "V" + value.ToString() + "\r");

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of write value UINT16. The communication is disconnected!");
                    }
                }
                
                iPosErrorStart = RecData.LastIndexOf("E0");
                if (iPosErrorStart < 0) {
                    throw new Exception("Write object UINT16 error." + "Feedback of VAEM: " + RecData);
                }
                Monitor.PulseAll(_syncRoot);
            }
        }

        /// <summary>
        /// Set the UINT32 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint32(UInt16 index, byte subindex, UInt32 value) {
            string RecData = "";
            string SubData = "";
            int iPosErrorStart = -1;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // The exchange is the same as in SetValueUint08 but with the WU32 command, and the
                // value can take up to ten decimal digits.
                RS232.Write("WU32:" + "I" + index.ToString() + "S" + subindex.ToString() + "V" + value.ToString() + "\r");

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of write value UINT32. The communication is disconnected!");
                    }
                }
                
                iPosErrorStart = RecData.LastIndexOf("E0");
                if (iPosErrorStart < 0) {
                    throw new Exception("Write object UINT32 error." + "Feedback of VAEM: " + RecData);
                }
                Monitor.PulseAll(_syncRoot);
            }
        }

        /// <summary>
        /// Set the UINT64 value of VAEM-API object.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subindex">Object subindex.</param>
        /// <param name="value">Value of object to be set.</param>
        public override void SetValueUint64(UInt16 index, byte subindex, UInt64 value) {
            string RecData = "";
            string SubData = "";
            int iPosErrorStart = -1;
            int iPosReady = RecData.LastIndexOf(">");
            lock (_syncRoot) {
                // The exchange is the same as in SetValueUint08 but with the WU64 command.
                // UInt64.MaxValue is sent as the twenty digits "18446744073709551615".
                RS232.Write("WU64:" + "I" + index.ToString() +  "S" + subindex.ToString() + "V" + value.ToString() + "\r");

                DateTime oDateTime = System.DateTime.Now.AddMilliseconds(2000);
                while (iPosReady < 0) {
                    SubData = RS232.ReadExisting();
                    RecData += SubData;
                    iPosReady = RecData.LastIndexOf("\n\r>");
                    if (System.DateTime.Now > oDateTime) {
                        this.Disconnect();
                        throw new Exception("Time out of write value UINT64. The communication is disconnected!");
                    }
                }
                
                iPosErrorStart = RecData.LastIndexOf("E0");
                if (iPosErrorStart < 0) {
                    throw new Exception("Write object UINT64 error.Feedback of VAEM: " + RecData);
                }
                Monitor.PulseAll(_syncRoot);
            }
        }

    }
}
