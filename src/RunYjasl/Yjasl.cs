/*
 * Splits a script file into tokens and interprets the token list directly, with no separate syntax
 * tree. Each statement is either `name = expression`, stored in the first namespace, or a bare
 * expression. An expression is a literal or a name, followed by any chain of `[index]` and
 * `(args)` suffixes. `print` writes its arguments, and any other function value queues its
 * arguments as a timer. `StartTimers` later runs each queued timer on its own thread, locking the
 * VM around each call, so the order is Compile, Cleanup, ImportLibs, RunVM, StartTimers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Yjasl.YjaslObject
{
    public enum NType { T_Nil, T_Number, T_String, T_Table, T_Function }

    public class NValue
    {
        public string Name, String;
        public NType Type;
        public double Number;
        public YjaslTable Table;
        public bool ReadOnly;

        public NValue(NType type) => Type = type;

        public NValue(string name, NType type) : this(type) => Name = name;

        /// <summary>
        /// Falls back to the number in invariant culture, then to the type name without its `T_`
        /// prefix in lower case, e.g. T_Table gives "table".
        /// </summary>
        public override string ToString() => String ?? (Type == NType.T_Number ? Number.ToString(CultureInfo.InvariantCulture) : Type.ToString()[2..].ToLower());
    }

    public class YjaslTable : Dictionary<int, NValue>
    {
        /// <summary>
        /// The key is offset by the current count, e.g. index 1 in a table holding two entries is
        /// stored at key 3.
        /// </summary>
        public void AddElement(int index, NValue value) => this[index + Count] = value;
    }
}

namespace Yjasl
{
    using Yjasl.YjaslObject;

    public class YjaslNamespace : Dictionary<string, NValue>
    {
        public void AddGlobal(NValue v) => this[v.Name] = v;
    }

    public class YjaslCodegen
    {
        public void Compile(string filename, YjaslVM vm)
        {
            // The alternatives are tried in order: a line comment, a quoted string without
            // escapes, a run of word characters and dots (so `1.5` stays one token), then any
            // single non-space character.
            foreach (Match t in Regex.Matches(File.ReadAllText(filename), @"//.*|""[^""]*""|[\w.]+|\S")) vm.Code.Add(t.Value);
        }

        /// <summary>
        /// Must run before Run, because a comment token fails the first-character pattern in Eval.
        /// </summary>
        public void Cleanup(YjaslVM vm) => vm.Code.RemoveAll(t => t.StartsWith("//"));
    }

    public class YjaslVM
    {
        public List<YjaslNamespace> Namespaces = new() { new() };
        public List<string> Code = new();
        public List<NValue[]> Timers = new();
        public int TimersRunning;
        int pos;

        /// <summary>
        /// Past the end this yields "end of file", so errors read "Unexpected end of file".
        /// </summary>
        string Token => pos < Code.Count ? Code[pos] : "end of file";

        string Next(string pattern = ".")
        {
            string t = Token;
            // The pattern is anchored only at the start, and pos advances even when this throws.
            if (pos++ == Code.Count || !Regex.IsMatch(t, "^" + pattern)) throw new Exception("Unexpected " + t);
            return t;
        }

        public void Run()
        {
            for (pos = 0; pos < Code.Count;)
            {
                // A statement is an assignment only when the token right after the current one is
                // "=".
                if (Code.IndexOf("=", pos) == pos + 1)
                {
                    string name = Next(@"[^\W\d]");
                    if (Namespaces[0].TryGetValue(name, out NValue old) && old.ReadOnly && old.Name == name) throw new Exception("'" + name + "' is read-only");
                    pos++;
                    // The evaluated object itself is stored, so two names can refer to one NValue.
                    Namespaces[0][name] = Eval();
                }
                else Eval();
            }
        }

        NValue Eval()
        {
            string t = Next(@"[\w""]");
            NValue v;
            if (t[0] == '"') v = new NValue(NType.T_String) { String = t.Trim('"') };
            else if (char.IsDigit(t[0])) v = new NValue(NType.T_Number) { Number = double.Parse(t, CultureInfo.InvariantCulture) };
            else v = Namespaces[0].GetValueOrDefault(t) ?? new NValue(t, NType.T_Nil);
            while (Token == "[" || Token == "(")
            {
                if (Next() == "[")
                {
                    // The index is truncated to int, and a missing table or key gives nil instead
                    // of failing.
                    v = v.Table?.GetValueOrDefault((int)Eval().Number) ?? new NValue(NType.T_Nil);
                    Next("]");
                }
                else
                {
                    List<NValue> args = new();
                    while (Token != ")")
                    {
                        // A comma is required between arguments but not before the first one.
                        if (args.Count > 0) Next(",");
                        args.Add(Eval());
                    }
                    pos++;
                    v = Call(v, args.ToArray());
                }
            }
            return v;
        }

        public NValue Call(NValue f, NValue[] args)
        {
            if (f.Type != NType.T_Function) throw new Exception("'" + f.Name + "' is not a function");
            if (f.Name == "print") Console.WriteLine(string.Join(" ", args));
            else
            {
                // Per StartTimers, args[0] is the function, args[1] the delay in ms, args[2] the
                // repeat count, and the rest are passed on.
                Timers.Add(args);
                TimersRunning++;
            }
            return new NValue(NType.T_Nil);
        }
    }

    public class YjaslMain
    {
        public static string Name = "Yjasl", Author = "René Jeschke";
        public List<YjaslVM> VM = new();

        public void ImportLibs(int vm)
        {
            foreach (string f in "print timer".Split()) VM[vm].Namespaces[0].AddGlobal(new NValue(f, NType.T_Function));
        }

        public void RunVM(int vm) => VM[vm].Run();

        public void StartTimers(int vm)
        {
            YjaslVM v = VM[vm];
            // The decrement after the catch runs even when a call throws, so TimersRunning reaches
            // zero once every thread has finished.
            foreach (NValue[] t in v.Timers) new Thread(() =>
            {
                try
                {
                    // For example, `timer(print, 500, 3, "x")` prints x three times, 500 ms apart.
                    for (int i = 0; i < t[2].Number; i++)
                    {
                        Thread.Sleep((int)t[1].Number);
                        lock (v) v.Call(t[0], t[3..]);
                    }
                }
                catch (Exception x)
                {
                    Console.WriteLine("Exception: " + x.Message);
                }
                lock (v) v.TimersRunning--;
            }).Start();
        }

        /// <summary>
        /// Writes two lines: all tokens joined by spaces, then each global as its key/value pair
        /// text.
        /// </summary>
        public void DebugAll(int vm, string filename) => File.WriteAllLines(filename, new[] { string.Join(" ", VM[vm].Code), string.Join(Environment.NewLine, VM[vm].Namespaces[0]) });
    }
}
