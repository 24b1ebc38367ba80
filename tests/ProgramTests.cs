/*
 * Drives the published console program through redirected input and output, checking the prompts
 * it prints and the bytes it leaves in files. Each Run starts one process with FILETOOL_UPDATE_URL
 * set, gathers its output lines into a locked buffer, and polls that buffer until the expected
 * text appears. The encryption and decryption tests type a menu choice, a path and a key, then
 * compare the file with fixed byte arrays. The update test serves bytes from a local HttpListener
 * and checks when the program replaces its own file, and that it restarts from the new copy.
 */
using Xunit;

namespace EnAndDeCryptFIles.Tests
{
    // Runs the published program (out/EnAndDeCryptFIles.exe) as its users do, typing at its prompts.
    public class ProgramTests
    {
        /// <summary>
        /// Resolved from the test output folder, so the program must already be published to out/
        /// before the tests run.
        /// </summary>
        static readonly string published = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppContext.BaseDirectory, "../../../../out/EnAndDeCryptFIles.exe"));
        static readonly byte[] plain = System.Text.Encoding.ASCII.GetBytes("Hallo Welt 123\n");
        /// <summary>
        /// The file content expected after encrypting plain with the key "geheim"; the decryption
        /// test turns it back into plain.
        /// </summary>
        static readonly byte[] encrypted = { 0x55, 0x6e, 0x79, 0x79, 0x7c, 0x2d, 0x64, 0x72, 0x79, 0x81, 0x2d, 0x3e, 0x3f, 0x40, 0x17 };
        const string menu = "Was möchten Sie tun?";

        // The program has no exit item and its input is kept open: the run ends every process
        // running its file, found by its path: the one it started and a program that one restarted.
        sealed class Run : System.IDisposable
        {
            readonly string exe;
            readonly System.Diagnostics.Process process;
            readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

            // A closed port on this machine: no run reaches out for an update.
            public Run(string exe, string updateUrl = "http://127.0.0.1:1/", string arguments = "")
            {
                this.exe = exe;
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(exe, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true };
                start.Environment["FILETOOL_UPDATE_URL"] = updateUrl;
                process = System.Diagnostics.Process.Start(start);
                // The handler runs on another thread while the test reads Output, so both lock the
                // same builder.
                process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
                process.BeginOutputReadLine();
            }

            public string Output { get { lock (output) return output.ToString(); } }

            public int Id => process.Id;

            /// <summary>
            /// Counts occurrences by splitting: "x menu y menu" gives three parts, so the count is
            /// 2.
            /// </summary>
            public int Count(string text) => Output.Split(text).Length - 1;

            /// <summary>
            /// Sends every answer in one write; the program takes them in order as each prompt
            /// asks.
            /// </summary>
            public void Type(params string[] lines) => process.StandardInput.WriteLine(string.Join("\n", lines));

            // Ends the input, as Ctrl+D does: the program ends.
            public void EndInput()
            {
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(60000), Output);
            }

            public void WaitFor(string text, int times = 1)
            {
                // 1200 polls of 50 ms allow about one minute before the assertion fails and shows
                // the whole output.
                for (int i = 0; i < 1200 && Count(text) < times; i++)
                    System.Threading.Thread.Sleep(50);
                Assert.True(Count(text) >= times, Output);
            }

            public void Dispose()
            {
                foreach (System.Diagnostics.Process running in System.Diagnostics.Process.GetProcesses())
                {
                    try
                    {
                        // MainModule throws for processes that cannot be inspected, and the empty
                        // catch skips those.
                        if (running.MainModule.FileName == exe)
                            running.Kill();
                    }
                    catch (System.Exception) { }
                }
            }
        }

        static string TempFile(byte[] content)
        {
            string path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void EncryptsAFileInPlaceAfterAskingAgainForWrongInput()
        {
            string path = TempFile(plain);
            using (Run run = new Run(published))
            {
                // "3" is rejected and the menu returns, "1" is accepted, the missing path makes
                // the path prompt repeat, then the real path and key follow, so the menu appears
                // three times in all.
                run.Type("3", "1", path + ".fehlt", path, "geheim");
                run.WaitFor(menu, 3);
                Assert.Contains("Diese Option gibt es nicht", run.Output);
                Assert.Contains("Die Datei existiert nicht!", run.Output);
                Assert.Equal(2, run.Count("Gib den Dateipfad ein: "));
            }
            // Read after Dispose, when the program has been ended.
            Assert.Equal(encrypted, System.IO.File.ReadAllBytes(path));
        }

        [Fact]
        public void DecryptsAFileWithTheSameKey()
        {
            string path = TempFile(encrypted);
            using (Run run = new Run(published))
            {
                run.Type("2", path, "geheim");
                // Closing input ends the program, so the file is complete before it is compared.
                run.EndInput();
            }
            Assert.Equal(plain, System.IO.File.ReadAllBytes(path));
        }

        [Fact]
        public void UpdatesOnlyToALargerServedProgramAndRestartsIt()
        {
            // A copy in its own folder can be replaced by the update without touching the
            // published program.
            string exe = System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory().FullName, "EnAndDeCryptFIles.exe");
            System.IO.File.Copy(published, exe);
            byte[] served = System.IO.File.ReadAllBytes(exe);

            // Port 0 lets the system pick a free port, and the probe is stopped so HttpListener
            // can take it.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            System.Net.HttpListener server = new System.Net.HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // The loop reads the captured variable served on every request, so later reassignments
            // change what is served.
            System.Threading.Tasks.Task.Run(() =>
            {
                while (true)
                {
                    System.Net.HttpListenerContext request = server.GetContext();
                    request.Response.OutputStream.Write(served);
                    request.Response.Close();
                }
            });

            using (Run run = new Run(exe, url))
                run.WaitFor(menu);
            string newExe = exe.Replace(".exe", "-new.exe");
            Assert.False(System.IO.File.Exists(newExe));

            // Resize assigns a new array with 16 zero bytes added, which the server sends from now
            // on.
            System.Array.Resize(ref served, served.Length + 16);
            // The update cannot be written (a folder stands in the way): the program goes on to its menu.
            System.IO.Directory.CreateDirectory(newExe);
            using (Run run = new Run(exe, url))
                run.WaitFor(menu);
            System.IO.Directory.Delete(newExe);

            // A program file without ".exe" is not written over while it runs.
            string renamed = exe.Replace(".exe", "");
            System.IO.File.Copy(exe, renamed);
            using (Run run = new Run(renamed, url))
            {
                run.WaitFor(menu);
                Assert.DoesNotContain("Es wird ein neues Update installiert.", run.Output);
            }

            string path = TempFile(plain);
            using (Run run = new Run(exe, url))
            {
                run.WaitFor(menu);
                Assert.Contains("Es wird ein neues Update installiert.", run.Output);
                // The program wrote the served bytes over its own file, and its restarted copy
                // shows the menu.
                Assert.Equal(served, System.IO.File.ReadAllBytes(exe));
                run.Type("1", path, "geheim");
                run.WaitFor(menu, 2);
            }
            Assert.Equal(encrypted, System.IO.File.ReadAllBytes(path));

            // The update waits until the program it was started by has ended before it writes its file.
            System.IO.File.AppendAllText(newExe, "update");
            Run old = new Run(exe, url);
            old.WaitFor(menu);
            // The update gets the old process id as its argument and prints its own path while it
            // waits for that process.
            using (Run update = new Run(newExe, url, old.Id.ToString()))
            {
                update.WaitFor(newExe);
                old.Dispose();
                update.WaitFor(menu);
                old.Dispose();   // now the program the update restarted
            }
            // Once the old process has ended, the update has written its own bytes over exe.
            Assert.Equal(System.IO.File.ReadAllBytes(newExe), System.IO.File.ReadAllBytes(exe));
        }
    }
}
