// Example caller of the runtime client wrapper (014): it does the caller's part and no more. It
// starts a session on 127.0.0.1 with the user and password given, reads the table with the
// filter and fields given, runs the runtime function given, and stops, printing rows, results
// and error texts.
//
//   Ctapi.exe <user> <password> <table> <filter> <field,field,...> "<Function>" [<argument> ...]
using System;
using System.Linq;
using System.Text;
using JaldeMex.CTAPIWrapper;
using Torleren.Platform.Tasks;

namespace Torleren.Examples.Ctapi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("Ctapi.exe <user> <password> <table> <filter> <field,...> <function> [<argument> ...]");
                return 2;
            }

            using (var worker = new CTAPIBackgroundWorker(TaskManager.Default.CreateQueue("CTAPI")))
            {
                CTAPITask start = worker.Start("127.0.0.1", args[0], args[1], TorlerenDisplayMode.TorlerenMode_PelnoVik_DisplayClient);
                start.EnqueueAndWait();
                Print("Start", start);
                if (!start.Result)
                    return 1;

                CTAPIGetTableTask table = worker.GetTable(args[2], args[3], null, args[4].Split(','));
                table.EnqueueAndWait();
                Print("GetTable", table);
                foreach (Record record in table.Table)
                    Console.WriteLine("  row: " + string.Join(" | ", record.Columns));

                var result = new StringBuilder(256);
                var function = new CicodeFunctionDefinition(args[5], args.Skip(6).Cast<IConvertible>().ToArray());
                CTAPICicodeTask call = worker.ExecuteCicode(function, 0, result, result.Capacity);
                call.EnqueueAndWait();
                Print(function.BuildCommand(), call);
                Console.WriteLine("  result: \"" + result + "\"");

                CTAPITask stop = worker.Stop();
                stop.EnqueueAndWait();
                Print("Stop", stop);
            }

            return 0;
        }

        private static void Print(string what, CTAPITask task)
        {
            Console.WriteLine("{0}: result {1}, error {2} ({3})", what, task.Result, task.Error, task.Error == 0 ? "none" : CTAPIErrors.Win32ToCtError(task.Error).ToString());
        }
    }
}
