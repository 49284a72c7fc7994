// Stand-in for the Master-K PLC: there is no PLC and no serial hardware here, so this program
// takes the PLC's place on the far end of a serial line (one end of a socat pseudo-terminal pair)
// and answers MasterK's frames from its own P area. `PlcStandIn PORT` serves PORT until it closes.
namespace PlcStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text;

    public class Plc
    {
        /// <summary>
        /// P area: 16-bit words P000 to P03F, all 0 at start
        /// </summary>
        public readonly ushort[] P = new ushort[0x40];

        public static void Main(string[] args)
        {
            var port = new SerialPort(args[0]);
            port.Open();
            Console.WriteLine("PLC stand-in on " + args[0]);
            new Plc().Serve(port);
        }

        /// <summary>
        /// Reads requests (ENQ text EOT) and writes each reply, until the port closes.
        /// </summary>
        public void Serve(SerialPort port)
        {
            var text = new StringBuilder();
            try
            {
                while (true)
                {
                    int ch = port.ReadByte();
                    if (ch == 0x05)
                        text.Clear();
                    else if (ch == 0x04)
                    {
                        var reply = Encoding.ASCII.GetBytes(this.Answer(text.ToString()));
                        port.Write(reply, 0, reply.Length);
                    }
                    else
                        text.Append((char)ch);
                }
            }
            catch (Exception)
            {
                // the port was closed
            }
        }

        /// <summary>
        /// The reply to one request text: ACK reply ETX, or NAK station command type code ETX for
        /// a frame that is not an RSB read of %PW words or a WSS write of %PX bits.
        /// </summary>
        public string Answer(string text)
        {
            try
            {
                string head = text.Substring(0, 5);
                if (head.Substring(2) == "RSB")
                {
                    int len = Hex(text, 5, 2);
                    int word = Address(text.Substring(7, len), "%PW", 3);
                    int count = Hex(text, 7 + len, 2);
                    if (text.Length != 9 + len || word + count > this.P.Length)
                        throw new FormatException();
                    var data = new StringBuilder();
                    for (int i = word; i < word + count; i++)
                        data.Append(this.P[i].ToString("X4"));
                    return "\x06" + head + "01" + (count * 2).ToString("X2") + data + "\x03";
                }
                if (head.Substring(2) == "WSS")
                {
                    // every block is checked before any bit is written
                    var bits = new List<int[]>();
                    int pos = 7;
                    for (int block = Hex(text, 5, 2); block > 0; block--)
                    {
                        int len = Hex(text, pos, 2);
                        int bit = Address(text.Substring(pos + 2, len), "%PX", 4);
                        int value = Hex(text, pos + 2 + len, 2);
                        if (bit >> 4 >= this.P.Length || value > 1)
                            throw new FormatException();
                        bits.Add(new[] { bit, value });
                        pos += 4 + len;
                    }
                    if (pos != text.Length)
                        throw new FormatException();
                    foreach (var b in bits)
                    {
                        if (b[1] == 1)
                            this.P[b[0] >> 4] |= (ushort)(1 << (b[0] & 0xF));
                        else
                            this.P[b[0] >> 4] &= (ushort)~(1 << (b[0] & 0xF));
                    }
                    return "\x06" + head + "\x03";
                }
            }
            catch (Exception)
            {
                // falls through to the NAK below
            }
            return "\x15" + text.PadRight(5).Substring(0, 5) + "0001" + "\x03";
        }

        private static int Hex(string text, int start, int length)
        {
            return Convert.ToInt32(text.Substring(start, length), 16);
        }

        /// <summary>
        /// The number in a device name such as %PW004 (word 4) or %PX0045 (word 4, bit 5)
        /// </summary>
        private static int Address(string name, string prefix, int digits)
        {
            if (!name.StartsWith(prefix) || name.Length != prefix.Length + digits)
                throw new FormatException();
            return Hex(name, prefix.Length, digits);
        }
    }
}
