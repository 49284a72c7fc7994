/*
 * Tests StateMachine's worker loop, step reservation and forcing, the step stack, message options
 * and the Raise methods. The tests poll shared lists from the test thread, because Running runs on
 * the machine's own worker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using AR;
using Xunit;

namespace Tests
{
    public class StateMachineTests
    {
        internal static void WaitFor(Func<bool> done)
        {
            // Polls every 5 ms for up to 5 s, then asserts once more, so a timeout fails the test.
            var until = DateTime.Now.AddSeconds(5);
            while (!done() && DateTime.Now < until) Thread.Sleep(5);
            Assert.True(done());
        }

        static void StopAndWait(StateMachine sm, List<string> messages)
        {
            sm.Stop();
            WaitFor(() => !sm.IsActive && messages.Contains("SM:Stop"));
            Thread.Sleep(50); // the worker ends right after its Stop message
        }

        [Fact]
        public void StepsRunOnTheWorkerAndStartAgainAfterStop()
        {
            var sm = new StateMachine();
            var changes = new List<string>();
            var firsts = new List<byte>();
            var messages = new List<string>();
            var step1Time = TimeSpan.Zero;
            sm.StepChanged += (s, e) => changes.Add(e.Old + ">" + e.New);
            sm.Message += (s, e) => messages.Add(e.Header + ":" + e.Message);
            // Step 1 moves on only after 30 ms of StepTime; firsts expecting 1 and 2 shows that
            // step 0's first pass is not flagged isFirst.
            sm.Running += (s, e) =>
            {
                if (e.isFirst) firsts.Add(e.Step);
                if (e.Step == 0) sm.SetNewStep(1);
                if (e.Step == 1 && e.StepTime.TotalMilliseconds >= 30)
                {
                    step1Time = e.StepTime;
                    sm.SetNewStep(2);
                }
            };

            sm.Start();
            WaitFor(() => sm.Step == 2);
            Assert.True(sm.IsActive);
            StopAndWait(sm, messages);

            Assert.Equal(new[] { "0>1", "1>2" }, changes);
            Assert.Equal(new byte[] { 1, 2 }, firsts);
            Assert.InRange(step1Time.TotalMilliseconds, 30, 1000);
            Assert.Equal("SM:Start", messages.First());
            Assert.Contains("SM-STEP:Step Changed 0 >> 1", messages);

            // A step reserved while stopped is taken up after the restart, giving 2>3.
            sm.SetNewStep(3);
            sm.Start();
            WaitFor(() => sm.Step == 3);
            StopAndWait(sm, messages);
            Assert.Equal("2>3", changes.Last());
        }

        [Fact]
        public void AReservedEmergencyStopDropsOtherStepsUnless254OrForced()
        {
            var sm = new StateMachine();
            var messages = new List<string>();
            sm.Message += (s, e) => messages.Add(e.Message);

            // Once 255 is reserved, a normal step is refused with a message naming it, 254 still
            // replaces it, and force=true overrides it.
            sm.SetNewStep(255);
            sm.SetNewStep(3);
            Assert.Equal(255, sm.getNewStep);
            Assert.Contains(messages, m => m.Contains("(3)"));

            sm.SetNewStep(254);
            Assert.Equal(254, sm.getNewStep);

            sm.SetNewStep(255);
            sm.SetNewStep(3, true);
            Assert.Equal(3, sm.getNewStep);
        }

        [Fact]
        public void PopStepRestoresThePushedStepAndSetCurrentStepRaisesNoChange()
        {
            var sm = new StateMachine();
            var changed = 0;
            sm.StepChanged += (s, e) => changed++;

            // SetCurrentStep raises no StepChanged, as changed staying 0 shows; PushStep saves 5,
            // which getOldStep reports after the move to 7.
            sm.SetCurrentStep(5);
            Assert.Equal(5, sm.Step);
            sm.PushStep();
            sm.SetCurrentStep(7);
            Assert.Equal(5, sm.getOldStep);

            // PopStep restores 5 and resets getOldStep to 0; a second PopStep leaves the step at
            // 9.
            sm.PopStep();
            Assert.Equal(5, sm.Step);
            Assert.Equal(0, sm.getOldStep);
            sm.SetCurrentStep(9);
            sm.PopStep();
            Assert.Equal(9, sm.Step);
            Assert.Equal(0, changed);
        }

        [Fact]
        public void MessageOptionsChooseTheMessagesAndHandlerErrorsComeBackAsMessages()
        {
            var sm = new StateMachine();
            var messages = new List<string>();
            var passes = 0;
            sm.Message += (s, e) => messages.Add(e.Header + ":" + e.Message);
            sm.Running += (s, e) =>
            {
                passes++;
                if (e.Step == 0) sm.SetNewStep(1);
                throw new InvalidOperationException("handler failed");
            };

            // All options are off and STEPCHANGE alone is on, so Start logs nothing and only the 0
            // -> 1 reservation is reported.
            sm.SetMsgOptOff();
            Assert.False(sm.GetMsgOpt(StateMachine.eMsgOpt.NORMAL));
            sm.SetMsgOpt(StateMachine.eMsgOpt.STEPCHANGE, true);
            Assert.True(sm.GetMsgOpt(StateMachine.eMsgOpt.STEPCHANGE));
            Assert.False(sm.GetMsgOpt(StateMachine.eMsgOpt.ERROR));

            sm.Start();
            // The handler throws on every pass, but passes keep growing, so the worker survives
            // handler exceptions.
            WaitFor(() => passes > 3);
            sm.SetMsgOpt(StateMachine.eMsgOpt.STEPCHANGE, false);
            // STEPCHANGE is off for this reservation, so its message must not appear.
            sm.SetNewStep(2);
            sm.SetMsgOptOn();
            StopAndWait(sm, messages);

            // ERROR comes back on before Stop, and the failing handler is then reported as
            // SM-ERROR.
            Assert.DoesNotContain("SM:Start", messages);
            Assert.Contains("SM-STEP:Step Reserve 0 -> 1", messages);
            Assert.DoesNotContain("SM-STEP:Step Reserve 1 -> 2", messages);
            Assert.Contains("SM-ERROR:handler failed", messages);
            Assert.True(sm.GetMsgOpt(StateMachine.eMsgOpt.ERROR));
        }

        [Fact]
        public void RaiseMethodsReachTheirHandlers()
        {
            var sm = new StateMachine();
            var seen = new List<string>();
            StateMachine.StateProgressEventArgs progress = null;
            sm.StateProgress += (s, e) => progress = e;
            sm.InitControl += (s, e) => seen.Add("init");
            sm.StepStarted += (s, e) => seen.Add("started");
            sm.StepCompleted += (s, e) => seen.Add("completed");

            // BackColor1 is left out and must stay null, while the named backColor2 is kept.
            sm.RaiseStateProgress(3, "homing", 10, Color.Red, backColor2: Color.Blue);
            sm.RaiseInitControl();
            sm.RaiseStepStarted();
            sm.RaiseStepCompleted();

            Assert.Equal(new[] { "init", "started", "completed" }, seen);
            Assert.Equal("homing", progress.Message);
            Assert.Equal(3, progress.Progress);
            Assert.Equal(10, progress.MaxProgress);
            Assert.Equal(Color.Red, progress.ForeColor);
            Assert.Equal(Color.Blue, progress.BackColor2);
            Assert.Null(progress.BackColor1);
        }
    }
}
