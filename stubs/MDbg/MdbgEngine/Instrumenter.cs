// Stand-in for Microsoft's MDbg engine (Microsoft.Samples.Debugging.*), which cannot be had here.
// Reads the script's executable and portable PDB with Mono.Cecil and inserts, before each sequence point,
// a call to SequencePointHook with the method's locals and arguments boxed in arrays; after the call the
// values are stored back, and the hook's answer may move execution to another sequence point. The script's
// calls to Debugger.Log go to the hook too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
    internal static class Instrumenter
    {
        private const string DebuggerLog = "System.Void System.Diagnostics.Debugger::Log(System.Int32,System.String,System.String)";

        public static byte[] Instrument(MDbgProcess process, string path, out List<InstrumentedMethod> methods)
        {
            methods = new List<InstrumentedMethod>();
            // Without a PDB beside the executable, no method has sequence points and nothing is
            // instrumented, so the script runs with no stops, steps or log messages; MDbg can
            // still stop and inspect a process that has no symbols.
            var hasSymbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
            var parameters = new ReaderParameters { InMemory = true, ReadSymbols = hasSymbols };
            if (hasSymbols)
            {
                parameters.SymbolReaderProvider = new PortablePdbReaderProvider();
            }

            using (var module = ModuleDefinition.ReadModule(path, parameters))
            {
                var hook = module.ImportReference(typeof(SequencePointHook).GetMethod(nameof(SequencePointHook.OnSequencePoint)));
                var log = module.ImportReference(typeof(SequencePointHook).GetMethod(nameof(SequencePointHook.OnLog)));
                var instrumented = new List<(MethodDefinition, InstrumentedMethod)>();
                foreach (var method in module.GetTypes().SelectMany(x => x.Methods)
                    .Where(x => x.HasBody && x.DebugInformation.HasSequencePoints).ToList())
                {
                    var info = Instrument(process, method, hook, log);
                    instrumented.Add((method, info));
                    methods.Add(info);
                }

                using (var stream = new MemoryStream())
                {
                    module.Write(stream);
                    foreach (var (method, info) in instrumented)
                    {
                        // Writing renumbers the methods; the loaded assembly resolves the new tokens.
                        info.Token = method.MetadataToken.ToInt32();
                    }

                    return stream.ToArray();
                }
            }
        }

        private static InstrumentedMethod Instrument(MDbgProcess process, MethodDefinition method, MethodReference hook, MethodReference log)
        {
            var body = method.Body;
            var module = method.Module;
            var regions = body.ExceptionHandlers.SelectMany(x => new[]
            {
                (x.TryStart.Offset, x.TryEnd?.Offset ?? int.MaxValue),
                (x.FilterStart?.Offset ?? x.HandlerStart.Offset, x.HandlerEnd?.Offset ?? int.MaxValue)
            }).ToList();
            var sequencePoints = method.DebugInformation.SequencePoints.Where(x => !x.IsHidden)
                .GroupBy(x => x.Offset).Select(x => x.First())
                .Select(x => new SequencePointInfo
                {
                    Offset = x.Offset,
                    Document = Path.GetFullPath(x.Document.Url),
                    StartLine = x.StartLine,
                    EndLine = x.EndLine,
                    StartColumn = x.StartColumn,
                    EndColumn = x.EndColumn,
                    IsInProtectedRegion = regions.Any(r => x.Offset >= r.Item1 && x.Offset < r.Item2)
                }).ToList();
            var locals = new List<LocalInfo>();
            CollectLocals(method.DebugInformation.Scope, locals);
            var info = new InstrumentedMethod(process, sequencePoints, locals);

            body.SimplifyMacros();
            var original = body.Instructions.ToList();
            var byOffset = original.ToDictionary(x => x.Offset);
            var variables = body.Variables.ToList();
            var localsArray = new VariableDefinition(module.ImportReference(typeof(object[])));
            var argumentsArray = new VariableDefinition(module.ImportReference(typeof(object[])));
            var jump = new VariableDefinition(module.TypeSystem.Int32);
            body.Variables.Add(localsArray);
            body.Variables.Add(argumentsArray);
            body.Variables.Add(jump);
            body.InitLocals = true;
            var jumpTargets = info.JumpTargets.Select(x => byOffset[x]).ToArray();
            var il = body.GetILProcessor();

            foreach (var sequencePoint in sequencePoints)
            {
                var target = byOffset[sequencePoint.Offset];
                var block = new List<Instruction>();
                block.Add(il.Create(OpCodes.Ldc_I4, variables.Count));
                block.Add(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
                block.Add(il.Create(OpCodes.Stloc, localsArray));
                // Locals that cannot be boxed, such as by-refs, pointers, pinned locals and spans,
                // are never copied out, so they cannot be read or changed here; the runtime's
                // debugger reads such locals too.
                foreach (var variable in variables.Where(x => CanBox(x.VariableType) && !x.IsPinned))
                {
                    block.AddRange(Box(il, localsArray, variable.Index, il.Create(OpCodes.Ldloc, variable), variable.VariableType));
                }

                var thisSlot = method.HasThis ? 1 : 0;
                block.Add(il.Create(OpCodes.Ldc_I4, method.Parameters.Count + thisSlot));
                block.Add(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
                block.Add(il.Create(OpCodes.Stloc, argumentsArray));
                // This leaves out the this of a value type, so struct methods show no this, while
                // the runtime's debugger gives it as argument 0.
                if (method.HasThis && !method.DeclaringType.IsValueType)
                {
                    block.AddRange(Box(il, argumentsArray, 0, il.Create(OpCodes.Ldarg_0), method.DeclaringType));
                }

                foreach (var parameter in method.Parameters.Where(x => CanBox(x.ParameterType)))
                {
                    block.AddRange(Box(il, argumentsArray, parameter.Index + thisSlot, il.Create(OpCodes.Ldarg, parameter), parameter.ParameterType));
                }

                block.Add(il.Create(OpCodes.Ldc_I4, info.Id));
                block.Add(il.Create(OpCodes.Ldc_I4, sequencePoint.Offset));
                block.Add(il.Create(OpCodes.Ldloc, localsArray));
                block.Add(il.Create(OpCodes.Ldloc, argumentsArray));
                block.Add(il.Create(OpCodes.Call, hook));
                block.Add(il.Create(OpCodes.Stloc, jump));
                foreach (var variable in variables.Where(x => CanBox(x.VariableType) && !x.IsPinned))
                {
                    block.AddRange(Unbox(il, localsArray, variable.Index, variable.VariableType));
                    block.Add(il.Create(OpCodes.Stloc, variable));
                }

                foreach (var parameter in method.Parameters.Where(x => CanBox(x.ParameterType)))
                {
                    block.AddRange(Unbox(il, argumentsArray, parameter.Index + thisSlot, parameter.ParameterType));
                    block.Add(il.Create(OpCodes.Starg, parameter));
                }

                if (!sequencePoint.IsInProtectedRegion && jumpTargets.Length > 0)
                {
                    block.Add(il.Create(OpCodes.Ldloc, jump));
                    block.Add(il.Create(OpCodes.Switch, jumpTargets));
                }

                foreach (var instruction in block)
                {
                    il.InsertBefore(target, instruction);
                }

                Retarget(body, original, target, block[0]);
            }

            // Only direct calls inside instrumented methods are redirected, so Debugger.Log from
            // other methods or assemblies posts no message here; the runtime reports each such
            // call to an attached debugger.
            foreach (var call in original.Where(x => x.OpCode == OpCodes.Call && (x.Operand as MethodReference)?.FullName == DebuggerLog))
            {
                // Debugger.Log(level, category, message) becomes OnLog(level, category, message, method id).
                call.OpCode = OpCodes.Ldc_I4;
                call.Operand = info.Id;
                il.InsertAfter(call, il.Create(OpCodes.Call, log));
            }

            body.OptimizeMacros();
            return info;
        }

        private static void CollectLocals(ScopeDebugInformation scope, List<LocalInfo> locals)
        {
            if (scope == null)
            {
                return;
            }

            foreach (var variable in scope.Variables.Where(x => !x.IsDebuggerHidden))
            {
                locals.Add(new LocalInfo
                {
                    Index = variable.Index,
                    Name = variable.Name,
                    ScopeStart = scope.Start.Offset,
                    ScopeEnd = scope.End.IsEndOfMethod ? int.MaxValue : scope.End.Offset
                });
            }

            foreach (var child in scope.Scopes)
            {
                CollectLocals(child, locals);
            }
        }

        private static bool CanBox(TypeReference type)
        {
            return !type.IsByReference && !type.IsPointer && !type.IsFunctionPointer && !type.IsPinned
                && type.FullName != "System.TypedReference" && type.FullName != "System.ArgIterator"
                && type.FullName != "System.RuntimeArgumentHandle"
                && !type.FullName.StartsWith("System.Span`1") && !type.FullName.StartsWith("System.ReadOnlySpan`1");
        }

        private static IEnumerable<Instruction> Box(ILProcessor il, VariableDefinition array, int index, Instruction load, TypeReference type)
        {
            yield return il.Create(OpCodes.Ldloc, array);
            yield return il.Create(OpCodes.Ldc_I4, index);
            yield return load;
            if (type.IsValueType || type.IsGenericParameter)
            {
                yield return il.Create(OpCodes.Box, type);
            }

            yield return il.Create(OpCodes.Stelem_Ref);
        }

        private static IEnumerable<Instruction> Unbox(ILProcessor il, VariableDefinition array, int index, TypeReference type)
        {
            yield return il.Create(OpCodes.Ldloc, array);
            yield return il.Create(OpCodes.Ldc_I4, index);
            yield return il.Create(OpCodes.Ldelem_Ref);
            yield return il.Create(OpCodes.Unbox_Any, type);
        }

        // Branches and protected regions that led to the sequence point now lead to its hook call.
        private static void Retarget(MethodBody body, List<Instruction> original, Instruction from, Instruction to)
        {
            foreach (var instruction in original)
            {
                if (instruction.Operand == from)
                {
                    instruction.Operand = to;
                }
                else if (instruction.Operand is Instruction[] targets)
                {
                    instruction.Operand = targets.Select(x => x == from ? to : x).ToArray();
                }
            }

            foreach (var handler in body.ExceptionHandlers)
            {
                handler.TryStart = handler.TryStart == from ? to : handler.TryStart;
                handler.TryEnd = handler.TryEnd == from ? to : handler.TryEnd;
                handler.HandlerStart = handler.HandlerStart == from ? to : handler.HandlerStart;
                handler.HandlerEnd = handler.HandlerEnd == from ? to : handler.HandlerEnd;
                handler.FilterStart = handler.FilterStart == from ? to : handler.FilterStart;
            }
        }
    }
}
