// Stand-in for the Matrox Imaging Library: a blob, code or edge context (its controls and code models) and its file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    internal sealed class MilControlContext
    {
        private readonly Dictionary<long, double> _controls = new Dictionary<long, double>();

        private MilControlContext(string kind, MIL_ID ownerSystem)
        {
            Kind = kind;
            OwnerSystem = ownerSystem;
        }

        public string Kind { get; }
        public MIL_ID OwnerSystem { get; }

        // Code types of the code models, in the order they were added.
        public List<long> Models { get; } = new List<long>();

        public static MIL_ID Alloc(string kind, MIL_ID ownerSystem) => MilObjects.Add(new MilControlContext(kind, ownerSystem));

        public static MilControlContext Get(MIL_ID id, string kind)
        {
            MilControlContext context = MilObjects.Get<MilControlContext>(id);
            if (context.Kind != kind)
            {
                throw new InvalidOperationException($"MIL id {id} is a {context.Kind}, not a {kind}");
            }
            return context;
        }

        // Frees a context of this kind or a result of type TResult.
        public static void Free<TResult>(MIL_ID id, string kind) where TResult : class
        {
            if (MilObjects.TryGet<TResult>(id) == null)
            {
                Get(id, kind);
            }
            MilObjects.Remove(id);
        }

        public void Set(long type, double value) => _controls[MIL.BaseCode(type)] = value;

        // A control never set reads M_DEFAULT.
        public double Get(long type) => _controls.TryGetValue(MIL.BaseCode(type), out double value) ? value : MIL.M_DEFAULT;

        public double Inquire(long type) => MIL.BaseCode(type) == MIL.M_OWNER_SYSTEM ? (long)OwnerSystem : Get(type);

        // A text file: the kind, then one line "control <type> <value>" or "model <code type>" each.
        public void Save(string fileName)
        {
            var lines = new List<string> { Kind };
            lines.AddRange(_controls.Select(c => string.Format(CultureInfo.InvariantCulture, "control {0} {1:R}", c.Key, c.Value)));
            lines.AddRange(Models.Select(m => "model " + m));
            File.WriteAllLines(fileName, lines);
        }

        public static MIL_ID Restore(string fileName, string kind, MIL_ID ownerSystem)
        {
            string[] lines = File.ReadAllLines(fileName);
            if (lines.Length == 0 || lines[0] != kind)
            {
                throw new IOException($"{fileName} is not a {kind} file");
            }
            var context = new MilControlContext(kind, ownerSystem);
            foreach (string[] fields in lines.Skip(1).Select(line => line.Split(' ')))
            {
                if (fields[0] == "control")
                {
                    context.Set(long.Parse(fields[1]), double.Parse(fields[2], CultureInfo.InvariantCulture));
                }
                else
                {
                    context.Models.Add(long.Parse(fields[1]));
                }
            }
            return MilObjects.Add(context);
        }
    }
}
