/*
 * A console tool that shifts every byte of a chosen file by a key-derived amount to encrypt it, or
 * shifts it back to decrypt it, after first checking for a self-update. Main starts CheckForUpdate
 * on a background task and spins until that task sets the shared volatile flag. Only then does it
 * show the menu loop: it reads a choice, asks for a path and key through AskForFileInput, and
 * calls EncryptFile or DecryptFile, both of which derive their shift from GenerateSeed. An update
 * is installed by starting a second copy named "-new.exe", which waits for the old process to end,
 * overwrites the regular executable and restarts it.
 */
using System;

namespace EnAndDeCryptFIles
{
    class Program
    {
        /// <summary>
        /// Written by CheckForUpdate on the background task and read by Main's spin loop; volatile
        /// so that loop sees the write instead of looping on a cached value.
        /// </summary>
        public static volatile bool doneCheckingForAUpdate;

        public static void Main(string[] args)
        {
            doneCheckingForAUpdate = false;
            int[] version = new int[] { 1, 1 };
            // ----------------------------- Updater and Installer -----------------------------
            System.Diagnostics.Process thisProc = System.Diagnostics.Process.GetCurrentProcess();
            string pathFile = thisProc.MainModule.FileName;
            System.Console.WriteLine(pathFile);

            // A "-new.exe" name means CheckForUpdate launched this copy as the update, so it
            // replaces the regular executable and exits instead of showing the menu.
            if (pathFile.Contains("-new.exe"))
            {
                // the old program hands on its id: its file can be written once it has ended
                if (args.Length > 0)
                {
                    try
                    {
                        // args[0] is the id of the old process; the caught ArgumentException
                        // covers a process that has already ended, so the copy still runs.
                        System.Diagnostics.Process.GetProcessById(System.Int32.Parse(args[0])).WaitForExit();
                    }
                    catch (System.ArgumentException) { }
                }
                System.IO.File.Copy(pathFile, pathFile.Replace("-new.exe", ".exe"), true);
                System.Diagnostics.Process.Start(pathFile.Replace("-new.exe", ".exe"));
                Environment.Exit(0);
            }
            // Runs on a thread-pool task; the menu below stays blocked until the flag is set.
            System.Threading.Tasks.Task.Run(() => CheckForUpdate(pathFile));



            // ----------------------------- In / Decrypt -----------------------------
            while (doneCheckingForAUpdate != true) { }

            bool correctInput = false;
            string[] menuElements = { "Datei verschlüsseln", "Datei entschlüsseln" };
            System.Console.WriteLine($"--- En/Decrypt Files v{version[0]}.{version[1]} ---");
            while (true)
            {
                System.Console.WriteLine("test und asudhasdugasudagsdasgdhaghjasghdjasghasdhasgdajhsd");
                correctInput = false;
                int mode = 0;

                System.Console.WriteLine("Was möchten Sie tun?");
                PrintMenuElements(menuElements);

                System.Console.Write("Eingabe: ");
                try
                {
                    // With two menu entries, "3" or "abc" throws, its message is printed in red
                    // and the loop asks again; "2" is accepted.
                    mode = Int32.Parse(ReadInput().Trim());
                    if (mode > menuElements.Length || mode < 1)
                        throw new Exception("Diese Option gibt es nicht");

                    correctInput = true;
                }
                catch (Exception e)
                {
                    System.Console.ForegroundColor = System.ConsoleColor.Red;
                    System.Console.WriteLine(e.Message);
                    System.Console.ResetColor();
                }

                if (correctInput)
                {

                    string[] InputValues = AskForFileInput(mode, menuElements);
                    if (mode == 1)
                        EncryptFile(InputValues[0], InputValues[1]);
                    else if (mode == 2)
                        DecryptFile(InputValues[0], InputValues[1]);
                        
                    // Clearing happens only after a completed operation, so error messages from a
                    // rejected choice stay visible.
                    System.Console.Clear();
                }
            }
        }

        /// <summary>
        /// Downloads the candidate executable, and if it is longer than the running file, writes it
        /// beside that file as "-new.exe", starts it and exits. Otherwise, or on any exception, it
        /// sets the flag so Main can continue.
        /// </summary>
        public static void CheckForUpdate(string file)
        {
            System.Console.WriteLine("Überprüft nach Updates");
            try
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {

                    byte[] dataNew = wc.DownloadData(System.Environment.GetEnvironmentVariable("FILETOOL_UPDATE_URL") ?? "https://updates.example/filetool/raw/main/EnAndDeCryptFIles.exe");
                    byte[] dataOld = System.IO.File.ReadAllBytes(file);

                    // Only byte lengths are compared: a download of equal or smaller size counts
                    // as no update.
                    if (dataOld.Length < dataNew.Length && file.Contains(".exe"))
                    {
                        System.Console.WriteLine("Es wird ein neues Update installiert.");
                        System.IO.File.WriteAllBytes(file.Replace(".exe", "-new.exe"), dataNew);
                        // On Unix, the new file gets the running file's mode bits so that it can
                        // be executed.
                        if (!System.OperatingSystem.IsWindows())
                            System.IO.File.SetUnixFileMode(file.Replace(".exe", "-new.exe"), System.IO.File.GetUnixFileMode(file));
                        // Passes this process's id so that the new copy can wait for it to exit
                        // before overwriting its file.
                        System.Diagnostics.Process.Start(file.Replace(".exe", "-new.exe"), System.Environment.ProcessId.ToString());
                        Environment.Exit(0);
                    } 
                    else
                    {
                        System.Console.Clear();
                        doneCheckingForAUpdate = true;
                    }
                }
            }
            catch (System.Exception)
            {
                doneCheckingForAUpdate = true;
            }

        }

        // the end of the input (Ctrl+D) ends the program
        private static string ReadInput()
        {
            // ReadLine returns null at end of input, which ends the program.
            string input = System.Console.ReadLine();
            if (input == null)
                Environment.Exit(0);
            return input;
        }

        private static void PrintMenuElements(string[] menuElements)
        {
            for (int i = 0; i < menuElements.Length; i++)
            {
                // Options are numbered from 1, so AskForFileInput indexes the array with mode - 1.
                System.Console.WriteLine($"{i + 1}) {menuElements[i]}");
            }
        }

        private static string[] AskForFileInput(int mode, string[] menuElements)
        {
            bool correctInput = false;
            string pathFile = "";
            string key = "";
            string headline = "--- " + menuElements[mode - 1] + " ---";

            System.Console.Clear();
            while (correctInput != true)
            {
                try
                {
                    System.Console.WriteLine(headline);
                    System.Console.Write("Gib den Dateipfad ein: ");
                    pathFile = ReadInput().Trim();
                    if (System.IO.File.Exists(pathFile))
                    {
                        // Opening the file for read and write and closing it at once makes a
                        // locked or read-only file fail here, so the prompt repeats instead of the
                        // later write failing.
                        System.IO.File.Open(pathFile, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite).Dispose();
                        correctInput = true;
                        System.Console.Write("Gib den String-Key ein: ");
                        // The key is not trimmed, so spaces are part of it and change the seed.
                        key = ReadInput();
                    }
                    else
                        throw new Exception("Die Datei existiert nicht!");
                }
                catch (Exception e)
                {
                    System.Console.ForegroundColor = System.ConsoleColor.Red;
                    System.Console.WriteLine(e.Message);
                    System.Console.ResetColor();
                }
            }
            return new string[] { pathFile, key };
        }

        /// <summary>
        /// Adds the seed to each byte with byte wraparound; for example, seed 10 turns 250 into 4.
        /// </summary>
        private static void EncryptFile(string path, string password)
        {

            int seed = GenerateSeed(password);
            // read all entire bytes
            byte[] contentOfFile = System.IO.File.ReadAllBytes(path);
            for (int i = 0; i < contentOfFile.Length; i++)
            {
                contentOfFile[i] += System.Convert.ToByte(seed);
            }
            System.IO.File.WriteAllBytes(path, contentOfFile);
        }


        /// <summary>
        /// Subtracts the same seed, again with wraparound, so 4 returns to 250; a key with a
        /// different seed leaves the bytes shifted.
        /// </summary>
        private static void DecryptFile(string path, string password)
        {

            int seed = GenerateSeed(password);
            // read all entire bytes
            byte[] contentOfFile = System.IO.File.ReadAllBytes(path);

            for (int i = 0; i < contentOfFile.Length; i++)
            {
                contentOfFile[i] -= System.Convert.ToByte(seed);
            }

            System.IO.File.WriteAllBytes(path, contentOfFile);
        }

        /// <summary>
        /// Sums the key's character codes and uses the sum to seed Random, so the same key always
        /// gives the same shift. Keys with equal sums, such as "ab" and "ba", share a shift.
        /// </summary>
        private static int GenerateSeed(string password)
        {
            int asciiValues = 0;

            for (int i = 0; i < password.Length; i++)
            { asciiValues += password[i]; }

            Random random = new Random(asciiValues);

            // The upper bound is exclusive, so the shift is 1 to 64 and is never zero.
            return random.Next(1, 65);
        }
    }
}
