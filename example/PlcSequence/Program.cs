/*
 * Turns on each output given on the command line one at a time, 300 ms apart, then turns them all
 * off and prints the output state. Main opens a MasterK on the port, starts its monitor, and
 * drives a StateMachine whose Running handler writes the outputs. The main thread blocks on a
 * ManualResetEvent until the handler reaches the final step, and only then stops monitoring,
 * closes the port and prints.
 */
namespace PlcSequence
{
    using System;
    using System.Linq;
    using System.Threading;
    using AR;
    using melriDor;

    /// <summary>
    /// PlcSequence PORT OUTPUT... : 출력을 하나씩 300ms 간격으로 켜고, 모두 끈 뒤 출력 상태를 표시
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Only the port is required; with no outputs the sequence still runs one all-off step
            // and ends after 300 ms.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: PlcSequence PORT OUTPUT...");
                return 1;
            }
            // int.Parse throws on a non-numeric output argument, before the port is opened.
            var outputs = args.Skip(1).Select(int.Parse).ToArray();
            var plc = new MasterK();
            plc.IOValueChanged += (s, e) => Console.WriteLine("{0} {1}: {2} -> {3}", e.Direction, e.ArrIDX, e.OldValue, e.NewValue);
            plc.Message += (s, e) =>
            {
                if (e.IsError) Console.WriteLine("error: " + e.Message);
            };
            if (!plc.Init(args[0]))
            {
                Console.WriteLine(plc.GetErrorMessage());
                return 1;
            }
            plc.RunMonitor(100);

            // 스텝 1..n: 출력 하나씩 ON, 스텝 n+1: 전체 OFF, 각 스텝은 300ms 후 다음 스텝으로
            var done = new ManualResetEvent(false);
            var sm = new StateMachine();
            sm.Running += (s, e) =>
            {
                // Step 0 only moves on to step 1, so step n lines up with outputs[n - 1].
                if (e.Step == 0)
                {
                    sm.SetNewStep(1);
                    return;
                }
                // Running is raised again and again while a step waits out its 300 ms, so isFirst
                // limits the PLC write to one per step.
                if (e.isFirst)
                {
                    if (e.Step <= outputs.Length)
                        plc.SetOutput(outputs[e.Step - 1], true);
                    else
                        foreach (var o in outputs) plc.SetOutput(o, false);
                }
                if (e.StepTime.TotalMilliseconds < 300) return;
                // With outputs 3 and 5: step 1 turns on 3, step 2 turns on 5, and step 3 turns
                // both off and then stops.
                if (e.Step <= outputs.Length)
                    sm.SetNewStep((byte)(e.Step + 1));
                else
                {
                    sm.Stop();
                    done.Set();
                }
            };
            sm.Start();
            // WaitOne has no timeout, so Main waits here for done.Set.
            done.WaitOne();

            plc.StopMonitor();
            plc.Close();
            Console.WriteLine(plc.GetOutputState());
            return 0;
        }
    }
}
