// Working replacement for the MonoMod members that the plugin calls (Hook, ILHook, ILContext,
// ILCursor, ReflectionHelper), which no registry here serves. It hands on to Lib.Harmony, which
// patches the methods, and to Mono.Cecil, whose types carry the IL that a manipulator edits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using SRE = System.Reflection.Emit;

namespace MonoMod.Utils
{
    public static class ReflectionHelper
    {
        // The reflection member that each Cecil reference made by an ILContext stands for.
        internal static readonly Dictionary<MemberReference, MemberInfo> Members = new(ReferenceEqualityComparer.Instance);

        public static MethodBase ResolveReflection(this MethodReference method) =>
            Members.TryGetValue(method, out var member) ? (MethodBase)member : throw new ArgumentException($"Unknown method {method.FullName}");
    }
}

namespace MonoMod.RuntimeDetour
{
    // Runs `to` in place of `from`; `to` takes a delegate that calls the original, then from's
    // arguments (the instance first).
    public class Hook
    {
        static readonly Harmony harmony = new("MonoMod.RuntimeDetour");
        static readonly List<(MethodBase From, MethodInfo To, Delegate Orig)> hooks = new();
        [ThreadStatic] static int bypass;

        public Hook(MethodBase from, MethodInfo to)
        {
            int id;
            lock (hooks)
            {
                id = hooks.Count + 1;
                hooks.Add((from, to, Original(from, to.GetParameters()[0].ParameterType, id)));
            }
            harmony.Patch(from, transpiler: new HarmonyMethod(typeof(Hook), nameof(Transpile)));
        }

        // A delegate that calls `from` once past its hook.
        static Delegate Original(MethodBase from, Type delegateType, int id)
        {
            var parameters = delegateType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var args = from.IsStatic ? parameters : parameters.Skip(1);
            var call = Expression.Call(from.IsStatic ? null : parameters[0], (MethodInfo)from, args);
            var pass = Expression.Assign(Expression.Field(null, typeof(Hook).GetField(nameof(bypass), BindingFlags.NonPublic | BindingFlags.Static)), Expression.Constant(id));
            return Expression.Lambda(delegateType, Expression.Block(pass, call), parameters).Compile();
        }

        public static bool Enter(int id)
        {
            if (bypass != id) return true;
            bypass = 0;
            return false;
        }

        public static Delegate Orig(int id) => hooks[id - 1].Orig;

        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original, SRE.ILGenerator generator)
        {
            var body = instructions.ToList();
            for (var id = 1; id <= hooks.Count; id++)
            {
                var (from, to, orig) = hooks[id - 1];
                if (from != original) continue;
                var originalBody = generator.DefineLabel();
                var head = new List<CodeInstruction>
                {
                    new(SRE.OpCodes.Ldc_I4, id),
                    new(SRE.OpCodes.Call, typeof(Hook).GetMethod(nameof(Enter))),
                    new(SRE.OpCodes.Brfalse, originalBody),
                    new(SRE.OpCodes.Ldc_I4, id),
                    new(SRE.OpCodes.Call, typeof(Hook).GetMethod(nameof(Orig))),
                    new(SRE.OpCodes.Castclass, orig.GetType())
                };
                var count = original.GetParameters().Length + (original.IsStatic ? 0 : 1);
                for (var i = 0; i < count; i++) head.Add(new(SRE.OpCodes.Ldarg, (short)i));
                head.Add(new(SRE.OpCodes.Call, to));
                head.Add(new(SRE.OpCodes.Ret));
                body[0].labels.Add(originalBody);
                body.InsertRange(0, head);
            }
            return body;
        }
    }

    // Lets the manipulator edit `from`'s IL as Cecil instructions; the edited IL is what runs.
    public class ILHook
    {
        static readonly Harmony harmony = new("MonoMod.RuntimeDetour.ILHook");
        static readonly List<(MethodBase From, ILContext.Manipulator Manipulator)> hooks = new();

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            lock (hooks) hooks.Add((from, manipulator));
            harmony.Patch(from, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpile)));
        }

        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original, SRE.ILGenerator generator)
        {
            var body = instructions.ToList();
            foreach (var (_, manipulator) in hooks.Where(h => h.From == original))
            {
                var il = new ILContext(original, body);
                manipulator(il);
                body = il.ToHarmony(generator);
            }
            return body;
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        static readonly Dictionary<short, Mono.Cecil.Cil.OpCode> cecilOps = typeof(Mono.Cecil.Cil.OpCodes).GetFields()
            .Select(f => (Mono.Cecil.Cil.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        static readonly Dictionary<short, SRE.OpCode> reflectionOps = typeof(SRE.OpCodes).GetFields()
            .Select(f => (SRE.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        readonly ModuleDefinition module = ModuleDefinition.CreateModule("ILContext", ModuleKind.Dll);
        readonly Dictionary<Instruction, CodeInstruction> origin = new();

        public MethodDefinition Method { get; }
        public IList<Instruction> Instrs => Method.Body.Instructions;

        internal ILContext(MethodBase method, List<CodeInstruction> body)
        {
            var returns = method is MethodInfo m ? m.ReturnType : typeof(void);
            Method = new MethodDefinition(method.Name, method.IsStatic ? Mono.Cecil.MethodAttributes.Static : 0, module.ImportReference(returns))
            {
                HasThis = !method.IsStatic
            };
            foreach (var p in method.GetParameters())
                Method.Parameters.Add(new ParameterDefinition(p.Name, 0, module.ImportReference(p.ParameterType)));
            foreach (var ci in body)
            {
                var instruction = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
                instruction.OpCode = cecilOps[ci.opcode.Value];
                instruction.Operand = ci.operand is MethodBase target ? Import(target) : ci.operand;
                origin[instruction] = ci;
                Instrs.Add(instruction);
            }
        }

        internal MethodReference Import(MethodBase method)
        {
            MethodReference reference;
            try
            {
                reference = method is MethodInfo info ? module.ImportReference(info) : module.ImportReference(method);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException)
            {
                reference = new MethodReference(method.Name, module.TypeSystem.Void);
            }
            MonoMod.Utils.ReflectionHelper.Members[reference] = method;
            return reference;
        }

        internal List<CodeInstruction> ToHarmony(SRE.ILGenerator generator)
        {
            var labels = new Dictionary<Instruction, SRE.Label>();
            SRE.Label LabelOf(Instruction target) => labels.TryGetValue(target, out var l) ? l : labels[target] = generator.DefineLabel();

            var result = new List<CodeInstruction>();
            foreach (var instruction in Instrs)
            {
                var op = reflectionOps[instruction.OpCode.Value];
                object operand = instruction.Operand switch
                {
                    MethodReference reference => MonoMod.Utils.ReflectionHelper.ResolveReflection(reference),
                    ParameterDefinition p when op.OperandType == SRE.OperandType.ShortInlineVar => (byte)p.Sequence,
                    ParameterDefinition p => (short)p.Sequence,
                    Instruction target => LabelOf(target),
                    var other => other
                };
                if (!origin.TryGetValue(instruction, out var ci)) origin[instruction] = ci = new CodeInstruction(op);
                ci.opcode = op;
                ci.operand = operand;
                result.Add(ci);
            }
            foreach (var (target, label) in labels)
                origin[target].labels.Add(label);
            return result;
        }
    }

    public class ILCursor
    {
        readonly ILContext context;

        public ILCursor(ILContext context) => this.context = context;

        public int Index { get; set; }
        public Instruction Next => Index < context.Instrs.Count ? context.Instrs[Index] : null;

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (var i = Index; i + predicates.Length <= context.Instrs.Count; i++)
            {
                if (predicates.Where((match, j) => !match(context.Instrs[i + j])).Any()) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                return true;
            }
            return false;
        }

        // Inserts before Next; branches to Next still land on Next.
        ILCursor Insert(Instruction instruction)
        {
            context.Instrs.Insert(Index++, instruction);
            return this;
        }

        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, ParameterDefinition parameter) => Insert(Instruction.Create(opcode, parameter));
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, int value) => Insert(Instruction.Create(opcode, value));
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, MethodBase method) => Insert(Instruction.Create(opcode, context.Import(method)));
    }
}
