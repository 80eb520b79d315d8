// Stand-in for HarmonyX's CodeInstruction: one IL instruction as a transpiler sees it (opcode, operand, labels).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace HarmonyLib
{
    public class CodeInstruction
    {
        public OpCode opcode;
        public object operand;
        public List<Label> labels = new List<Label>();
        // Lib.Harmony's exception blocks of this instruction, carried through a transpiler unchanged.
        internal object blocks;

        public CodeInstruction(OpCode opcode, object operand = null)
        {
            this.opcode = opcode;
            this.operand = operand;
        }

        /// <summary>True when this is a call or callvirt of exactly that method.</summary>
        public bool Calls(MethodInfo method)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            return (opcode == OpCodes.Call || opcode == OpCodes.Callvirt) && Equals(operand, method);
        }

        public override string ToString() => operand == null ? opcode.ToString() : opcode + " " + operand;
    }
}
