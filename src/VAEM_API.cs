using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Zallevia
{
    /// <summary>
    /// Defaultklasse, in der die gemeinsamen Eigenschaften der verschiedenen Devices vereint werden.
    /// 
    /// </summary>
    public abstract class ObjectDevices
    {
        /// <summary>
        /// Liest Ventilblock gibt true zurück wenn das Device verbunden ist.
        /// </summary>
        public bool IsConnected;

        /// <summary>
        /// Read a value UINT64. Sendet ein ReadRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <returns>ULONG</returns>
        public abstract ulong GetValueUint64(UInt16 index, byte subindex);

        /// <summary>
        /// Read a value UINT32. Sendet ein ReadRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <returns>UINT</returns>
        public abstract UInt32 GetValueUint32(UInt16 index, byte subindex);

        /// <summary>
        /// Read a value UINT16. Sendet ein ReadRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <returns>USHORT</returns>
        public abstract UInt16 GetValueUint16(UInt16 index, byte subindex);

        /// <summary>
        /// Read a value UINT08. Sendet ein ReadRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <returns>BYTE</returns>
        public abstract byte GetValueUint08(UInt16 index, byte subindex);

        /// <summary>
        /// Write a value UINT64. Sendet ein WriteRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <param name="value">Objektwert</param>
        public abstract void SetValueUint64(UInt16 index, byte subindex, ulong value);

        /// <summary>
        /// Write a value UINT32. Sendet ein WriteRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <param name="value">Objektwert</param>
        public abstract void SetValueUint32(UInt16 index, byte subindex, uint value);

        /// <summary>
        /// Write a value UINT16. Sendet ein WriteRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <param name="value">Objektwert</param>
        public abstract void SetValueUint16(UInt16 index, byte subindex, ushort value);

        /// <summary>
        /// Write a value UINT08. Sendet ein WriteRequest-Telegramm.
        /// </summary>
        /// <param name="index">Objektindex im Ventilblock</param>
        /// <param name="subindex">Subindex</param>
        /// <param name="value">Objektwert</param>

        public abstract void SetValueUint08(UInt16 index, byte subindex, byte value);
    }

    public class VAEM_API
    {
        #region ConnectedValves
        public class ConnectValves
        {
            private VAEM_API parent;
                 
            /// <summary>
            /// Each setter is a read-modify-write: it reads the current byte from the device,
            /// changes one bit and writes the whole byte back, all under Device_RS232._syncRoot, so
            /// two callers setting different valves at the same time keep both changes. Valve n
            /// maps to bit n-1, so Valve5 uses mask 16.
            /// </summary>
            public bool Bit00_Valve1  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit00_V1) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit00_V1; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit00_V1;} } }
            public bool Bit01_Valve2  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit01_V2) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit01_V2; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit01_V2;} } }
            public bool Bit02_Valve3  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit02_V3) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit02_V3; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit02_V3;} } }
            public bool Bit03_Valve4  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit03_V4) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit03_V4; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit03_V4;} } }
            public bool Bit04_Valve5  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit04_V5) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit04_V5; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit04_V5;} } }
            public bool Bit05_Valve6  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit05_V6) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit05_V6; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit05_V6;} } }
            public bool Bit06_Valve7  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit06_V7) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit06_V7; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit06_V7;} } }
            public bool Bit07_Valve8  { get { return (ConnectedValves & Zallevia.ConnectedValves.Bit07_V8) != 0;} set { lock (Communication.Device_RS232._syncRoot) { if (value == true)ConnectedValves |= Zallevia.ConnectedValves.Bit07_V8; else ConnectedValves &= ~Zallevia.ConnectedValves.Bit07_V8;} } }

            private ConnectedValves _ConnectedValves;
            /// <summary>
            /// Schaltet die Ventile
            /// </summary>
            public ConnectedValves ConnectedValves
            {
                get
                {

                    // Every read goes to the device, so the field only ever holds the last value
                    // read or set; each Bit0x_ValveN getter therefore costs one full read
                    // telegram.
                    _ConnectedValves = (ConnectedValves)parent._objectDevice.GetValueUint08(0x13, 0x00);
                    return _ConnectedValves;
                }
                set
                {
                    _ConnectedValves = value; byte _value = (byte)_ConnectedValves;
                    // When not connected, the new value is only kept in the local field and
                    // nothing is sent; the next read of the property replaces that field with the
                    // device value again.
                    if (parent._objectDevice.IsConnected == true)
                    {
                        // The write is done under Device_RS232._syncRoot and waiters are woken
                        // with PulseAll afterwards, so this telegram is not interleaved with other
                        // traffic that locks the same object. The same lock is taken even when the
                        // device is a Modbus TCP device.
                        lock (Communication.Device_RS232._syncRoot) { parent._objectDevice.SetValueUint08(0x13, 0x00, _value); Monitor.PulseAll(Communication.Device_RS232._syncRoot); }
                    }
                }
            }

            /// <summary>
            /// Das Objekt ConnectValves stellt Methoden zum Schalten der Ventile zur Verfügung
            /// </summary>
            /// <param name="parent"></param>
            public ConnectValves(VAEM_API parent)
            {
                this.parent = parent;
            }
        }
        public volatile VAEM_API.ConnectValves ConnectedValves;
        #endregion

        #region ControlWordBits
        public class ControlWord
        {
            private VAEM_API parent;

            /// <summary>
            /// Like the valve bits, changing one control bit reads the whole 16-bit control word
            /// and writes it back under the same lock, so each bit change costs one read and one
            /// write plus the 10 ms wait.
            /// </summary>
            public bool Bit00_Start  { get { return (ControlWordBits & Zallevia.ControlWordBits.Bit00_Start) != 0;}  set { lock (Communication.Device_RS232._syncRoot) { if (value == true) ControlWordBits |= Zallevia.ControlWordBits.Bit00_Start; else ControlWordBits &= (~Zallevia.ControlWordBits.Bit00_Start);} } }
            /// <summary>
            /// The reserved control bits have setters that do nothing and no getter, so assigning
            /// them never reaches the device.
            /// </summary>
            public bool Bit01_Reserved { set {} }
            public bool Bit02_Stop  { get { return (ControlWordBits & Zallevia.ControlWordBits.Bit02_Stop) != 0;}  set { lock (Communication.Device_RS232._syncRoot) { if (value == true) ControlWordBits |= Zallevia.ControlWordBits.Bit02_Stop; else ControlWordBits &= (~Zallevia.ControlWordBits.Bit02_Stop);} } }
            public bool Bit03_Reset  { get { return (ControlWordBits & Zallevia.ControlWordBits.Bit03_Reset) != 0;}  set { lock (Communication.Device_RS232._syncRoot) { if (value == true) ControlWordBits |= Zallevia.ControlWordBits.Bit03_Reset; else ControlWordBits &= (~Zallevia.ControlWordBits.Bit03_Reset);} } }
            public bool Bit04_Reserved { set { } }
            public bool Bit05_Reserved { set { } }
            public bool Bit06_Reserved { set { } }
            public bool Bit07_Reserved { set { } }
            public bool Bit08_Reserved { set { } }
            public bool Bit09_Reserved { set { } }
            public bool Bit010_Reserved { set { } }
            public bool Bit011_Reserved { set { } }
            public bool Bit012_Reserved { set { } }
            public bool Bit013_Reserved { set { } }
            public bool Bit014_Reserved { set { } }
            public bool Bit015_Reserved { set { } }

            private ControlWordBits _ControlWordBits;
            public ControlWordBits ControlWordBits
            {
                get
                {
                    // Reads object 0x01 each time; the value is never served from the field.
                    _ControlWordBits = (ControlWordBits)parent._objectDevice.GetValueUint16(0x01, 0x00);
                    return _ControlWordBits;
                }
                set
                {

                    // When not connected, only the local field changes; no telegram is sent and
                    // the wait is skipped.
                    _ControlWordBits = value; UInt16 _value = (UInt16)_ControlWordBits;
                    if (parent._objectDevice.IsConnected == true)
                    {
                        lock (Communication.Device_RS232._syncRoot)
                        {
                            parent._objectDevice.SetValueUint16(0x01, 0x00, _value);
                            DateTime TimeOutDateTime = DateTime.Now.AddMilliseconds(10);
                            // Busy-waits about 10 ms while still holding the lock, so no other
                            // caller holding Device_RS232._syncRoot can send a telegram until the
                            // control word write has had that time; the wait burns a CPU core
                            // rather than sleeping.
                            while (DateTime.Now < TimeOutDateTime) { }
                            Monitor.PulseAll(Communication.Device_RS232._syncRoot);
                        }
                    }
                }
            }
            /// <summary>
            /// Steuert die  Bits im Steuerwort.
            /// </summary>
            /// <param name="parent"></param>
            public ControlWord(VAEM_API parent)
            {
                this.parent = parent;
            }
        }
        public volatile VAEM_API.ControlWord ControlWordBits;
        #endregion

        #region StatusWordBits
        public class StatusWord
        {
            private VAEM_API parent;
            /// <summary>
            /// Each bit getter reads the full status word again, so reading several bits gives
            /// values from different reads and they may not be consistent with each other. To test
            /// several bits at once, read StatusWordBits once and mask the result.
            /// </summary>
            public bool Bit00_Busy  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit00_Busy) != 0;}  }
            public bool Bit01_Reserved  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit01_Reserved) != 0;}  }
            public bool Bit02_Reserved  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit02_Reserved) != 0;}  }
            public bool Bit03_Fault  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit03_Fault) != 0;}  }
            public bool Bit04_Ready  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit04_Ready) != 0;}  }
            public bool Bit05_Reserved  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit05_Reserved) != 0;}  }
            public bool Bit06_OperationMode1  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit06_OperationMode1) != 0;}  }
            public bool Bit07_OperationMode2  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit07_OperationMode2) != 0;}  }
            /// <summary>
            /// Bits 8 to 15 of the status word map to valves 1 to 8, so valve n is bit n+7.
            /// </summary>
            public bool Bit08_ConnectedValve1  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit08_ConnectedValve1) != 0;}  }
            public bool Bit09_ConnectedValve2  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit09_ConnectedValve2) != 0;}  }
            public bool Bit10_ConnectedValve3  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit10_ConnectedValve3) != 0;}  }
            public bool Bit11_ConnectedValve4  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit11_ConnectedValve4) != 0;}  }
            public bool Bit12_ConnectedValve5  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit12_ConnectedValve5) != 0;}  }
            public bool Bit13_ConnectedValve6  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit13_ConnectedValve6) != 0;}  }
            public bool Bit14_ConnectedValve7  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit14_ConnectedValve7) != 0;}  }
            public bool Bit15_ConnectedValve8  { get { return (StatusWordBits & Zallevia.StatusWordBits.Bit15_ConnectedValve8) != 0;}  }

            private StatusWordBits _StatusWordBits;
            public StatusWordBits StatusWordBits
            {
                get
                {
                    // Read-only: object 0x02 has no setter here, and the value is fetched from the
                    // device on every access.
                    _StatusWordBits = (StatusWordBits)parent._objectDevice.GetValueUint16(0x02, 0x00);
                    return _StatusWordBits;
                }
            }

            /// <summary>
            /// Liest die Statusbits des Ventilblocks.
            /// </summary>
            /// <param name="parent"></param>
            public StatusWord(VAEM_API parent)
            {
                this.parent = parent;
            }
        }
        public volatile VAEM_API.StatusWord StatusWordBits;
        #endregion

        /// <summary>
        /// Gibt true zurück wenn der Ventilblock verbunden ist.
        /// </summary>
        public bool IsConnected
        {
            get { return _objectDevice.IsConnected; }
            // The setter ignores the value; the connection state comes only from the communication
            // device.
            set {  }
        }

       internal ObjectDevices _objectDevice;
      
       private void Connect(string Portname,int Baudrate,int DataBits,byte Parity,int StopBits)
       {
           // The check compares the exact type, so a class derived from Device_RS232 is rejected
           // even though the cast would work.
           if (_objectDevice.GetType() == typeof(Communication.Device_RS232))
           {
               Zallevia.Communication.Device_RS232 myDevice = (Communication.Device_RS232)_objectDevice;
               myDevice.RS232_Connect(Portname, Baudrate, DataBits, Parity,StopBits);
           }
           else
           {
               throw new Exception("Error. Not device with RS232 communication!");
           }
       }
        /// <summary>
        /// Connect to Device with Baudrate
        /// </summary>
        /// <param name=" Portname ">string, z.B: COM1</param>
        /// <param name=" Baudrate ">Baudrate</param>
        /// <returns></returns>
        public void Connect(string Portname, int Baudrate)
        {
            // Uses 8 data bits, parity 0 and 1 stop bit with the given baud rate.
            Connect(Portname, Baudrate, 8, 0, 1);
        }

       /// <summary>
       /// Connect to Device
       /// </summary>
       /// <param name=" Portname ">string, z.B: COM1</param>
       /// <returns></returns>
        public void Connect(string Portname)
        {
            // Uses 57600 baud, 8 data bits, parity 0 and 1 stop bit.
            Connect(Portname, 57600, 8, 0, 1);
        }

        /// <summary>
        /// Connect to Device via Modbus TCP communication.
        /// </summary>
        /// <param name=" Ip ">IP-Adresse vom Typ IPAddress</param>
        /// <param name=" Port "> Portnummer</param>
        /// <returns></returns>
        public void Connect(IPAddress Ip, int Port)
        {
            // The check compares the exact type, so a class derived from Device_ModbusTCP is
            // rejected; a VAEM_API built with the default constructor always uses RS232 and so
            // always throws here.
            if (_objectDevice.GetType() == typeof(Communication.Device_ModbusTCP))
            {
                Zallevia.Communication.Device_ModbusTCP myDevice = (Communication.Device_ModbusTCP)_objectDevice;
                myDevice.Connect(Ip, Port);
            }
            else
            {
                throw new Exception("Error. Not device with TCP communication!");
            }

        }

       

        /// <summary>
        /// Disconnect from Device
        /// </summary>
        public void Disconnect()
        {
            // Exact type checks again; any other ObjectDevices implementation throws, even one
            // that could disconnect itself.
            if (_objectDevice.GetType() == typeof(Communication.Device_ModbusTCP))
            {
                Zallevia.Communication.Device_ModbusTCP myDevice = (Communication.Device_ModbusTCP)_objectDevice;
                myDevice.Disconnect();
            }
            else if (_objectDevice.GetType() == typeof(Communication.Device_RS232))
            {
                Zallevia.Communication.Device_RS232 myDevice = (Communication.Device_RS232)_objectDevice;
                myDevice.Disconnect();
            }
            else
            {
                throw new Exception("Error. Not device with TCP communication or RS232 communication!");
            }

        }

        #region  Parameter Setzen

        /// <summary>
        ///  Parameters to close the valve
        /// </summary>
        /// <param name="ValveNumber">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// <param name="RatedVoltage">Nennspannung in mV im Bereich von 1000 .. 48000</param>
        public void SetRatedVoltage(byte ValveNumber, ushort RatedVoltage)
        {
            // Index 0x04 selects the parameter and ValveNumber is passed unchanged as the
            // subindex, so 9 addresses all valves. The range is not checked here; an out-of-range
            // value is sent to the device as it is.
            _objectDevice.SetValueUint16(0x04, ValveNumber, RatedVoltage);

        }

        /// <summary>
        /// Returns the parameter RatedVoltage valve
        /// </summary>
        /// <param name="ValveNumber">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        public UInt16 GetRatedVoltage(byte ValveNumber)
        {
            return _objectDevice.GetValueUint16(0x04, ValveNumber);
        }

        /// <summary>
        /// Parameter for current value of Inrush current to open the valve.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// <param name=" inrushCurrent "> Value of Inrush Current in mA </param>
        public void SetInrushCurrent(byte ValveNumber, ushort InrushCurrent)
        {
            // Object 0x05, with the valve number as the subindex and the value in mA as a 16-bit
            // word.
            _objectDevice.SetValueUint16(0x05, ValveNumber, InrushCurrent);
        }
        /// <summary>
        /// Returns the parameter InrushCurrent valve.
        /// </summary>
        /// <param name="ValveNumber">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        public UInt16 GetInrushCurrent(byte ValveNumber)
        {
            return _objectDevice.GetValueUint16(0x05, ValveNumber);
        }

        /// <summary>
        /// Parameter of valve to keep it open in mA.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// <param name=" holdingCurrent "> Value of  Holding Current in mA</param>
        public void SetHoldingCurrent(byte ValveNumber, ushort HoldingCurrent)
        {
            // Object 0x06, with the valve number as the subindex and the value in mA.
            _objectDevice.SetValueUint16(0x06, ValveNumber, HoldingCurrent);
        }
        /// <summary>
        /// Returns the parameter HoldingCurrent in mA.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        public UInt16 GetHoldingCurrent(byte ValveNumber)
        {
            return _objectDevice.GetValueUint16(0x06, ValveNumber);
        }

        /// <summary>
        /// Peaktime to excite the valve with Inush current in ms.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// <param name=" peaktime ">Time to excite the valve with inrush current in ms. </param>
        public void SetInrushTime(byte ValveNumber, UInt32 Peaktime)
        {
            // Object 0x08; times are 32-bit values in ms, unlike the 16-bit voltages and currents.
            _objectDevice.SetValueUint32(0x08, ValveNumber, Peaktime);
        }
        /// <summary>
        /// Returns the parameter InrushTime valve.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        public UInt32 GetInrushTime(byte ValveNumber)
        {
            return _objectDevice.GetValueUint32(0x08, ValveNumber);
        }

        /// <summary>
        /// Tau time of valve in ms
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        ///  <param name=" TauTime ">Tau Time of valve in ms - asymptotischer Strom/ I(Tau)</param>
        public void SetTau(byte ValveNumber, UInt32 TauTime)
        {
            // Object 0x2E, with the time in ms as a 32-bit value.
            _objectDevice.SetValueUint32(0x2E, ValveNumber, TauTime);
        }
        /// <summary>
        /// Returns the parameter Tau in ms.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        public UInt32 GetTau(byte ValveNumber)
        {
            return _objectDevice.GetValueUint32(0x2E, ValveNumber);
        }

        /// <summary>
        /// On Time of Valve in ms
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// <param name=" OnTime ">Actuation time of valve in ms</param>
        /// /// </summary>
        public void SetActuationTime( byte ValveNumber, UInt32 OnTime)
        {
            // Object 0x07, with the time in ms as a 32-bit value.
            _objectDevice.SetValueUint32(0x07, ValveNumber, OnTime);
        }
        /// <summary>
        /// Returns the parameter ActuationTime on Time in ms.
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        public UInt32 GetActuationTime(byte ValveNumber)
        {
            return _objectDevice.GetValueUint32(0x07, ValveNumber);
        }

       /// <summary>
        /// OperationMode
        /// <param name=" ModeNr ">0 = RegisterMode / 1 = AutomaoticMode </param>
        /// /// </summary>
        public void SetOperationMode(byte ModeNr)
        {
            // Mode is a single byte at object 0x09, subindex 0; values other than 0 and 1 are not
            // checked here.
            _objectDevice.SetValueUint08(0x09, 0x00, ModeNr);
        }
        /// <summary>
        /// Read the  Operationmode
        /// <returns> 0 = RegisterMode / 1 = AutomaoticMode </returns>
        /// </summary>
        public byte GetOperationMode()
        {
            return _objectDevice.GetValueUint08(0x09, 0x00);
        }

        /// <summary>
        /// Save Parameters as Flashdata in the device
        /// </summary>
        public void SaveFlash()
        {
            // Writes the constant 99999 to object 0x0B to start the save; the value itself is the
            // command and does not store any parameter.
            _objectDevice.SetValueUint32(0x0B, 0x00, 99999);
        }


        /// <summary>
        /// Load default values for all settings from flashdata
        /// </summary>
        public void LoadDefaults()
        {

            // Same constant 99999 as SaveFlash, but to object 0x0C, which restores the defaults.
            _objectDevice.SetValueUint32(0x0C, 0x00, 99999);
        }

        /// <summary>
        /// Delaytime valve 
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// </summary>
        public void SetDelayTime(byte ValveNumber, UInt32 StartDelayTime)
        {
            // Object 0x16, with the delay in ms as a 32-bit value and the valve number as the
            // subindex.
            _objectDevice.SetValueUint32(0x16, ValveNumber, StartDelayTime);
        }
        /// <summary>
        /// Read the DelayTime valve
        /// </summary>
        /// <param name=" ValveNumber ">1...8 = Nummer des Ventils  9 = alle Ventile</param>
        /// <returns> Time in ms when valve switches on after Controlbit or always in state ON </returns>
        public UInt32 GetDelayTime(byte ValveNumber)
        {
            return _objectDevice.GetValueUint32(0x16, ValveNumber);
        }

        #endregion

        /// <summary>
        /// Das Objekt VAEM_API stellt Methoden den VAEM_API-Ventilblock anzusprechen.
        /// </summary>
        public VAEM_API()
        {
            // The helper objects only hold a reference to this instance, so they can be created
            // before _objectDevice is set; any use before the last line here would fail.
            ControlWordBits = new ControlWord(this);
            StatusWordBits = new StatusWord(this);
            ConnectedValves = new ConnectValves(this);
            // The default constructor always makes an RS232 device, so only the serial Connect
            // overloads work with it.
            this._objectDevice = new Zallevia.Communication.Device_RS232();
        }

        /// <summary>
        /// Das Objekt VAEM_API stellt Methoden den VAEM_API-Ventilblock über das angegebene Communication Device anzusprechen.
        /// </summary>
        /// /// <param name=" objectDevice "> benutztes Communication Device"</param>
        public VAEM_API(ObjectDevices objectDevice)
        {
            ControlWordBits = new ControlWord(this);
            StatusWordBits = new StatusWord(this);
            ConnectedValves = new ConnectValves(this);
            // The device is stored as given; a null argument is not rejected and shows up only on
            // the first access.
            this._objectDevice = objectDevice;
        }
    }
}

namespace Zallevia.Communication
{
    /// <summary>
    /// Holds the MAC address and the connection settings of one device on the network.
    /// </summary>
    public class DeviceInNet    
    {
        public ulong MACaddress;
        /// <summary>
        /// Fields are in declared order with fixed-width types; the FW version parts are four
        /// separate 16-bit numbers.
        /// </summary>
        public struct StructOfConnectionInfo
        {
            /// <summary>
            /// The address is kept as a raw 32-bit value; its byte order is not set here.
            /// </summary>
            public UInt32 IPaddress;
            public UInt32 SubnetMask;
            public UInt32 Gateway;
            public UInt16 ModbusPort;
            public byte IPmodus;
            public byte Reserve;
            public UInt16 FWVersionMajor;
            public UInt16 FWVersionMinor;
            public UInt16 FWVersionPatch;
            public UInt16 FWVersionBuild;
        }

        public StructOfConnectionInfo ConnectionInfo;
    }
}
