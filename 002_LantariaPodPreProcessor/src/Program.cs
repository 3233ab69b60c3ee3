/*
 * Provides timestamped trace helpers for info, debug and error messages, plus a test routine that
 * only writes start and stop markers.
 */
using System;

namespace Lantaria.Pod.PreProcessor
{
    class Program
    {
        private void test()
        {
            dbg("*** Starting ***");

            
            

            dbg("*** Stopping ***");

        }

        private void info(string str)
        {
            System.Diagnostics.Trace.WriteLine (DateTime.Now + " INFO  " + str);
        }
        private void dbg(string str)
        {
            System.Diagnostics.Trace.WriteLine(DateTime.Now + " DEBUG " + str);
        }
        private void err(string str)
        {
            System.Diagnostics.Trace.WriteLine(DateTime.Now + " ERROR " + str);
        }
    }
}
