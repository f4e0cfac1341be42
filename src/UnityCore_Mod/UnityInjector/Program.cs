/*
 * Patches the game's UnityEngine.CoreModule.dll so that GameObject constructors call
 * UnityCoreMod.CoreMod.Init. Main finds the Managed folder, checks that both assemblies exist, and
 * reads them with Mono.Cecil. It then imports the Init reference into the core module and inserts
 * a call to it at instruction index 3 of every GameObject constructor, unless an equivalent call
 * already sits there. Finally it writes the module back over the original file. The Compare
 * helpers decide that equivalence by opcode and operand, which keeps a second run from inserting
 * the call twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace UnityInjector
{
    class Program
    {
        private static List<string> m_RequiredFiles = new List<string>(){
            "UnityEngine.CoreModule.dll",
            "UnityCoreMod.dll"
        };

        static void Main()
        {
            var gameDirPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            var gameDirEntries = Directory.GetDirectories(gameDirPath);
            // SingleOrDefault throws if more than one subdirectory name contains "_Data". With
            // none, the assemblies are looked for in the executable's own folder instead of a
            // Managed subfolder.
            var gameData = gameDirEntries.SingleOrDefault(name => Path.GetFileName(name).Contains("_Data"));
            if (gameData != null)
                gameDirPath = Path.Combine(gameDirPath, Path.GetFileName(gameData), "Managed");

            Console.WriteLine("Injecting...");
            // Both names must be present. The first one missing prints a message and ends Main
            // before either file is opened.
            foreach(var file in m_RequiredFiles) {
                if (File.Exists(Path.Combine(gameDirPath, file)))
                {
                    Console.WriteLine("Found '"+file+"'");
                }
                else
                {
                    Console.WriteLine("Can't find '"+file+"'");
                    // Waits for a key so the console window stays readable before the program
                    // exits.
                    Console.ReadKey();
                    return;
                }
            }
            FileStream fs = null;
            try
            {
                fs = new FileStream(Path.Combine(gameDirPath, "UnityEngine.CoreModule.dll"), FileMode.Open);
                ModuleDefinition module = ModuleDefinition.ReadModule(fs);
                fs.Close();

                fs = new FileStream(Path.Combine(gameDirPath, "UnityCoreMod.dll"), FileMode.Open);
                ModuleDefinition UnityCoreMod = ModuleDefinition.ReadModule(fs);
                TypeDefinition CoreMod = UnityCoreMod.GetType("UnityCoreMod.CoreMod");
                fs.Close();

                MethodReference CoreModInit = GetMethodDefinition(CoreMod, "Init");
                // Import turns the reference into one that belongs to the core module, so a call
                // instruction using it can be written into that module's IL.
                MethodReference normalCoreModInit = module.Import(CoreModInit);

                // Write to GameObject constructor //
                TypeDefinition GameObject = module.GetType("UnityEngine.GameObject");
                MethodDefinition[] gameObjectConstructors = GetMethodDefinitions(GameObject, ".ctor");
                foreach (MethodDefinition gameObjectConstructor in gameObjectConstructors)
                {
                    ILProcessor il = gameObjectConstructor.Body.GetILProcessor();
                    Instruction coreModInitInstruction = il.Create(OpCodes.Call, normalCoreModInit);

                    // Only position 3 is checked. A call to Init found at any other index does not
                    // stop the insert.
                    Instruction currentInstruction = gameObjectConstructor.Body.Instructions[3];
                    if (!Compare_Instructions(currentInstruction, coreModInitInstruction))
                    {
                        // Insert shifts the former instruction at 3 and everything after it down
                        // by one, so the injected call runs before them.
                        gameObjectConstructor.Body.Instructions.Insert(3, coreModInitInstruction);
                    }
                }

                Console.WriteLine("Saving 'UnityEngine.CoreModule.dll'");

                // FileMode.Create truncates the existing DLL, replacing it with the patched
                // module.
                fs = new FileStream(Path.Combine(gameDirPath, "UnityEngine.CoreModule.dll"), FileMode.Create);
                module.Write(fs);
                fs.Close();
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("### DONE ###");
            }
            catch (Exception e)
            {
                // Closes whichever stream was open when the exception was thrown, so the file is
                // not left locked.
                if (fs != null)
                {
                    fs.Close();
                }
                Console.WriteLine(e.ToString());
            }

            Console.ReadKey();
        }

        #region helper methods

        public static MethodDefinition GetMethodDefinition(TypeDefinition t, string methodName)
        {
            // Returns null when no method has that name. With overloads it returns the first match
            // in declaration order.
            return t.Methods.Where(m => m.Name == methodName).FirstOrDefault();
        }

        public static MethodDefinition[] GetMethodDefinitions(TypeDefinition t, string methodName)
        {
            return t.Methods.Where(m => m.Name == methodName).ToArray();
        }


        /// <summary>
        /// Two opcodes are treated as equal when their Code values match, ignoring any other
        /// fields.
        /// </summary>
        public static bool Compare_OpCodes(OpCode A, OpCode B)
        {
            return (A.Code == B.Code);
        }

        /// <summary>
        /// Returns true when both operands are null or are the same object. Otherwise the two must
        /// share a runtime type name and pass the type-specific test below.
        /// </summary>
        public static bool Compare_Operands(object A, object B)
        {
            // if one of them is null, check if they are both...
            if ((A == null) ^ (B == null))
                return false;

            // check if they are same object
            if (A == B)
                return true;

            // check if they are same kind of object
            Type A_type = A.GetType();
            Type B_type = B.GetType();
            // The typeof checks below match the exact runtime type only. A subclass such as a
            // TypeDefinition skips them and is compared with Equals instead.
            if (String.Compare(A_type.FullName, B_type.FullName) != 0)
                return false;

            // test the types

            if (A_type == typeof(TypeReference))
            {
                // compare the FullName
                TypeReference A_TR = (TypeReference)A;
                TypeReference B_TR = (TypeReference)B;
                if (String.Compare(A_TR.FullName, B_TR.FullName) != 0)
                    return false;
            }
            else if (A_type == typeof(FieldReference))
            {
                // compare the FullName
                FieldReference A_TR = (FieldReference)A;
                FieldReference B_TR = (FieldReference)B;
                if (String.Compare(A_TR.FullName, B_TR.FullName) != 0)
                    return false;
            }
            else if (A_type == typeof(MethodReference))
            {
                // compare the FullName
                MethodReference A_TR = (MethodReference)A;
                MethodReference B_TR = (MethodReference)B;
                if (String.Compare(A_TR.FullName, B_TR.FullName) != 0)
                    return false;
            }
            else if (A_type == typeof(VariableDefinition))
            {
                // compare the FullName
                VariableDefinition A_TR = (VariableDefinition)A;
                VariableDefinition B_TR = (VariableDefinition)B;
                // Variables count as equal when their types share a full name, or when both names
                // are non-empty and identical.
                return ((A_TR.VariableType.FullName == B_TR.VariableType.FullName) ||
                        ((A_TR.Name.Length > 0) && (B_TR.Name.Length > 0) && (String.Compare(A_TR.Name, B_TR.Name) == 0)));
            }
            else if (A_type == typeof(Instruction))
            {
                // compare the OpCode and Operand
                Instruction A_TR = (Instruction)A;
                Instruction B_TR = (Instruction)B;
                // Recurses so that an operand that is itself an instruction, such as a branch
                // target, is compared by content rather than identity.
                return (Compare_OpCodes(A_TR.OpCode, B_TR.OpCode) && Compare_Operands(A_TR.Operand, B_TR.Operand));
            }
            else
            {
                // use default compare
                if (!A.Equals(B))
                    return false;
            }

            // they passed the type test
            return true;
        }

        public static bool Compare_Instructions(Instruction A, Instruction B)
        {
            // if one of them is null, check if they are both...
            if ((A == null) ^ (B == null))
                return false;

            // Two nulls pass the XOR test and then match on A == B. Distinct objects must agree on
            // both opcode and operand, so two separately created calls to the same imported Init
            // compare equal.
            return ((A == B) || (Compare_OpCodes(A.OpCode, B.OpCode) && Compare_Operands(A.Operand, B.Operand)));
        }
        #endregion
    }
}
