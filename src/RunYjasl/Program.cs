/*
 * Compiles and runs one script file from the command line. It reads the file name and flags,
 * registers a single VM with the main object, imports libraries, exposes the script arguments as a
 * read-only global table named "args", then compiles, runs, and waits for any timers. With -d, the
 * debug path is passed to DebugAll after compiling, after running, and on an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Yjasl;
using Yjasl.YjaslObject;

namespace RunYjasl
{
    class Program
    {
        static void Main(string[] args)
        {
            bool DebugOutput = false;
            bool Quiet = false;

            YjaslMain m = new YjaslMain();
            YjaslVM vm = new YjaslVM();
            YjaslCodegen codegen = new YjaslCodegen();

            List<NValue> scriptArgs = new List<NValue>();

            if (args.Length == 0)
            {
                Console.WriteLine(YjaslMain.Name + " (c) by " + YjaslMain.Author + Environment.NewLine);
                Console.WriteLine("Usage: RunYjasl.exe filename [-d] [-q] [-a ...]");
                Console.WriteLine("-d       Debug output");
                Console.WriteLine("-q       Quiet");
                Console.WriteLine("-a ...   Pass arguments to .yjasl");
                return;
            }

            // A name with no dot gets the default extension, so "Test" becomes "test.yjasl".
            string filename = args[0].ToLower();
            if (filename.LastIndexOf('.') == -1) filename += ".yjasl";

            // The debug path swaps the extension after the last dot, so "test.yjasl" gives
            // "test.dbg".
            string debugfile = filename.Substring(0, filename.LastIndexOf('.')) + ".dbg";
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    switch (args[i].ToLower())
                    {
                        case "-d": DebugOutput = true; break;
                        case "-q": Quiet = true; break;
                        // -a takes every remaining argument as a script argument, even "-d" or
                        // "-q", so flags must come before it; the inner loop leaves i at
                        // args.Length, which also ends the outer loop.
                        case "-a": 
                            for (i++; i < args.Length; i++)
                            {
                                NValue arg = new NValue(NType.T_String);
                                arg.String = args[i];
                                arg.ReadOnly = true;
                                scriptArgs.Add(arg);
                            }
                            break;
                        // Any unknown argument stops the program before anything is compiled.
                        default:
                            Console.WriteLine("RunYjasl: Unknown argument '" + args[i] + "'");
                            return;
                    }
                }
            }

            if (!Quiet) Console.WriteLine(YjaslMain.Name + " (c) by " + YjaslMain.Author + Environment.NewLine); 
            try
            {
                // Every later call on m reaches this VM through index 0.
                m.VM.Add(vm);
                m.ImportLibs(0);

                NValue v = new NValue("args", NType.T_Table);
                v.ReadOnly = true;
                v.Table = new YjaslTable();
                for (int i = 0; i < scriptArgs.Count; i++) v.Table.AddElement(0, scriptArgs[i]);

                // The global is added before Compile, so the script can use "args" when it is
                // compiled and run.
                vm.Namespaces[0].AddGlobal(v);

                codegen.Compile(filename, vm);
                codegen.Cleanup(vm);

                if (DebugOutput) m.DebugAll(0, debugfile);

                m.RunVM(0);

                // If timers are still running after RunVM, they are started and the count is
                // polled once a second until it reaches zero.
                if (vm.TimersRunning > 0)
                {
                    m.StartTimers(0);
                    while (vm.TimersRunning > 0) Thread.Sleep(1000);
                }

                if (DebugOutput) m.DebugAll(0, debugfile);
            }
            catch (Exception x)
            {
                Console.WriteLine("Exception: " + x.Message);
                if (DebugOutput) m.DebugAll(0, debugfile);
            }
        }
    }
}
