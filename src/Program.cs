/*
 * Console entry point that asks whether the game is 32-bit or 64-bit and patches the matching
 * Assembly-CSharp.dll. Paths are relative to the current working directory. Referenced libraries
 * embedded in this executable are loaded from memory through an assembly resolve handler.
 */
using System;
using System.IO;
using MoreSlotID_PH;
using System.Reflection;

namespace MoreSlotID_PH
{
    class Program
    {
        static void Main(string[] args)
        {
            // The handler is attached before Patch.Mod runs, so its Mono.Cecil references can be
            // supplied from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            while (true)
            {
                Console.Clear();
                Console.WriteLine(new string('=', 68));
                Console.WriteLine("\tPlease select the bit version of game which you use\r\n\t\t(Press the relevant key)\r\n\t 1: 32bit\r\n\t 2: 64bit");
                Console.WriteLine(new string('=', 68));
                // A key that is not a digit fails to parse and leaves key at 0. That value falls
                // to the default case and shows the menu again.
                int.TryParse(Console.ReadKey().KeyChar.ToString(), out var key);
                Console.Clear();

                Console.WriteLine(new string('=', 64));
                switch (key)
                {
                    case 1:
                        {
                            Patch.Mod(Path.Combine("PlayHome32bit_Data", "Managed", "Assembly-CSharp.dll"));
                            break;
                        }

                    case 2:
                        {
                            Patch.Mod(Path.Combine("PlayHome64bit_Data", "Managed", "Assembly-CSharp.dll"));
                            break;
                        }
                    default:
                    {
                        continue;
                    }
                }
                // Reached only after case 1 or 2, which ends the menu loop.
                break;
            }
        
            Console.WriteLine(new string('=', 64));
                Console.WriteLine("All Patch Finish, Press Any Button Exit.");
                Console.ReadKey();
                Environment.Exit(0);
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The simple name is taken from the full display name. For example, "Mono.Cecil,
            // Version=…" becomes "MoreSlotID_PH.Mono.Cecil.dll".
            var resourceName = "MoreSlotID_PH." + new AssemblyName(args.Name).Name + ".dll";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // Not embedded (a satellite resource assembly, for example): let the runtime go on.
                if (stream == null) return null;
                var array = new byte[stream.Length];
                stream.Read(array, 0, array.Length);
                return Assembly.Load(array);
            }
        }
    }
}
