/*
 * Tests UnityInjector end to end by copying build output into a temporary game folder, running
 * UnityInjector.exe under mono there and then inspecting the resulting GameObject module. MakeGame
 * must run first: RunInjector works in the folder it returns, and the checks read DLLs from the
 * managedPath it outputs. The tests cover running the injector twice, running the patched
 * constructors, and leaving the core module unchanged when the mod DLL is broken.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace UnityInjector.Tests
{
    public class ProgramTests
    {
        // Lays out a game folder from the build; managedPath is the folder that holds the two DLLs //
        private static string MakeGame(bool withDataFolder, out string managedPath)
        {
            var gameDirPath = Directory.CreateTempSubdirectory("Game").FullName;
            // With the data folder, the DLLs go under Game_Data/Managed; without it, they sit
            // beside the exe, so both layouts are exercised.
            managedPath = withDataFolder ? Path.Combine(gameDirPath, "Game_Data", "Managed") : gameDirPath;
            Directory.CreateDirectory(managedPath);
            // The injector and Cecil sit at the game root, which RunInjector uses as its working
            // directory.
            foreach (var file in new[] { "UnityInjector.exe", "Mono.Cecil.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(gameDirPath, file));
            foreach (var file in new[] { "UnityEngine.CoreModule.dll", "UnityCoreMod.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(managedPath, file));
            return gameDirPath;
        }

        private static string RunInjector(string gameDirPath)
        {
            var start = new ProcessStartInfo("mono", "UnityInjector.exe")
            {
                WorkingDirectory = gameDirPath,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Closing stdin at once means any read from standard input gets end of stream
                // instead of waiting forever.
                process.StandardInput.Close();
                // Reading output to the end before WaitForExit avoids a deadlock when the
                // redirected output buffer fills.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static int[] CountInitCalls(string coreModulePath)
        {
            var module = ModuleDefinition.ReadModule(coreModulePath);
            // Returns one count per constructor in method order, so {1, 1} means both GameObject
            // constructors call Init exactly once.
            return module.GetType("UnityEngine.GameObject").Methods.Where(m => m.Name == ".ctor")
                .Select(m => m.Body.Instructions.Count(i => i.OpCode == OpCodes.Call
                    && ((MethodReference)i.Operand).FullName == "System.Void UnityCoreMod.CoreMod::Init()"))
                .ToArray();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InjectTwice_EveryConstructorCallsInitOnce(bool withDataFolder)
        {
            var gameDirPath = MakeGame(withDataFolder, out var managedPath);

            // The second run works on an already patched module and must not add another Init
            // call.
            for (int run = 0; run < 2; run++)
            {
                var output = RunInjector(gameDirPath);
                Assert.Contains("Found 'UnityEngine.CoreModule.dll'", output);
                Assert.Contains("Found 'UnityCoreMod.dll'", output);
                Assert.EndsWith("### DONE ###", output.TrimEnd());
            }
            Assert.Equal(new[] { 1, 1 }, CountInitCalls(Path.Combine(managedPath, "UnityEngine.CoreModule.dll")));
        }

        [Fact]
        public void PatchedGame_RunsInitOnce()
        {
            var gameDirPath = MakeGame(true, out var managedPath);
            RunInjector(gameDirPath);

            // The patched copies are loaded by path into a named context, with UnityCoreMod loaded
            // first so the constructors' Init reference can bind within that context.
            var game = new AssemblyLoadContext("Game");
            game.LoadFromAssemblyPath(Path.Combine(managedPath, "UnityCoreMod.dll"));
            var gameObject = game.LoadFromAssemblyPath(Path.Combine(managedPath, "UnityEngine.CoreModule.dll")).GetType("UnityEngine.GameObject");
            var console = Console.Out;
            var output = new StringWriter();
            // Redirecting Console captures Init's message; the finally block restores the real
            // writer even if construction throws.
            Console.SetOut(output);
            try
            {
                Activator.CreateInstance(gameObject);
                Activator.CreateInstance(gameObject, "Player");
            }
            finally
            {
                Console.SetOut(console);
            }
            // Both constructors call Init, but the flag lets only the first call print, so exactly
            // one line is expected.
            Assert.Equal("UnityCoreMod initialized" + Environment.NewLine, output.ToString());
        }

        [Theory]
        [InlineData(null, "Can't find 'UnityCoreMod.dll'")]
        [InlineData("not an assembly", "BadImageFormatException")]
        public void BrokenMod_LeavesCoreModuleAsItWas(string modContent, string expected)
        {
            var gameDirPath = MakeGame(true, out var managedPath);
            var modPath = Path.Combine(managedPath, "UnityCoreMod.dll");
            // A null value removes the mod DLL, and text gives a file that is not an assembly.
            if (modContent == null)
                File.Delete(modPath);
            else
                File.WriteAllText(modPath, modContent);
            var coreModulePath = Path.Combine(managedPath, "UnityEngine.CoreModule.dll");
            // These bytes prove a failing run leaves the core module untouched.
            var before = File.ReadAllBytes(coreModulePath);

            var output = RunInjector(gameDirPath);

            Assert.Contains(expected, output);
            Assert.DoesNotContain("### DONE ###", output);
            Assert.Equal(before, File.ReadAllBytes(coreModulePath));
        }
    }
}
