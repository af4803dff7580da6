/*
 * Lists USB endpoint numbers 0 through 4, plus None set to 0xFFFF.
 */
using CL.Protocols;
using static CL.Communication.Link;

namespace CL.Usb
{
    public enum UsbEnpoint
    {
        EP0 = 0x00,
        EP1 = 0x01,
        EP2 = 0x02,
        EP3 = 0x03,
        EP4 = 0x04,
        None = 0xFFFF
    }
   }
