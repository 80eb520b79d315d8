// Stand-in for HarmonyX's Patches and Patch: a snapshot of the patches on one method, as Lib.Harmony holds them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace HarmonyLib
{
    public class Patches
    {
        public readonly ReadOnlyCollection<Patch> Prefixes;
        public readonly ReadOnlyCollection<Patch> Postfixes;
        public readonly ReadOnlyCollection<Patch> Transpilers;
        public readonly ReadOnlyCollection<Patch> Finalizers;
        // Lib.Harmony has no IL manipulators: always empty.
        public readonly ReadOnlyCollection<Patch> ILManipulators;

        internal Patches(IList<Patch> prefixes, IList<Patch> postfixes, IList<Patch> transpilers,
            IList<Patch> finalizers, IList<string> owners)
        {
            Prefixes = new ReadOnlyCollection<Patch>(prefixes);
            Postfixes = new ReadOnlyCollection<Patch>(postfixes);
            Transpilers = new ReadOnlyCollection<Patch>(transpilers);
            Finalizers = new ReadOnlyCollection<Patch>(finalizers);
            ILManipulators = new ReadOnlyCollection<Patch>(new Patch[0]);
            Owners = new ReadOnlyCollection<string>(owners);
        }

        /// <summary>The Harmony ids that own at least one patch on the method.</summary>
        public ReadOnlyCollection<string> Owners { get; }
    }

    public class Patch
    {
        public readonly int index;
        public readonly string owner;
        public readonly int priority;
        public readonly string[] before;
        public readonly string[] after;
        public readonly bool debug;

        internal Patch(MethodInfo patchMethod, int index, string owner, int priority, string[] before, string[] after, bool debug)
        {
            PatchMethod = patchMethod;
            this.index = index;
            this.owner = owner;
            this.priority = priority;
            this.before = before;
            this.after = after;
            this.debug = debug;
        }

        /// <summary>The user's patch method (for a transpiler: the user's transpiler, not the bridge).</summary>
        public MethodInfo PatchMethod { get; }

        public override string ToString() =>
            $"Patch[{PatchMethod?.DeclaringType?.FullName}.{PatchMethod?.Name}, owner={owner}, priority={priority}, index={index}]";
    }
}
