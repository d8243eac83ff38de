/*
 * A console logger receives the set's log lines. Each monitor's current literal is printed before
 * Start, and the handler then prints the sender of every later change. Pressing Enter ends the
 * using block, which disposes the set.
 */
using System;
using BraroTix;
using IntelStateMonitor;
using Log;

namespace Example
{
    /// <summary>
    /// Runs the system monitor set, printing each monitor's state and every change until Enter.
    /// </summary>
    class Program
    {
        class ConsoleLogger : ILogger
        {
            public void Log(string source, Level level, string entry)
            {
                Console.WriteLine(level + " " + source + ": " + entry);
            }
        }

        static void Print(StateMonitor stateMonitor)
        {
            Console.WriteLine(stateMonitor.Name + " = " + stateMonitor.CurrentStateValueLiteral);
        }

        static void Main()
        {
            using (var monitorSet = new SystemStateMonitorSet(new ConsoleLogger()))
            {
                foreach (var stateMonitor in monitorSet.StateMonitors)
                    Print(stateMonitor);
                // The cast holds because the set raises the event with the changed monitor as
                // sender.
                monitorSet.mStateChanged += (sender, e) => Print((StateMonitor)sender);
                monitorSet.Start();
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
