/*
 * Tests MasterK against the Plc from PlcStandIn over a socat pair of pseudo-terminals. PlcLine
 * serves one end on a background thread, and MasterK opens the other end. Tests then set P words
 * and check what MasterK reads, or check the bits that its writes set. Tests without a PlcLine
 * cover frame parsing, events and MakeHTML on a MasterK that has not been initialised. WaitFor
 * comes from StateMachineTests through the using static.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using melriDor;
using PlcStandIn;
using Xunit;
using static Tests.StateMachineTests;

namespace Tests
{
    /// <summary>
    /// A socat pair of pseudo-terminals: the PLC stand-in serves one end, MasterK opens the other.
    /// </summary>
    sealed class PlcLine : IDisposable
    {
        public readonly Plc Plc = new Plc();
        public readonly string Port;
        /// <summary>
        /// A fresh temp directory per line keeps the two pty links of different tests apart;
        /// Dispose deletes it recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly Process socat;
        readonly SerialPort far;
        MasterK connected;

        public PlcLine()
        {
            this.Port = Path.Combine(this.dir, "plc");
            var dev = Path.Combine(this.dir, "dev");
            // raw,echo=0 on both ptys passes bytes unchanged and keeps frames from being echoed
            // back; link= names the symlink each pty gets.
            this.socat = Process.Start("socat", $"pty,raw,echo=0,link={this.Port} pty,raw,echo=0,link={dev}");
            // socat creates the links after it starts, so opening them at once could fail; WaitFor
            // allows up to 5 s.
            WaitFor(() => File.Exists(this.Port) && File.Exists(dev));
            this.far = new SerialPort(dev);
            this.far.Open();
            // IsBackground keeps a Serve blocked in ReadByte from holding the process open;
            // closing far in Dispose ends it through Serve's catch.
            new Thread(() => this.Plc.Serve(this.far)) { IsBackground = true }.Start();
        }

        public MasterK Connect(MasterK plc = null)
        {
            // The MasterK is kept so Dispose can release it, and a subclass such as
            // CountingMasterK can be passed in.
            this.connected = plc ?? new MasterK();
            Assert.True(this.connected.Init(this.Port));
            return this.connected;
        }

        public void Dispose()
        {
            // The MasterK is released first, then the served end, then socat, whose exit is
            // awaited before its directory is deleted.
            this.connected?.Dispose();
            this.connected?.Close();
            this.far.Close();
            this.socat.Kill();
            this.socat.WaitForExit();
            Directory.Delete(this.dir, true);
        }
    }

    public class MasterKTests
    {
        static byte[] Frame(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static string State(params int[] on)
        {
            // State(0, 9, 16) gives 64 '0' characters with positions 0, 9 and 16 set to '1', the
            // form GetInputState returns.
            var pins = new string('0', 64).ToCharArray();
            foreach (var i in on) pins[i] = '1';
            return new string(pins);
        }

        static string Bits(bool[] pins)
        {
            return string.Concat(pins.Select(b => b ? '1' : '0'));
        }

        /// <summary>
        /// Counting UserMonitorCode calls lets a test see that the monitor loop runs it on its own.
        /// </summary>
        class CountingMasterK : MasterK
        {
            public int UserRuns;
            public override void UserMonitorCode()
            {
                this.UserRuns++;
            }
        }

        [Fact]
        public void InitOpensTheLineAndCloseClosesIt()
        {
            using (var line = new PlcLine())
            {
                var plc = line.Connect();
                Assert.True(plc.IsInit);
                Assert.True(plc.IsOpen());
                Assert.Equal(line.Port, plc.PortName);
                plc.Close();
                Assert.False(plc.IsOpen());
                Assert.False(plc.IsInit);
            }

            // A device path that does not exist: Init must fail, and its error must be raised
            // through Message exactly once.
            var missing = new MasterK();
            var errors = new List<string>();
            missing.Message += (s, e) => { if (e.IsError) errors.Add(e.Message); };
            Assert.False(missing.Init("/nonexistent/tty"));
            Assert.False(missing.IsInit);
            Assert.NotEqual("", missing.GetErrorMessage());
            Assert.Equal(new[] { missing.GetErrorMessage() }, errors);
        }

        [Fact]
        public void ReadRelayPortSetsThePinsAndReportsEachChangeOnce()
        {
            using (var line = new PlcLine())
            {
                var plc = line.Connect();
                var changes = new List<string>();
                plc.IOValueChanged += (s, e) => changes.Add($"{e.Direction}{e.ArrIDX}:{e.OldValue}>{e.NewValue}");
                // Pin 16n+b is bit b of word n: 0x0009 in P[0] gives INPUT0 and INPUT3, 0x8000 in
                // P[1] gives INPUT31, P[4] bit 1 gives OUTPUT1 and P[5] bit 0 gives OUTPUT16.
                line.Plc.P[0] = 0x0009;
                line.Plc.P[1] = 0x8000;
                // P[2] appears in Data below, but the expected events hold no pin for it.
                line.Plc.P[2] = 0xFFFF;
                line.Plc.P[4] = 0x0002;
                line.Plc.P[5] = 0x0001;

                Assert.True(plc.Read_RelayPort());
                Assert.Equal(new[] { "INPUT0:False>True", "INPUT3:False>True", "INPUT31:False>True", "OUTPUT1:False>True", "OUTPUT16:False>True" }, changes);
                // Data is words P000 to P007 in order, four hex digits each.
                Assert.Equal("00098000FFFF0000000200010000" + "0000", plc.LastRecvMessage.Data);
                Assert.True(plc.isValid);

                // With only bit 0 left in P[0], INPUT3 is the sole change, so pins that stay the
                // same raise nothing.
                changes.Clear();
                line.Plc.P[0] = 0x0001;
                Assert.True(plc.Read_RelayPort());
                Assert.Equal(new[] { "INPUT3:True>False" }, changes);
            }
        }

        [Fact]
        public void RunMonitorPollsByItselfUntilStopMonitorOrDispose()
        {
            using (var line = new PlcLine())
            {
                var plc = (CountingMasterK)line.Connect(new CountingMasterK());
                // P[0] = 0x0020 is bit 5, so INPUT(5) turns true only once the monitor has polled
                // by itself.
                plc.RunMonitor(20);
                line.Plc.P[0] = 0x0020;
                WaitFor(() => plc.INPUT(5) && plc.UserRuns > 1);

                // Stopping takes effect asynchronously, hence the wait; Dispose must end a running
                // monitor the same way.
                plc.StopMonitor();
                WaitFor(() => !plc.isRunMonitor);
                plc.RunMonitor(20);
                Assert.True(plc.isRunMonitor);
                plc.Dispose();
                WaitFor(() => !plc.isRunMonitor);
            }
        }

        [Fact]
        public void SetOutputSwitchesTheStandInBitAndSetToggleFlipsThePolledState()
        {
            using (var line = new PlcLine())
            {
                var plc = line.Connect();
                // Output n is bit n%16 of P[4 + n/16]: output 2 gives 0x0004 in P[4], and output
                // 20 gives bit 4 of P[5], which is 0x0010.
                Assert.True(plc.SetOutput(2, true));
                Assert.True(plc.SetOutput(20, true));
                Assert.Equal(0x0004, line.Plc.P[4]);
                Assert.Equal(0x0010, line.Plc.P[5]);
                // SetOutput changes the PLC only; the local state follows on the next
                // Read_RelayPort.
                Assert.False(plc.OUTPUT(2));
                plc.Read_RelayPort();
                Assert.True(plc.OUTPUT(2));
                // SetToggle flips the polled state, true here, so bit 2 is written off.
                Assert.True(plc.SetToggle(2));
                Assert.Equal(0, line.Plc.P[4]);

                // With a third argument the bit is set and later cleared again without another
                // call.
                Assert.True(plc.SetOutput(3, true, 300));
                Assert.Equal(0x0008, line.Plc.P[4]);
                WaitFor(() => line.Plc.P[4] == 0);

                var errors = new List<string>();
                plc.Message += (s, e) => { if (e.IsError) errors.Add(e.Message); };
                // Timed writes repeated while the monitor polls every cycle must raise no error
                // messages.
                plc.RunMonitor(1);
                for (int i = 0; i < 5; i++)
                {
                    Assert.True(plc.SetOutput(3, true, 20));
                    WaitFor(() => line.Plc.P[4] == 0);
                }
                plc.StopMonitor();
                Assert.Empty(errors);

                // Pins run 0 to 63: index 64 returns false with this message, and SetToggle(-1)
                // throws a plain Exception.
                Assert.False(plc.SetOutput(64, true));
                Assert.Equal("SetOutput:ArrIndex Error = 64", plc.GetErrorMessage());
                Assert.Throws<Exception>(() => plc.SetToggle(-1));
            }

            // A MasterK without Init refuses both writes.
            var idle = new MasterK();
            Assert.False(idle.SetOutput(0, true));
            Assert.False(idle.SetToggle(0));
        }

        [Fact]
        public void StateReadersAgreeWithThePolledStandIn()
        {
            using (var line = new PlcLine())
            {
                var plc = line.Connect();
                var errors = new List<string>();
                plc.IOErrorMessage += (s, e) => errors.Add(e.Message);
                // 0x0201 sets pins 0 and 9, P[1] bit 0 is pin 16, and 0x0004 in P[4] is output 2.
                line.Plc.P[0] = 0x0201;
                line.Plc.P[1] = 0x0001;
                line.Plc.P[4] = 0x0004;
                plc.Read_RelayPort();

                Assert.True(plc.INPUT(9));
                Assert.False(plc.INPUT(1));
                Assert.True(plc.OUTPUT(2));
                Assert.Equal(State(0, 9, 16), plc.GetInputState());
                Assert.Equal(State(0, 9, 16), Bits(plc.getInputArray));
                Assert.Equal(State(2), plc.GetOutputState());
                Assert.Equal(State(2), Bits(plc.getOutputArray));
                // P[1] forms the high 16 bits and P[0] the low ones: 0x0001 << 16 | 0x0201 =
                // 0x10201.
                Assert.Equal(0x10201L, plc.getInputValue);
                // Byte i counts from the least significant end, so 0x10201 gives 01, 02, 01, 00.
                Assert.Equal(new byte[] { 0x01, 0x02, 0x01, 0x00 }, Enumerable.Range(0, 4).Select(plc.getInputValueToByte));

                // Unlike SetToggle, out-of-range reads return false and report on IOErrorMessage.
                Assert.False(plc.INPUT(64));
                Assert.False(plc.OUTPUT(-1));
                Assert.Equal(new[] { "INPUT Command : ArrayIndex Error Value=64", "OUTPUT Command : ArrayIndex Error Value=-1" }, errors);
            }
        }

        [Fact]
        public void UserWriteReturnsTheReplyFrameAndARefusedFrameAsNak()
        {
            using (var line = new PlcLine())
            {
                var plc = line.Connect();
                line.Plc.P[4] = 0x1234;
                // Reads two words from P004: the reply is ACK, "00RSB", block count 01, byte count
                // 04, words 1234 and 0000, then ETX.
                var reply = plc.UserWrite(plc.MakePacket(0x00, 'R', "SB", "%PW004", 2));
                Assert.Equal("\x06" + "00RSB0104" + "12340000" + "\x03", Encoding.ASCII.GetString(reply));
                // Text without ENQ/EOT: one block, a 7-character name, %PX0003 (word 0, bit 3) and
                // value 01, which gives 0x0008.
                Assert.NotNull(plc.UserWrite("00WSS0107%PX000301"));
                Assert.Equal(0x0008, line.Plc.P[0]);

                // Plc.Answer handles only %PW reads, so this returns NAK, "00RSB", "0001" and ETX,
                // which must still parse with Command 'R'.
                var nak = plc.Parse_RecvBuffer(plc.UserWrite("00RSB06%QW00001"));
                Assert.True(nak.isNAK);
                Assert.True(nak.isError);
                Assert.Equal('R', nak.Command);

                // Even while the monitor polls, UserWrite must return its own reply and not a
                // poll's.
                plc.RunMonitor(1);
                for (int i = 0; i < 5; i++)
                    Assert.Equal(reply, plc.UserWrite(plc.MakePacket(0x00, 'R', "SB", "%PW004", 2)));
                plc.StopMonitor();
            }
        }

        [Fact]
        public void ParseRecvBufferReadsAReplyAndRejectsBadFrames()
        {
            var plc = new MasterK();
            // Layout: ACK, station "00", command 'R', type "SB", block count "01", data length
            // "04" in bytes, eight hex data characters, ETX.
            var ok = plc.Parse_RecvBuffer(Frame("\x06" + "00RSB0104" + "00010002" + "\x03"));
            Assert.False(ok.isError);
            Assert.Equal("00", ok.Device);
            Assert.Equal('R', ok.Command);
            Assert.Equal("SB", ok.CmdType);
            Assert.Equal(1, ok.BlockCount);
            Assert.Equal(4, ok.DataLen);
            Assert.Equal("00010002", ok.Data);

            // A station alone between the markers leaves Buffer null.
            var tiny = plc.Parse_RecvBuffer(Frame("\x06" + "00" + "\x03"));
            Assert.Null(tiny.Buffer);
            Assert.Equal("No Buffer", tiny.Message);
            // A missing ETX or a missing leading ACK both give "No STX,ETX".
            Assert.Equal("No STX,ETX", plc.Parse_RecvBuffer(Frame("\x06" + "00RSB0100")).Message);
            Assert.Equal("No STX,ETX", plc.Parse_RecvBuffer(Frame("00RSB0100" + "\x03")).Message);

            // A declared 4 bytes with only 2 bytes of hex present is rejected, and the error
            // message is recorded.
            var cut = plc.Parse_RecvBuffer(Frame("\x06" + "00RSB0104" + "0001" + "\x03"));
            Assert.True(cut.isError);
            Assert.StartsWith("Frame length Error", plc.GetErrorMessage());
        }

        [Fact]
        public void ParseSendBufferReadsReadAndWriteRequests()
        {
            var plc = new MasterK();
            // Name length 06 takes "%PW000"; the following "08" becomes DataLen.
            var read = plc.Parse_SendBuffer(Frame("\x05" + "00RSB06%PW00008" + "\x04"));
            Assert.False(read.isError);
            Assert.Equal('R', read.Command);
            Assert.Equal("%PW000", read.VarName);
            Assert.Equal(8, read.DataLen);

            // One block, name length 07 for "%PX0045", then value "01".
            var write = plc.Parse_SendBuffer(Frame("\x05" + "00WSS0107%PX004501" + "\x04"));
            Assert.Equal("SS", write.CmdType);
            Assert.Equal(1, write.NumberofBlock);
            Assert.Equal("%PX0045", write.VarName);
            Assert.Equal("01", write.Data);

            Assert.Equal("No Buffer", plc.Parse_SendBuffer(Frame("\x05" + "00" + "\x04")).Message);
            var unframed = plc.Parse_SendBuffer(Frame("00RSB06%PW00008"));
            Assert.Equal("No STX,ETX", unframed.Message);
            Assert.True(unframed.isError);
        }

        [Fact]
        public void DataMessageReportsTheFramesOfAnExchange()
        {
            using (var line = new PlcLine())
            {
                var plc = line.Connect();
                var seen = new List<string>();
                plc.DataMessage += (s, e) => seen.Add(e.Direction + ":" + e.StrValue);
                plc.UserWrite("00WSS0107%PX000101");

                Assert.Equal("Tx:\x05" + "00WSS0107%PX000101" + "\x04", seen.First());
                // The seven RxRaw entries, each one character here, rebuild the 7-character reply;
                // the count of 9 is Tx, seven RxRaw and Rx.
                Assert.Equal("\x06" + "00WSS" + "\x03", string.Concat(seen.Skip(1).Take(7).Select(m => m.Substring("RxRaw:".Length))));
                Assert.Equal("Rx:\x06" + "00WSS" + "\x03", seen.Last());
                Assert.Equal(9, seen.Count);
            }
        }

        [Fact]
        public void RaiseEventStoresTheValueAndRaiseMessageKeepsOnlyErrors()
        {
            var plc = new MasterK();
            // This call, made before any handler is attached, is expected to leave INPUT(4) false.
            plc.RaiseEvent(MasterK.eIOPINDIR.INPUT, 4, true);
            Assert.False(plc.INPUT(4));

            var changes = new List<string>();
            var messages = new List<string>();
            plc.IOValueChanged += (s, e) => changes.Add($"{e.Direction}{e.ArrIDX}:{e.OldValue}>{e.NewValue}");
            plc.Message += (s, e) => messages.Add(e.IsError + ":" + e.Message);
            plc.RaiseEvent(MasterK.eIOPINDIR.OUTPUT, 4, true);
            Assert.True(plc.OUTPUT(4));
            Assert.Equal(State(4), plc.GetOutputState());
            Assert.Equal(new[] { "OUTPUT4:False>True" }, changes);

            // Only the error message replaces GetErrorMessage; both messages reach Message
            // handlers.
            plc.RaiseMessage(true, "bad");
            plc.RaiseMessage(false, "fine");
            Assert.Equal("bad", plc.GetErrorMessage());
            Assert.Equal(new[] { "True:bad", "False:fine" }, messages);
        }

        [Fact]
        public void MakeHtmlListsTheMembersOrEnumValuesOfEachType()
        {
            var plc = new MasterK();
            // Argument 0 lists members, 1 lists enums and their values, and 2 lists the fields of
            // nested types such as sRecvMessage.
            var members = plc.MakeHTML(0);
            Assert.StartsWith("<html>", members);
            foreach (var name in new[] { "[ Methods ]", ">SetOutput<", ">IsInit<", ">IOValueChanged<", ">LastRecvMessage<", ">sRecvMessage<" })
                Assert.Contains(name, members);

            var enums = plc.MakeHTML(1);
            foreach (var name in new[] { "[ eIOPINDIR ]", ">OUTPUT<", "[ eErrorCode ]", ">ChecksumError<", "[ eOpCode ]", ">RELAY_OUTPUT<" })
                Assert.Contains(name, enums);
            // The enum listing holds only named values, not each enum's value__ field.
            Assert.DoesNotContain("value__", enums);

            var fields = plc.MakeHTML(2);
            foreach (var name in new[] { "[ sRecvMessage ]", ">FullString<", ">isNAK<", ">Clear<" })
                Assert.Contains(name, fields);
            Assert.DoesNotContain(">SetOutput<", fields);
        }
    }
}
