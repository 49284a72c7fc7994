/*
 * Checks StateMachineSequence slots: byte counters that clamp, per-slot timers that restart,
 * labels that store a step for GoLabel, and data bytes that wrap.
 */
using System;
using System.Threading;
using AR;
using Xunit;

namespace Tests
{
    public class StateMachineSequenceTests
    {
        [Fact]
        public void SlotCountersClampAndTheirTimersRestart()
        {
            var seq = new StateMachineSequence(4);
            // Counters clamp: 250 + 10 stays at 255, and subtracting 300 stops at 0; Update with
            // no amount adds 1.
            seq.Set(1, 250);
            seq.Update(1, 10);
            Assert.Equal(255, seq.Get(1));
            seq.Update(1, -300);
            Assert.Equal(0, seq.Get(1));
            seq.Update(1);
            Assert.Equal(1, seq.Get(1));
            seq.Set(1, 9);
            seq.Clear(1);
            Assert.Equal(1, seq.Get(1));
            Assert.Equal(0, seq.Get());

            // Slot timers run from construction; UpdateTime(2) restarts only slot 2, ClearTime()
            // restarts every slot, and ClearTime(3) restarts only slot 3.
            Thread.Sleep(40);
            Assert.True(seq.GetTime(2).TotalMilliseconds >= 40);
            seq.UpdateTime(2);
            Assert.True(seq.GetTime(2).TotalMilliseconds < 40);
            Assert.True(seq.GetTime(3).TotalMilliseconds >= 40);
            seq.ClearTime();
            Assert.True(seq.GetTime(3).TotalMilliseconds < 40);
            Thread.Sleep(40);
            seq.ClearTime(3);
            Assert.True(seq.GetTime(3).TotalMilliseconds < 40);
            Assert.True(seq.GetTime(2).TotalMilliseconds >= 40);
        }

        [Fact]
        public void GoLabelJumpsToASetLabelAndRefusesAnUnsetOne()
        {
            var seq = new StateMachineSequence(2);
            // SetLabel(0, 1) records the current 4; SetLabel(0, 2, 300) stores 300 as a byte, so
            // GoLabel gives 300 - 256 = 44.
            seq.Set(0, 4);
            seq.SetLabel(0, 1);
            seq.SetLabel(0, 2, 300);
            seq.Set(0, 8);

            seq.GoLabel(0, 1);
            Assert.Equal(4, seq.Get(0));
            seq.GoLabel(0, 2);
            Assert.Equal(44, seq.Get(0));
            // A label that was never set throws a plain Exception.
            Assert.Throws<Exception>(() => seq.GoLabel(0, 3));
        }

        [Fact]
        public void SlotDataAddsWithWrapAndClears()
        {
            var seq = new StateMachineSequence(2);
            // Data wraps instead of clamping: 250 + 10 = 260, which is stored as 4.
            seq.SetData(1, 250);
            seq.AddData(1, 10);
            Assert.Equal(4, seq.GetData(1));
            seq.AddData(1);
            Assert.Equal(5, seq.GetData(1));
            seq.ClearData(1, 7);
            Assert.Equal(7, seq.GetData(1));
            seq.ClearData(1);
            Assert.Equal(0, seq.GetData(1));
            Assert.Equal(0, seq.GetData(0));
        }
    }
}
