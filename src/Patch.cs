/*
 * Backs up a game's Assembly-CSharp.dll and rewrites it with Mono.Cecil, then merges an embedded
 * library into it using an embedded ILRepack executable. Both embedded files are extracted to
 * randomly named temp files. ILRepack runs as a child process with the temp folder as its working
 * directory. The merged result replaces the original file only if the tool's output reports
 * success. On any exception the backup is removed and the process exits.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using System.Diagnostics;
using MoreSlotID_PH;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MoreSlotID_PH
{
    static class Patch
    {
        public static void Mod(string path)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine("Please make sure " + path + " exist");
                Console.ReadKey();
                return;
            }
            var originSavePath = "";
            Console.WriteLine("Begin Patch " + path);
            try
            {
                var assemblyResolver = new DefaultAssemblyResolver();
                // The game's own folder is searched so that references such as UnityEngine can be
                // resolved while the module is read.
                assemblyResolver.AddSearchDirectory(Path.GetDirectoryName(path));
                var readerParameters = new ReaderParameters
                {
                    AssemblyResolver = assemblyResolver,
                };
                var moduleDefinition = ModuleDefinition.ReadModule(path, readerParameters);

                var type = moduleDefinition.GetType("AssetBundleController");
                // A single field named MSlotId11 marks the module as already patched; returning
                // here happens before any backup is made.
                var field = type.Fields.Count(m => m.Name == "MSlotId11");
                if (field == 1)
                {
                    Console.WriteLine(path + " Has Patched Or Cannot Update");
                    return;
                }

                // Picks the first unused backup name: ".Original", then ".Original1",
                // ".Original2", and so on.
                for (int i = 0; i < Math.Pow(2, 32); i++)
                {
                    if (!File.Exists(path + ".Original" + (i == 0 ? "" : i.ToString())))
                    {
                        originSavePath = path + ".Original" + (i == 0 ? "" : i.ToString());
                        break;
                    }
                }
                File.Copy(path, originSavePath);
                Console.WriteLine("Backup " + path + " Finish");

                // The change is made only in the in-memory module and reaches disk when the module
                // is written to the temp file below.
                moduleDefinition.GetType("CustomDataSetupLoader`1").IsPublic = true; 

                var moreSlotIDPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MoreSlotID_PH.MoreSlotID-PH.dll"))
                {
                    var array = new byte[stream.Length];
                    stream.Read(array, 0, array.Length);
                    File.WriteAllBytes(moreSlotIDPath, array);
                }

                var ilRepackPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MoreSlotID_PH.ILRepack.exe"))
                {
                    var array = new byte[stream.Length];
                    stream.Read(array, 0, array.Length);
                    File.WriteAllBytes(ilRepackPath, array);
                }

                var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
                moduleDefinition.Write(tempPath);

                // ILRepack runs with the temp folder as its working directory, so a copy of
                // UnityEngine.dll is placed there for it to find.
                var unityEngineTempPath = Path.Combine(Path.GetTempPath(), "UnityEngine.dll");
                File.Copy(Path.Combine(Path.GetDirectoryName(path), "UnityEngine.dll"), unityEngineTempPath, true);

                var tempAssemblyPath = Path.Combine(Path.GetTempPath(), "Assembly-CSharp.dll");

                var process = new Process();
                var currentPath = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(Path.GetTempPath());

                process.StartInfo.FileName = ilRepackPath;
                // Inputs are the embedded library first and then the patched module. /union merges
                // types of the same name, /ndebug skips symbol output, and /attr takes assembly
                // attributes from the patched module.
                process.StartInfo.Arguments = string.Format("/union /ndebug /attr:\"{0}\" /out:\"{1}\" \"{2}\" \"{3}\"", tempPath, tempAssemblyPath, moreSlotIDPath, tempPath);
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // Standard output is read to the end before WaitForExit, so the child never blocks
                // on a full pipe while the parent waits.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Directory.SetCurrentDirectory(currentPath);

                // Temp inputs are deleted before the result is checked, so they are removed
                // whether or not the merge succeeded.
                File.Delete(moreSlotIDPath);
                File.Delete(ilRepackPath);
                File.Delete(tempPath);
                File.Delete(unityEngineTempPath);

                // Success is judged only by the word "Finish" in ILRepack's output. The exception
                // thrown here carries that output and is handled by the catch below.
                if (!output.Contains("Finish"))
                {
                    throw new Exception("Patch error\r\n" + output);
                }
                // The game file is overwritten only at this point, after the backup exists and the
                // merge has reported success.
                File.Copy(tempAssemblyPath, path, true);
                File.Delete(tempAssemblyPath);

            }
            catch (Exception e)
            {
                // An empty value means no backup was made yet, so there is nothing to delete.
                if (originSavePath != "")
                {
                    File.Delete(originSavePath);
                }
                Console.Clear();
                Console.WriteLine("[Excepetion]" + e.Message);
                Console.WriteLine(e.StackTrace);
                Console.ReadKey();
                Environment.Exit(0);
            }
            Console.WriteLine("Patch " + path + " Finish");
        }
    }
}
