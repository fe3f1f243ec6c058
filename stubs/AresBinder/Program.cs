// Stand-in for the Ares engine's internal-call registration (build tool, not game code).
// The native engine bound each [MethodImpl(InternalCall)] extern to its own C++ function. CoreCLR
// refuses user internal calls, so after AresInterop compiles this tool rewrites each one, T.M, into
// a managed body that calls public static M of class TNative in the same namespace (instance
// first), and clears the InternalCall flag. Running it twice changes nothing.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AresBinder
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = args[0];
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool hasPdb = File.Exists(pdb);
            var readerParams = new ReaderParameters { ReadSymbols = hasPdb, InMemory = true };
            using (ModuleDefinition module = ModuleDefinition.ReadModule(path, readerParams))
            {
                int bound = 0;
                foreach (TypeDefinition type in module.GetTypes().ToList())
                {
                    foreach (MethodDefinition method in type.Methods.Where(m => m.IsInternalCall))
                    {
                        Bind(module, type, method);
                        bound++;
                    }
                }
                if (bound == 0)
                    return 0;
                module.Write(path, new WriterParameters { WriteSymbols = hasPdb });
                Console.WriteLine("AresBinder: bound " + bound + " internal calls in " + Path.GetFileName(path));
            }
            return 0;
        }

        static void Bind(ModuleDefinition module, TypeDefinition type, MethodDefinition method)
        {
            string nativeName = (type.Namespace.Length > 0 ? type.Namespace + "." : "") + type.Name + "Native";
            TypeDefinition native = module.GetType(nativeName);
            if (native == null)
                throw new InvalidOperationException("AresBinder: no class " + nativeName + " for " + method.FullName);
            var wanted = method.Parameters.Select(p => p.ParameterType.FullName).ToList();
            if (!method.IsStatic)
                wanted.Insert(0, type.FullName);
            MethodDefinition target = native.Methods.FirstOrDefault(m => m.IsStatic && m.IsPublic && m.Name == method.Name
                && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(wanted));
            if (target == null)
                throw new InvalidOperationException("AresBinder: no public static " + nativeName + "." + method.Name + "(" + string.Join(", ", wanted) + ")");

            method.ImplAttributes &= ~MethodImplAttributes.InternalCall;
            method.ImplAttributes |= MethodImplAttributes.IL | MethodImplAttributes.Managed;
            method.Body = new MethodBody(method);
            ILProcessor il = method.Body.GetILProcessor();
            if (!method.IsStatic)
                il.Emit(OpCodes.Ldarg_0);
            foreach (ParameterDefinition parameter in method.Parameters)
                il.Emit(OpCodes.Ldarg, parameter);
            il.Emit(OpCodes.Call, module.ImportReference(target));
            il.Emit(OpCodes.Ret);
        }
    }
}
