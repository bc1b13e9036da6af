// Build tool of the Web Parts stand-in (not .NET's code): in a part's compiled assembly, references to what Mono's
// System.Web lacks are pointed at the stand-in System.Web.WebParts. A stand-in type that replaces System.Web's
// (WebPartManager) takes all its references; one that extends System.Web's type of the same name (WebPart) becomes
// the base of the part's classes derived from that type, and takes the references to the members it declares.
// Running it twice changes nothing more.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;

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
            TypeDefinition[] types = standIn.Types.Where(t => t.IsPublic).ToArray();
            bool symbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
            using (ModuleDefinition module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver }))
            {
                Func<TypeReference, TypeDefinition> standInOf = t => t != null && t.Scope.Name == "System.Web" ? types.FirstOrDefault(s => s.FullName == t.FullName) : null;
                Func<TypeDefinition, bool> extends = t => t.BaseType != null && t.BaseType.FullName == t.FullName;
                TypeReference[] moved = module.GetTypeReferences().Where(t => standInOf(t) != null && !extends(standInOf(t))).ToArray();
                TypeDefinition[] derived = module.Types.Where(t => standInOf(t.BaseType) != null && extends(standInOf(t.BaseType))).ToArray();
                MemberReference[] members = module.GetMemberReferences()
                    .Where(m => standInOf(m.DeclaringType) != null && extends(standInOf(m.DeclaringType)) && standInOf(m.DeclaringType).Methods.Any(d => d.Name == m.Name))
                    .ToArray();
                if (moved.Length + derived.Length + members.Length == 0)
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

                module.Write(new WriterParameters { WriteSymbols = symbols });
                Console.WriteLine("WebPartsWeaver: {0} types, {1} base types, {2} members pointed at {3}", moved.Length, derived.Length, members.Length, reference.Name);
            }

            return 0;
        }
    }
}
