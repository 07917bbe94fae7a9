/*
 * Stand-in for the installed PELDAVEX product, which is another program and not part of this
 * project. When started it appends one line with the time and its working directory to
 * PELDAVEX.log beside itself, so a start from the wizard's Finish button can be seen.
 */
using System;
using System.IO;

namespace Peldavex.Product
{
    public static class Program
    {
        static void Main()
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELDAVEX.log"),
                DateTime.Now.ToString("o") + " started in " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
