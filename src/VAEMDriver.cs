/*
 * Names the bits of the VAEM control word, the status word and a valve-selection byte as flag
 * enums, so values can be combined with | and tested with & or HasFlag.
 */
using System;
using Zallevia.Communication;

namespace Zallevia {
    /// <summary>
    /// Only bits 0 to 15 are named. Start, Stop and Reset are bits 0, 2 and 3, so Start | Reset is
    /// 0x09.
    /// </summary>
    [Flags] // Used to mark bit operation
    public enum ControlWordBits : uint {
        Bit00_Start    = 0x00000001,
        Bit01_Reserved = 0x00000002,
        Bit02_Stop     = 0x00000004,
        Bit03_Reset    = 0x00000008,
        Bit04_Reserved = 0x00000010,
        Bit05_Reserved = 0x00000020,
        Bit06_Reserved = 0x00000040,
        Bit07_Reserved = 0x00000080,
        Bit08_Reserved = 0x00000100,
        Bit09_Reserved = 0x00000200,
        Bit10_Reserved = 0x00000400,
        Bit11_Reserved = 0x00000800,
        Bit12_Reserved = 0x00001000,
        Bit13_Reserved = 0x00002000,
        Bit14_Reserved = 0x00004000,
        Bit15_Reserved = 0x00008000

    }

    [Flags] // Used to mark bit operation
    public enum StatusWordBits : uint {
        Bit00_Busy                = 0x00000001,
        Bit01_Reserved            = 0x00000002,
        Bit02_Reserved            = 0x00000004,
        Bit03_Fault               = 0x00000008,
        Bit04_Ready               = 0x00000010,
        Bit05_Reserved            = 0x00000020,
        Bit06_OperationMode1      = 0x00000040,
        Bit07_OperationMode2      = 0x00000080,
        /// <summary>
        /// Bits 8 to 15 mark valves 1 to 8 in the same order as ConnectedValves. For example,
        /// status 0x0310 is Ready plus valves 1 and 2, and (byte)(0x0310 &gt;&gt; 8) gives 0x03,
        /// which is Bit00_V1 | Bit01_V2.
        /// </summary>
        Bit08_ConnectedValve1     = 0x00000100,
        Bit09_ConnectedValve2     = 0x00000200,
        Bit10_ConnectedValve3     = 0x00000400,
        Bit11_ConnectedValve4     = 0x00000800,
        Bit12_ConnectedValve5     = 0x00001000,
        Bit13_ConnectedValve6     = 0x00002000,
        Bit14_ConnectedValve7     = 0x00004000,
        Bit15_ConnectedValve8     = 0x00008000

    }

    [Flags]
    public enum ConnectedValves : byte {
        Bit00_V1 = 0x01,
        Bit01_V2 = 0x02,
        Bit02_V3 = 0x04,
        Bit03_V4 = 0x08,
        Bit04_V5 = 0x10,
        Bit05_V6 = 0x20,
        Bit06_V7 = 0x40,
        Bit07_V8 = 0x80
    }
}
