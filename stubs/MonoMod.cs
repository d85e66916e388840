// Stand-in for MonoMod: ILHook with its ILContext and ILCursor (applied through a Lib.Harmony transpiler),
// ModInterop, and the hook chain behind the generated On.* hooks. Only the members the mod uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Code = Mono.Cecil.Cil.Code;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace MonoMod.Utils
{
    /// <summary>
    /// The hooks of one host method, run as a chain around its body: each is given the next as orig,
    /// the last added outermost.
    /// </summary>
    public class HookList<THook, TOrig> where THook : Delegate where TOrig : Delegate
    {
        private readonly List<THook> hooks = new();
        private readonly Func<THook, TOrig, TOrig> bind;
        public HookList(Func<THook, TOrig, TOrig> bind) { this.bind = bind; }
        public void Add(THook hook) => hooks.Add(hook);
        public void Remove(THook hook) => hooks.Remove(hook);
        public TOrig Chain(TOrig body)
        {
            foreach (THook hook in hooks.ToArray()) body = bind(hook, body);
            return body;
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    /// <summary>The method's body as Mono.Cecil instructions, each linked to its neighbours.</summary>
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public readonly List<Instruction> Instrs;
        internal ILContext(List<Instruction> instrs) { Instrs = instrs; Relink(); }

        internal void Relink()
        {
            for (int i = 0; i < Instrs.Count; i++)
            {
                Instrs[i].Previous = i > 0 ? Instrs[i - 1] : null;
                Instrs[i].Next = i + 1 < Instrs.Count ? Instrs[i + 1] : null;
            }
        }
    }

    public class ILCursor
    {
        private readonly ILContext context;
        /// <summary>Instructions are emitted before the one at this index.</summary>
        public int Index;
        public ILCursor(ILContext context) { this.context = context; }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> instrs = context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                if (predicates.Select((match, j) => match(instrs[i + j])).All(matched => matched))
                {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(opcode, null);

        /// <summary>Emits a call of the delegate's static method.</summary>
        public ILCursor EmitDelegate<T>(T cb) where T : Delegate => Insert(OpCodes.Call, cb.Method);

        private ILCursor Insert(OpCode opcode, object operand)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            context.Instrs.Insert(Index++, instr);
            context.Relink();
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdstr(this Instruction instr, string value)
            => instr.OpCode == OpCodes.Ldstr && instr.Operand as string == value;

        /// <summary>
        /// A long-form local operand is read as LocalVariableInfo, the reflection type Harmony
        /// hands over, where MonoMod's matcher reads a Mono.Cecil variable reference.
        /// </summary>
        public static bool MatchLdloc(this Instruction instr, int index) => index == instr.OpCode.Code switch
        {
            Code.Ldloc_0 => 0,
            Code.Ldloc_1 => 1,
            Code.Ldloc_2 => 2,
            Code.Ldloc_3 => 3,
            Code.Ldloc_S or Code.Ldloc => (instr.Operand as LocalVariableInfo)?.LocalIndex,
            _ => null
        };

        public static bool MatchNewobj<T>(this Instruction instr)
            => instr.OpCode == OpCodes.Newobj && instr.Operand is ConstructorInfo ctor && ctor.DeclaringType == typeof(T);
    }
}

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// Rewrites a method's body with a manipulator: a Harmony transpiler hands the body to it as Mono.Cecil
    /// instructions and compiles what it leaves. Dispose takes the manipulator off again.
    /// </summary>
    public class ILHook : IDisposable
    {
        private static readonly Harmony harmony = new("MonoMod.RuntimeDetour.ILHook");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new();
        private static readonly Dictionary<short, System.Reflection.Emit.OpCode> reflectionOpCodes = OpCodesOf<System.Reflection.Emit.OpCode>(typeof(System.Reflection.Emit.OpCodes), o => o.Value);
        private static readonly Dictionary<short, OpCode> cecilOpCodes = OpCodesOf<OpCode>(typeof(OpCodes), o => o.Value);

        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method;
            this.manipulator = manipulator;
            if (!manipulators.TryGetValue(method, out var list)) manipulators[method] = list = new();
            list.Add(manipulator);
            Repatch(method);
        }

        public void Dispose()
        {
            manipulators[method].Remove(manipulator);
            Repatch(method);
        }

        private static void Repatch(MethodBase method)
        {
            if (Harmony.GetPatchInfo(method) != null) harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            if (manipulators[method].Count > 0)
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            Dictionary<Instruction, CodeInstruction> originals = new();
            ILContext context = new(instructions.Select(code =>
            {
                Instruction instr = Instruction.Create(OpCodes.Nop);
                instr.OpCode = cecilOpCodes[code.opcode.Value];
                // The operand stays the reflection object Harmony gave, such as a MethodInfo,
                // FieldInfo or Label, where MonoMod's ILContext holds Mono.Cecil references. So a
                // manipulator's matchers and emitted operands must use reflection types.
                instr.Operand = code.operand;
                originals[instr] = code;
                return instr;
            }).ToList());
            foreach (ILContext.Manipulator manipulator in manipulators[original].ToArray()) manipulator(context);
            return context.Instrs.Select(instr =>
            {
                // Labels and exception blocks stay on the instructions that had them.
                CodeInstruction code = originals.TryGetValue(instr, out var kept) ? kept : new CodeInstruction(System.Reflection.Emit.OpCodes.Nop);
                code.opcode = reflectionOpCodes[instr.OpCode.Value];
                code.operand = instr.Operand;
                return code;
            }).ToList();
        }

        private static Dictionary<short, T> OpCodesOf<T>(Type holder, Func<T, short> value)
            => holder.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (T)f.GetValue(null)).ToDictionary(value);
    }
}

namespace MonoMod.ModInterop
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModExportNameAttribute : Attribute
    {
        public readonly string Name;
        public ModExportNameAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ModImportNameAttribute : Attribute
    {
        public readonly string Name;
        public ModImportNameAttribute(string name) { Name = name; }
    }

    public static class ModInteropManager
    {
        private static readonly Dictionary<string, MethodInfo> exports = new();

        /// <summary>
        /// Registers an export type's public static methods as "Name.Method", and fills an import type's static
        /// delegate fields from the exports registered so far.
        /// </summary>
        public static void ModInterop(this Type type)
        {
            if (type.GetCustomAttribute<ModExportNameAttribute>() is { } export)
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    exports[export.Name + "." + method.Name] = method;
            // MonoMod keeps an import type's fields and fills them again whenever a matching
            // export is registered later. Here each field is filled only during this call, so an
            // export registered after the import leaves its field as it was.
            if (type.GetCustomAttribute<ModImportNameAttribute>() is { } import)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && exports.TryGetValue(import.Name + "." + field.Name, out MethodInfo method))
                        field.SetValue(null, method.CreateDelegate(field.FieldType));
        }
    }
}
