/*
 * Wraps a command body in the pinpad's wire frame: SOH, the body length plus 2 as four ASCII
 * digits, STX, the body, the ETX byte, and an XOR checksum of the body alone. For example, a
 * 10-byte body gives the digits 0012 and an 18-byte frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Resto.Front.Api.SellaRel
{
    public static class Protocol88Packets
    {
        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte ETX = 0x04;

		public const byte ACK = 0x06;
		public const byte NAK = 0x15;

		public static byte CalCheckSum(byte[] _PacketData) {
            byte LRC = 0x00;
            for (int i = 0; i < _PacketData.Length; i++) {
                LRC ^= _PacketData[i];
            }

            return LRC;
        }

		public static byte[] FrameMessage(byte[] message) {
			List<byte> length = Encoding.ASCII.GetBytes((message.Length + 2).ToString("0000")).ToList();
			byte checksum = CalCheckSum(message);

			List<byte> buffer = new List<byte> { SOH };
			buffer.AddRange(length);
			buffer.Add(STX);
			buffer.AddRange(message);
			buffer.Add(ETX);
			buffer.Add(checksum);

			return buffer.ToArray();
		}
	}
}
