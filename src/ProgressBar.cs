/*
 * Prints each progress value as " N%" on one line, truncating (0.999 gives 99); Dispose ends the
 * line.
 */
using System;

namespace ExportadorPlanContable
{
    public class ProgressBar : IDisposable
    {
        public void Report(double value)
        {
            Console.Write(" " + ((int)(value * 100)).ToString() + "%");
        }

        public void Dispose()
        {
            Console.WriteLine();
        }
    }
}
