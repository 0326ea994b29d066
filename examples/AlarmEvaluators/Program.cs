// Example host of the alarm evaluators (001): it does the native alarm process's part. From the
// file named on its command line it makes each alarm's runtime block and configuration in
// unmanaged memory, gets the alarm's evaluator from 001's factory over the engine stand-in
// (stubs/AlarmEngine), subscribes it, then writes the tags' values in order through the tag table
// of the host services' stand-in (stubs/TorlerenNative) and notifies their subscriptions, as the
// native runtime does. It prints each state change the evaluators report.
//
//   alarm <name> <kind> key=value ...   kinds: digital, advanced, analog, multistate, argyle, hres
//   param <name> <value>                a node setting: HresTimeType, HresOffTime, AnalogPeriod
//   set <tag> <value> [quality] [type]  quality: good, bad or a number; type: int, real, digital
//   wait <ms>
//
// Tags are numbers. A good quality is 0xC3: the good category (0xC0) with the read and write
// success flags that the high-resolution evaluator asks for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Torleren.PelnoVik.Alarm.Engine;
using Torleren.PelnoVik.Alarm.Server;
using Torleren.Platform.Tasks;

namespace AlarmEvaluators
{
    public static unsafe class Program
    {
        public const ulong Good = 0xC3;
        public const ulong Bad = 0x40000000;

        [DllImport("torleren_native")]
        private static extern int TagWrite(int hTag, int type, double value, ulong quality, ulong time, int* hSubs, int max);

        [DllImport("torleren_native")]
        private static extern void AlmRuntimeGetTimes(ALMRUNTIME* rt, uint* on, uint* onMs, uint* off, uint* offMs);

        public static ITaskQueue Queue;
        private static AlarmEvaluatorFactory _factory;
        private static readonly Dictionary<string, IntPtr> Alarms = new Dictionary<string, IntPtr>();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AlarmEvaluators <alarms file>");
                return 2;
            }
            Start();
            foreach (string line in File.ReadAllLines(args[0]))
                Run(line);
            return 0;
        }

        /// <summary>Makes the engine's queue and the factory, as the alarm process does at its start.</summary>
        public static void Start()
        {
            Queue = TaskManager.Default.CreateQueue("Alarm engine");
            _factory = new AlarmEvaluatorFactory(new AlarmEngine(Queue, 500));
        }

        public static void Run(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
                return;
            if (words[0] == "set" || words[0] == "wait")
                Console.WriteLine("> " + string.Join(" ", words));
            switch (words[0])
            {
                case "alarm":
                    var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 3; i < words.Length; i++)
                    {
                        string[] pair = words[i].Split('=');
                        settings[pair[0]] = pair[1];
                    }
                    Add(words[1], words[2], settings);
                    break;
                case "param":
                    Param(words[1], words[2]);
                    break;
                case "set":
                    ulong quality = words.Length < 4 || words[3] == "good" ? Good : words[3] == "bad" ? Bad : Convert.ToUInt64(words[3], 16);
                    int type = words.Length < 5 || words[4] == "real" ? 2 : words[4] == "digital" ? 1 : 0;
                    Set(int.Parse(words[1]), double.Parse(words[2]), quality, type);
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(words[1]));
                    Drain();
                    break;
            }
        }

        /// <summary>A node setting the native half reads from the node's parameters.</summary>
        public static void Param(string name, string value)
        {
            switch (name)
            {
                case "HresTimeType": Module1.HresTimeType = (int)Enum.Parse(typeof(TIME), value); break;
                case "HresOffTime": Module1.HresOffTime = int.Parse(value); break;
                case "AnalogPeriod": Module1.AnalogPeriod = float.Parse(value); break;
            }
        }

        /// <summary>The poll time the alarms are subscribed at; an evaluation waits at most half of it.</summary>
        public const int PollTime = 100;

        /// <summary>Writes a tag in the tag table and notifies its subscriptions on the engine's queue, then lets the evaluations run.</summary>
        public static void Set(int tag, double value, ulong quality, int type)
        {
            int* subs = stackalloc int[16];
            int count = TagWrite(tag, type, value, quality, (ulong)DateTime.UtcNow.ToFileTimeUtc(), subs, 16);
            var handles = new List<int>();
            for (int i = 0; i < count; i++)
                handles.Add(subs[i]);
            new Task(Queue, t => handles.ForEach(AlarmInputIOTag.NotifySubscription)).EnqueueAndWait();
            Thread.Sleep(PollTime);
            Drain();
        }

        /// <summary>Waits until the queue has run what the notifications enqueued (refreshes enqueue once more).</summary>
        public static void Drain()
        {
            for (int i = 0; i < 3; i++)
                new Task(Queue, t => { }).EnqueueAndWait();
        }

        private static T* Block<T>(int size) where T : unmanaged
        {
            byte* p = (byte*)Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
                p[i] = 0;
            return (T*)p;
        }

        private static void Source(LONETAGREF* source, Dictionary<string, string> settings, string key)
        {
            string tag;
            source->TagRef.hTag = settings.TryGetValue(key, out tag) ? int.Parse(tag) : -1;
            source->TagRef.hSubsTag = -1;
            source->bNot = (byte)(settings.ContainsKey("not" + key) && settings["not" + key] == "1" ? 1 : 0);
        }

        private static float F(Dictionary<string, string> settings, string key)
        {
            string value;
            return settings.TryGetValue(key, out value) ? float.Parse(value) : 0;
        }

        /// <summary>Makes the alarm's runtime block and configuration, gets its evaluator and subscribes it.</summary>
        public static IAlarmEvaluator Add(string name, string kind, Dictionary<string, string> settings)
        {
            ALMRUNTIME* rt;
            switch (kind)
            {
                case "digital":
                case "advanced":
                    rt = Block<ALMRUNTIME>(sizeof(ALMRUNTIME));
                    rt->iClass = kind == "digital" ? AlarmEvaluatorFactory.ClassDigital : AlarmEvaluatorFactory.ClassAdvancedDigital;
                    DIGALMRDB* dig = Block<DIGALMRDB>(Math.Max(sizeof(DIGALMRDB), sizeof(ADVALMRDB)));
                    Source(&dig->sSourcesY.sSource1, settings, "a");
                    Source(&dig->sSourcesY.sSource2, settings, "b");
                    dig->sYDelay.iDelay = (int)F(settings, "delay");
                    rt->pvRDB = dig;
                    break;
                case "analog":
                    rt = (ALMRUNTIME*)Block<ANAALMRUNTIME>(sizeof(ANAALMRUNTIME));
                    rt->iClass = AlarmEvaluatorFactory.ClassAnalog;
                    ANAALMRDB* ana = Block<ANAALMRDB>(sizeof(ANAALMRDB));
                    Source(&ana->sSourcesY.sSource, settings, "var");
                    Source(&ana->sSourcesSetPoint.sSetPoint, settings, "setpoint");
                    ana->fHigh = F(settings, "high");
                    ana->fHighHigh = F(settings, "highhigh");
                    ana->fLow = F(settings, "low");
                    ana->fLowLow = F(settings, "lowlow");
                    ana->fDeviation = F(settings, "deviation");
                    ana->fDeadBand = F(settings, "deadband");
                    ana->fRate = F(settings, "rate");
                    ana->sHighDelay.iDelay = (int)F(settings, "highdelay");
                    ana->sHighHighDelay.iDelay = (int)F(settings, "highhighdelay");
                    ana->sLowDelay.iDelay = (int)F(settings, "lowdelay");
                    ana->sLowLowDelay.iDelay = (int)F(settings, "lowlowdelay");
                    ana->sDeviationDelay.iDelay = (int)F(settings, "deviationdelay");
                    rt->pvRDB = ana;
                    break;
                case "multistate":
                    ARGDIGRUNTIME* msd = Block<ARGDIGRUNTIME>(sizeof(ARGDIGRUNTIME));
                    rt = (ALMRUNTIME*)msd;
                    rt->iClass = AlarmEvaluatorFactory.ClassMultiStateDigital;
                    rt->ByPriority = (short)F(settings, "bypriority");
                    msd->RDB = Block<ARGDIGRDB>(sizeof(ARGDIGRDB));
                    Source(&msd->RDB->VarA, settings, "a");
                    Source(&msd->RDB->VarB, settings, "b");
                    Source(&msd->RDB->VarC, settings, "c");
                    msd->RDB->ArgDigDB.Group = (ushort)F(settings, "group");
                    msd->RDB->ArgDigDB.Threshold = (short)F(settings, "level");
                    string[] resend = settings["resend"].Split(',');
                    for (int i = 0; i < 8 && i < resend.Length; i++)
                        msd->RDB->Resend[i] = byte.Parse(resend[i]);
                    msd->EvaluateOnce = 1;
                    break;
                case "argyle":
                    rt = (ALMRUNTIME*)Block<ARGANARUNTIME>(sizeof(ARGANARUNTIME));
                    rt->iClass = AlarmEvaluatorFactory.ClassArgyleAnalog;
                    ARGANARDB* arg = Block<ARGANARDB>(sizeof(ARGANARDB));
                    Source(&arg->ltrVAR_TAG, settings, "var");
                    Source(&arg->ltrSETPOINTTAG, settings, "setpoint");
                    Source(&arg->ltrTRIGGER_TAG, settings, "trigger");
                    arg->fHiHiLim = F(settings, "hihi");
                    arg->fHiLim = F(settings, "hi");
                    arg->fLoLim = F(settings, "lo");
                    arg->fLoLoLim = F(settings, "lolo");
                    arg->fDeadband = F(settings, "deadband");
                    arg->fHisteresis = F(settings, "hysteresis");
                    arg->fRampUp = F(settings, "rampup");
                    arg->iOnDelay = (int)F(settings, "ondelay");
                    rt->pRDB = arg;
                    break;
                case "hres":
                    HRESALMRUNTIME* hres = Block<HRESALMRUNTIME>(sizeof(HRESALMRUNTIME));
                    rt = (ALMRUNTIME*)hres;
                    rt->iClass = AlarmEvaluatorFactory.ClassHighResolution;
                    hres->RDB = Block<HresAlarmDatabase>(sizeof(HresAlarmDatabase));
                    Source(&hres->RDB->Var, settings, "var");
                    Source(&hres->RDB->Timer, settings, "timer");
                    hres->Init = (byte)F(settings, "init");
                    break;
                default:
                    throw new ArgumentException("unknown alarm kind " + kind);
            }
            IAlarmEvaluator evaluator = _factory.GetEvaluator(rt);
            Alarms[name] = (IntPtr)rt;
            evaluator.OnStateChanged += (sender, e) => Print(name, sender, e);
            new Task(Queue, t => evaluator.Subscribe(PollTime, 0)).EnqueueAndWait();
            return evaluator;
        }

        /// <summary>Prints a state change: state word, quality, and the value and setpoint of an analog alarm, the on and off times of a high-resolution one.</summary>
        private static void Print(string name, IAlarmEvaluator sender, IAlarmEvaluator.StateChangedArgs e)
        {
            string text = string.Format("{0}: state 0x{1:X4} quality 0x{2:X4}", name, e.State, e.Quality);
            var analog = e as IAlarmEvaluator.AnalogStateChangedArgs;
            if (analog != null)
                text += string.Format(" value {0} setpoint {1}", analog.Value, analog.Setpoint);
            if (sender.AlarmRuntime->iClass == AlarmEvaluatorFactory.ClassHighResolution)
            {
                uint on, onMs, off, offMs;
                AlmRuntimeGetTimes(sender.AlarmRuntime, &on, &onMs, &off, &offMs);
                text += string.Format(" on {0:HH:mm:ss}.{1:D3} off {2:HH:mm:ss}.{3:D3}",
                    DateTimeOffset.FromUnixTimeSeconds(on).UtcDateTime, onMs, DateTimeOffset.FromUnixTimeSeconds(off).UtcDateTime, offMs);
            }
            Console.WriteLine(text);
        }
    }
}
