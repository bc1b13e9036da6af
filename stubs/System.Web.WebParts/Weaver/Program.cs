// Build tool of the stand-ins for what Mono lacks (not Microsoft's code): in a part's compiled assembly, references to what
// Mono's libraries lack are pointed at a stand-in assembly (System.Web.WebParts, DirectoryServices). A public type of the
// stand-in stands in for its namesake: the type of the same full name in the assembly named by its [TypeForwardedFrom], or
// in its base type's assembly when it extends its namesake. Only references scoped to that assembly are touched.
// - A type that extends its namesake (WebPart) becomes the base of the part's classes derived from the namesake, and takes
//   the references to the members it declares.
// - A static class (DirectoryEntry, HostingEnvironment) takes the calls of the methods it declares with the same name and
//   signature: a static method's as they are (and its ldftn), an instance method's as calls of its static method whose
//   first parameter is the instance. The namesake keeps everything else.
// - Any other type (WebPartManager, Forest) replaces its namesake: it takes all references to it. A member the part
//   references that the stand-in type does not declare fails the build.
// Running it twice changes nothing more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace WebPartsWeaver
{
    internal static class Program
    {
        /// <summary>WebPartsWeaver ASSEMBLY STANDIN: rewrites ASSEMBLY in place.</summary>
        private static int Main(string[] args)
        {
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
            ModuleDefinition standIn = ModuleDefinition.ReadModule(args[1]);
            Dictionary<TypeDefinition, string> namesakes = standIn.Types.Where(t => t.IsPublic && NamesakeAssembly(t) != null).ToDictionary(t => t, NamesakeAssembly);
            bool symbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
            using (ModuleDefinition module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver }))
            {
                Func<TypeReference, TypeDefinition> standInOf = t => t == null ? null
                    : namesakes.Keys.FirstOrDefault(s => s.FullName == t.FullName && t.Scope.Name == namesakes[s] && !(t is TypeSpecification));
                Func<TypeDefinition, bool> extends = t => t.BaseType != null && t.BaseType.FullName == t.FullName;
                Func<TypeDefinition, bool> isStatic = t => t.IsAbstract && t.IsSealed;
                Func<TypeDefinition, bool> replaces = t => !extends(t) && !isStatic(t);
                TypeReference[] moved = module.GetTypeReferences().Where(t => standInOf(t) != null && replaces(standInOf(t))).ToArray();
                TypeDefinition[] derived = module.Types.Where(t => standInOf(t.BaseType) != null && extends(standInOf(t.BaseType))).ToArray();
                MemberReference[] members = module.GetMemberReferences()
                    .Where(m => standInOf(m.DeclaringType) != null && extends(standInOf(m.DeclaringType)) && standInOf(m.DeclaringType).Methods.Any(d => d.Name == m.Name))
                    .ToArray();
                string[] missing = module.GetMemberReferences()
                    .Where(m => standInOf(m.DeclaringType) != null && replaces(standInOf(m.DeclaringType)) && !Declares(standInOf(m.DeclaringType), m))
                    .Select(m => m.FullName).ToArray();
                if (missing.Length > 0)
                {
                    Console.Error.WriteLine("WebPartsWeaver: error: {0} does not declare: {1}", standIn.Assembly.Name.Name, string.Join("; ", missing));
                    return 1;
                }

                List<Instruction> calls = new List<Instruction>();
                foreach (MethodDefinition method in AllTypes(module.Types).SelectMany(t => t.Methods).Where(m => m.HasBody))
                {
                    foreach (Instruction instruction in method.Body.Instructions)
                    {
                        MethodReference called = instruction.Operand as MethodReference;
                        bool isCall = instruction.OpCode == OpCodes.Call || instruction.OpCode == OpCodes.Callvirt || (instruction.OpCode == OpCodes.Ldftn && called != null && !called.HasThis);
                        if (isCall && called != null && !(called is MethodDefinition)
                            && standInOf(called.DeclaringType) != null && isStatic(standInOf(called.DeclaringType)) && StaticOf(standInOf(called.DeclaringType), called) != null)
                        {
                            calls.Add(instruction);
                        }
                    }
                }

                if (moved.Length + derived.Length + members.Length + calls.Count == 0)
                {
                    return 0;
                }

                AssemblyNameReference reference = module.AssemblyReferences.FirstOrDefault(r => r.Name == standIn.Assembly.Name.Name);
                if (reference == null)
                {
                    reference = new AssemblyNameReference(standIn.Assembly.Name.Name, standIn.Assembly.Name.Version);
                    module.AssemblyReferences.Add(reference);
                }

                foreach (TypeReference type in moved)
                {
                    type.Scope = reference;
                }

                foreach (TypeDefinition type in derived)
                {
                    type.BaseType = new TypeReference(type.BaseType.Namespace, type.BaseType.Name, module, reference);
                }

                foreach (MemberReference member in members)
                {
                    member.DeclaringType = new TypeReference(member.DeclaringType.Namespace, member.DeclaringType.Name, module, reference);
                }

                foreach (Instruction call in calls)
                {
                    MethodReference called = (MethodReference)call.Operand;
                    MethodReference target = new MethodReference(called.Name, called.ReturnType, new TypeReference(called.DeclaringType.Namespace, called.DeclaringType.Name, module, reference));
                    foreach (TypeReference parameter in (called.HasThis ? new[] { called.DeclaringType } : new TypeReference[0]).Concat(called.Parameters.Select(p => p.ParameterType)))
                    {
                        target.Parameters.Add(new ParameterDefinition(parameter));
                    }

                    call.Operand = target;
                    call.OpCode = call.OpCode == OpCodes.Ldftn ? OpCodes.Ldftn : OpCodes.Call;
                }

                module.Write(new WriterParameters { WriteSymbols = symbols });
                Console.WriteLine("WebPartsWeaver: {0} types, {1} base types, {2} members, {3} calls pointed at {4}", moved.Length, derived.Length, members.Length, calls.Count, reference.Name);
            }

            return 0;
        }

        /// <summary>The assembly of the type's namesake: named by its [TypeForwardedFrom], else its base's when that is its namesake.</summary>
        private static string NamesakeAssembly(TypeDefinition type)
        {
            CustomAttribute forwardedFrom = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.TypeForwardedFromAttribute");
            if (forwardedFrom != null)
            {
                return ((string)forwardedFrom.ConstructorArguments[0].Value).Split(',')[0].Trim();
            }

            return type.BaseType != null && type.BaseType.FullName == type.FullName ? type.BaseType.Scope.Name : null;
        }

        /// <summary>Whether the stand-in type declares the referenced member itself, with the same signature.</summary>
        private static bool Declares(TypeDefinition type, MemberReference member)
        {
            MethodReference method = member as MethodReference;
            if (method != null)
            {
                return type.Methods.Any(d => d.HasThis == method.HasThis && Signature(d).SequenceEqual(Signature(method)));
            }

            FieldReference field = member as FieldReference;
            return field != null && type.Fields.Any(d => d.Name == field.Name && d.FieldType.FullName == field.FieldType.FullName);
        }

        /// <summary>The static method of the stand-in class that takes the call: same name and return type, the instance first.</summary>
        private static MethodDefinition StaticOf(TypeDefinition type, MethodReference called)
        {
            IEnumerable<string> signature = Signature(called);
            if (called.HasThis)
            {
                signature = signature.Take(2).Concat(new[] { called.DeclaringType.FullName }).Concat(signature.Skip(2));
            }

            return type.Methods.FirstOrDefault(d => d.IsStatic && Signature(d).SequenceEqual(signature));
        }

        /// <summary>Name, return type and parameter types.</summary>
        private static IEnumerable<string> Signature(MethodReference method)
        {
            return new[] { method.Name, method.ReturnType.FullName }.Concat(method.Parameters.Select(p => p.ParameterType.FullName));
        }

        private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
        {
            return types.SelectMany(t => new[] { t }.Concat(AllTypes(t.NestedTypes)));
        }
    }
}
