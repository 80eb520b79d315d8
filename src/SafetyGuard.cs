using System;
using System.Linq.Expressions;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using BepInEx.Logging;

namespace ValPerfMonitor {
    // Keeps a patch failure from taking the game process down.
    //   1. BEFORE each method is hooked we write its full signature to a crumb file.
    //      If the process dies while hooking, the crumb survives the crash.
    //      On startup that crumb is read back and the named method goes on a skip list,
    //      so the next start does not try it.
    //   2. Validate loads the method's type chain, runs its class constructor and checks
    //      its signature and body up front, so such failures are caught and recorded
    //      as rejections instead.
    internal sealed class SafetyGuard {
        private readonly ManualLogSource _log;
        private readonly string _crumbPath;
        private readonly string _skipPath;
        private StreamWriter _crumb;
        /// <summary>
        /// Entries use the Key format, one per non-comment line of the skip file.
        /// </summary>
        private readonly HashSet<string> _skip = new HashSet<string>(StringComparer.Ordinal);
        // declaring type, name and arity of each skipped method: a method with the same
        // shape (for instance in another assembly) is treated as skipped too
        private readonly Dictionary<string, string> _skipCopies = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<string> Rejected = new List<string>();

        public SafetyGuard(string folder, ManualLogSource log) {
            _log = log;
            _crumbPath = Path.Combine(folder, "hooking-in-progress.txt");
            _skipPath = Path.Combine(folder, "skip-methods.txt");
            try {
                Directory.CreateDirectory(folder);
                if (File.Exists(_skipPath)) {
                    foreach (var l in File.ReadAllLines(_skipPath))
                        if (l.Length > 0 && !l.StartsWith("#")) _skip.Add(l.Trim());
                }
                if (File.Exists(_crumbPath)) {
                    // The last line is the method that was being hooked when the game went away.
                    // It never finished, so it is skipped from now on.
                    var killer = File.ReadAllLines(_crumbPath).LastOrDefault(l => l.Length > 2);
                    // Deleted as soon as it is read, so one crash adds at most one skip entry.
                    File.Delete(_crumbPath);
                    if (killer != null) {
                        // Drops the kind character and space written by Before: "P asm|T|M()"
                        // becomes "asm|T|M()".
                        var key = killer.Substring(2);
                        // Add returns false for a key already listed, so the file gets no
                        // duplicate line. The header comment is only written when the file is
                        // created.
                        if (_skip.Add(key))
                            File.AppendAllText(_skipPath, (File.Exists(_skipPath) ? "" :
                                "# Methods ValPerfMonitor will never hook (added automatically after a crash). Delete a line to retry it.\n") + key + "\n");
                        _log.LogWarning("The game closed unexpectedly last time while hooking: " + key + ". " +
                                        "That method will be skipped from now on (see " + _skipPath + ").");
                    }
                }
            } catch (Exception ex) { _log.LogWarning("Safety files could not be read: " + ex.Message); }
        }

        /// <summary>
        /// For example "Asm|Ns.Type|Run(Int32,String)". Parameter types use short names, and "?"
        /// stands in when the parameters cannot be read.
        /// </summary>
        public static string Key(MethodBase m) {
            var t = m.DeclaringType;
            string ps;
            try { ps = string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)); } catch { ps = "?"; }
            // Include the owning assembly, so the key names exactly one method.
            return (t?.Assembly.GetName().Name) + "|" + (t?.FullName) + "|" + m.Name + "(" + ps + ")";
        }

        public bool IsSkipped(MethodBase m) {
            if (_skip.Count == 0) return false;
            if (_skip.Contains(Key(m))) return true;
            // treat a method with the same type, name and arity as a skipped one the same way
            string sig = CopySignature(m);
            // _skipCopies is filled only by Prime; before Prime runs, only exact keys match.
            if (sig != null && _skipCopies.TryGetValue(sig, out var original)) {
                _log.LogInfo("Skipping " + Key(m) + ": same library method as " + original + ", which crashed the game when hooked.");
                return true;
            }
            return false;
        }
        private static string CopySignature(MethodBase m) {
            // Arity only: overloads with the same parameter count share one signature. null means
            // no copy match is possible.
            try { return (m.DeclaringType?.FullName) + "|" + m.Name + "|" + m.GetParameters().Length; } catch { return null; }
        }

        // Resolve every skipped method to its MethodInfo and remember it by its
        // declaring type, name and arity, so that IsSkipped recognises such methods too.
        public void Prime() {
            if (_skip.Count == 0) return;
            // Only assemblies loaded at this point are searched. Keys naming other assemblies stay
            // unresolved.
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var key in _skip) {
                try {
                    var p = key.Split('|');                // asm|Type|Name(args)
                    if (p.Length < 3) continue;
                    var ty = asms.FirstOrDefault(a => a.GetName().Name == p[0])?.GetType(p[1], false);
                    if (ty == null) continue;
                    // A key part without '(' throws here, and that entry is ignored by the catch.
                    var name = p[2].Substring(0, p[2].IndexOf('('));
                    // GetMethods returns no constructors, so a skipped constructor is matched only
                    // by its exact key.
                    foreach (var mi in ty.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly)
                                         .Where(x => x.Name == name && Key(x) == key)) {
                        var sig = CopySignature(mi);
                        // When two keys share a signature, the later one is named as the original.
                        if (sig != null) _skipCopies[sig] = key;
                    }
                } catch { }
            }
        }

        // name each method BEFORE it is hooked, flushed at once, so whatever killed the process is named
        public void Before(char kind, MethodBase m) {
            try {
                // Created on the first hook, replacing any old crumb. AutoFlush writes each line
                // out before hooking starts.
                if (_crumb == null) _crumb = new StreamWriter(_crumbPath, false) { AutoFlush = true };
                _crumb.WriteLine(kind.ToString() + " " + Key(m));
            } catch { }
        }
        public void AllDone() {
            // A clean finish removes the crumb, so the next start adds nothing to the skip list.
            if (_crumb == null) return;                    // nothing was hooked
            try {
                _crumb?.Dispose();
                _crumb = null;
                if (File.Exists(_crumbPath)) File.Delete(_crumbPath);
            } catch { }
        }

        // Checks a method before it is hooked. Any failure while loading its types or running
        // its class constructor is caught here and recorded as a rejection.
        public bool Validate(MethodBase m, bool runClassConstructor = true) {
            try {
                var ty = m.DeclaringType;
                if (ty == null) return Reject(m, "no declaring type");
                // An open generic class has no concrete type whose constructor could run.
                if (ty.ContainsGenericParameters) return Reject(m, "open generic class");

                // Load every type in the inheritance chain.
                for (Type t = ty; t != null; t = t.BaseType) { var _ = t.TypeHandle; }

                // Run the declaring type's class constructor, so a throwing one surfaces here.
                if (runClassConstructor)
                    RuntimeHelpers.RunClassConstructor(ty.TypeHandle);

                // Load the parameter and return types.
                foreach (var pi in m.GetParameters()) { var _ = pi.ParameterType; }
                if (m is MethodInfo mi) { var _ = mi.ReturnType; }

                // Abstract members and extern entry points have no body to rewrite.
                if (m.GetMethodBody() == null) return Reject(m, "no method body");
                return true;
            } catch (Exception ex) {
                // unwrap to the exception that actually went wrong
                for (; (ex is TargetInvocationException || ex is TypeInitializationException) && ex.InnerException != null; ex = ex.InnerException) { }
                return Reject(m, ex.GetType().Name + ": " + ex.Message);
            }
        }
        private bool Reject(MethodBase m, string why) {
            Rejected.Add(Key(m) + "  (" + why + ")");
            return false;
        }
    }
}
