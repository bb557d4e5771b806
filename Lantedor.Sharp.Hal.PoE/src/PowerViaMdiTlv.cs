/*
 * Models the body of the IEEE 802.3 Power via MDI organizationally specific TLV and converts it to
 * and from bytes. The enums give each field's encoded value. CreatePdPowerViaMdiTlv fills a
 * PD-side instance with fixed flags plus the requested and allocated power, GetBytes packs it into
 * eight bytes, and TryParsePowerViaMdiTlv unpacks an eight-byte body. Tlv uses the first two to
 * build outgoing frames and reads only AllocatedPower from parsed ones.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Sharp.Hal
{
    internal enum PortClass
    {
        Pse                                 = 1,
        Pd                                  = 0
    };

    internal enum PoeSupported
    {
        Supported                           = 1,
        NotSupported                        = 0
    };

    internal enum PoeEnabled
    {
        Enabled                             = 1,
        Disabled                            = 0
    };

    internal enum PsePairsControl
    {
        PairSelectionCanBeControlled        = 1,
        PairSelectionCanNotBeControlled     = 0
    };

    internal enum PsePowerPair
    {
        SignalPair                          = 1,
        SparePair                           = 2
    };

    /// <summary>
    /// Encoded as the raw byte 2 of the body; each value is one above the class number.
    /// </summary>
    internal enum PsePortPowerClass
    {
        PowerClass0                         = 1,
        PowerClass1                         = 2,
        PowerClass2                         = 3,
        PowerClass3                         = 4,
        PowerClass4                         = 5
    };

    /// <summary>
    /// Written as bit 7 of byte 3; parsing maps a set bit to PowerType1.
    /// </summary>
    internal enum PowerType
    {
        PowerType1                          = 1,
        PowerType2                          = 0
    };

    /// <summary>
    /// Two-bit field in bits 4–5 of byte 3, used when the port class is PD.
    /// </summary>
    internal enum PdPowerSource
    {
        UnknownPower                        = 0,
        PsePower                            = 1,
        Reserved                            = 2,
        PseAndLocalPower                    = 3
    };

    /// <summary>
    /// Same bits 4–5 as PdPowerSource, used when the port class is PSE.
    /// </summary>
    internal enum PsePowerSource
    {
        UnknownPower                        = 0,
        PrimaryPower                        = 1,
        BackupPower                         = 2,
        Reserved                            = 3
    };

    /// <summary>
    /// Two-bit field in bits 0–1 of byte 3.
    /// </summary>
    internal enum PowerPriority
    {
        UnknownPriority                     = 0,
        CriticalPriority                    = 1,
        HighPriority                        = 2,
        LowPriority                         = 3
    };

    public class PowerViaMdiTlv
    {
        PortClass           m_portClass;
        PoeSupported        m_pseMdiPowerSupport;
        PoeEnabled          m_pseMdiPowerState;
        PsePairsControl     m_psePairsControlAbility;
        PsePowerPair        m_psePowerPair;
        PsePortPowerClass   m_powerClass;
        PowerType           m_powerType;
        PdPowerSource       m_pdPowerSource;
        PsePowerSource      m_psePowerSource;
        PowerPriority       m_powerPriority;
        /// <summary>
        /// Power values in 0.1 W units; GetBytes writes only their low 16 bits.
        /// </summary>
        UInt32              m_pdRequestedPowerValue;
        UInt32              m_pseAllocatedPowerValue;

        public UInt32 AllocatedPower
        {
            get { return m_pseAllocatedPowerValue; }
        }

        /// <summary>
        /// m_psePowerSource keeps its default UnknownPower, since GetBytes and Dump use it only for
        /// a PSE.
        /// </summary>
        public static PowerViaMdiTlv CreatePdPowerViaMdiTlv(UInt32 pdRequested, UInt32 pseAllocated)
        {
            var result = new PowerViaMdiTlv();

            result.m_portClass                  =   PortClass.Pd;
            result.m_pseMdiPowerSupport         =   PoeSupported.Supported;
            result.m_pseMdiPowerState           =   PoeEnabled.Enabled;
            result.m_psePairsControlAbility     =   PsePairsControl.PairSelectionCanNotBeControlled;
            result.m_psePowerPair               =   PsePowerPair.SignalPair;
            result.m_powerClass                 =   PsePortPowerClass.PowerClass4;
            result.m_powerType                  =   PowerType.PowerType2;
            result.m_pdPowerSource              =   PdPowerSource.PsePower;
            result.m_powerPriority              =   PowerPriority.HighPriority;
            result.m_pdRequestedPowerValue      =   pdRequested;
            result.m_pseAllocatedPowerValue     =   pseAllocated;

            return result;
        }

        /// <summary>
        /// Layout: byte 0 holds the port class, support, state and pairs-control flags in bits 0–3;
        /// bytes 1 and 2 hold the pair and class; byte 3 holds the type, source and priority; bytes
        /// 4–7 hold the requested and allocated power, big-endian. For a PD instance with 255
        /// requested: 06 01 05 52 00 FF followed by the allocated power.
        /// </summary>
        public IEnumerable<Byte> GetBytes()
        {
            var result = new List<Byte>();

            // Parsing the enum's ToString output yields its integer value; here PD 0 plus
            // Supported in bit 1 and Enabled in bit 2 gives 0x06.
            var v =  UInt32.Parse(((int)m_portClass).ToString());
                v |= (UInt32.Parse(((int)m_pseMdiPowerSupport).ToString()) << 1);
                v |= (UInt32.Parse(((int)m_pseMdiPowerState).ToString()) << 2);
                v |= (UInt32.Parse(((int)m_psePairsControlAbility).ToString()) << 3);
            result.Add((Byte)v);
            result.Add((Byte)m_psePowerPair);
            result.Add((Byte)m_powerClass);

            // Bit 6 is set for a PD and clear for a PSE; TryParsePowerViaMdiTlv rejects a body
            // whose bit 6 disagrees with its port class.
            v  = (UInt32)(m_portClass == PortClass.Pse ? 0 : 0x40);
            v |= UInt32.Parse(((int)m_powerType).ToString()) << 7;
            if (m_portClass == PortClass.Pse)
            {
                v |= Convert.ToUInt32((int)(m_psePowerSource)) << 4;
            }
            else
            {
                v |= Convert.ToUInt32((int)(m_pdPowerSource)) << 4;
            }
            // For the PD instance: 0x40 | 0 << 7 | 1 << 4 | 2 = 0x52.
            v |= Convert.ToUInt32(m_powerPriority);

            result.Add((Byte)v);

            result.Add((Byte)(m_pdRequestedPowerValue >> 8));
            result.Add((Byte)(m_pdRequestedPowerValue));
            result.Add((Byte)(m_pseAllocatedPowerValue >> 8));
            result.Add((Byte)(m_pseAllocatedPowerValue));

            return result;
        }

        /// <summary>
        /// Returns an instance whose AllocatedPower is 0 when the body is not eight bytes; when bit
        /// 6 of byte 3 contradicts the port class, it returns early with only bytes 0–2 decoded.
        /// E.g. byte 3 = 0x52 with a PD class passes, giving PsePower, PowerType2 and HighPriority.
        /// </summary>
        public static PowerViaMdiTlv TryParsePowerViaMdiTlv(Byte[] info)
        {
            var result = new PowerViaMdiTlv();

            if (info.Length != 8)
            {
                return result;
            }

            result.m_portClass                  = (PortClass)((info[0] & 0x01) == 1 ? 1 : 0);
            result.m_pseMdiPowerSupport         =  (PoeSupported)((info[0] & 0x02) == 0x002 ? 1 : 0);
            result.m_pseMdiPowerState           =  (PoeEnabled)((info[0] & 0x04) == 0x004 ? 1: 0);
            result.m_psePairsControlAbility     =  (PsePairsControl)((info[0] & 0x08) == 0x008 ? 1 : 0);
            // The raw bytes are cast without a range check, so values outside the enum are kept as
            // plain numbers.
            result.m_psePowerPair               =  (PsePowerPair)info[1];
            result.m_powerClass                 =  (PsePortPowerClass)info[2];
            if (result.m_portClass == PortClass.Pse)
            {
                if ((info[3] & 0x40) != 0)
                {
                    return result;
                }
                result.m_psePowerSource = (PsePowerSource)((info[3] & 0x30) >> 4);
            }
            else
            {
                if ((info[3] & 0x40) != 0x40)
                {
                    return result;
                }
                result.m_pdPowerSource  = (PdPowerSource)((info[3] & 0x30) >> 4);
            }
            result.m_powerType      = (PowerType)((info[3] & 0x80) == 0x80 ? 1 : 0);
            result.m_powerPriority  = (PowerPriority)(info[3] & 0x03);
            result.m_pdRequestedPowerValue  = (UInt32)info[4] << 8 | info[5];
            result.m_pseAllocatedPowerValue = (UInt32)info[6] << 8 | info[7];

            return result;
        }

        /// <summary>
        /// Shows the PSE or PD power source according to the port class, matching which one
        /// GetBytes encodes.
        /// </summary>
        public void Dump()
        {
            Console.WriteLine("Port Class. . . . . . . . . {0}", this.m_portClass);
            Console.WriteLine("MDI Power Support . . . . . {0}", this.m_pseMdiPowerSupport);
            Console.WriteLine("MDI Power State . . . . . . {0}", this.m_pseMdiPowerState);
            Console.WriteLine("Pairs Control Ability . . . {0}", this.m_psePairsControlAbility);
            Console.WriteLine("PSE Power Pair. . . . . . . {0}", this.m_psePowerPair);
            Console.WriteLine("Power Class . . . . . . . . {0}", this.m_powerClass);
            Console.WriteLine("Power Type. . . . . . . . . {0}", this.m_powerType);
            if (this.m_portClass == PortClass.Pse)
            {
                Console.WriteLine("PSE Power Source. . . . . . {0}", this.m_psePowerSource);
            }
            else
            {
                Console.WriteLine("PD Power Source . . . . . . {0}", this.m_pdPowerSource);
            }
            Console.WriteLine("Power Priority. . . . . . . {0}", this.m_powerPriority);
            Console.WriteLine("PD Requested Power. . . . . {0}", this.m_pdRequestedPowerValue);
            Console.WriteLine("PSE Allocated Power . . . . {0}", this.m_pseAllocatedPowerValue);
        }
    }
}
