/*
 * Starts AuroraParent.exe under Mono for each test with a transport (pipes or remoting), an action
 * (execute or validate) and a job file written into a fresh temporary home, then reads what it
 * prints. Parent gathers standard output and error into one buffer from the asynchronous readers.
 * WaitFor polls that buffer for a text, Send answers prompts on standard input, and Finish waits
 * for exit. The tests check the printed log, table, error and completion lines, including argument
 * requests, cancel, pause and resume. The last test starts Aurora.Host.exe directly with a
 * short-lived parent process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Aurora.Tests
{
    /// <summary>Jobs run by the example parent through a real Aurora.Host and the stand-in engine.</summary>
    public class HostTests
    {
        private sealed class Parent : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// Both streams land here in arrival order; every access locks it because the reader
            /// callbacks run on other threads.
            /// </summary>
            private readonly StringBuilder _output = new StringBuilder();

            public Parent(string transport, string action, string jobText)
            {
                string directory = Processes.NewTempDirectory();
                string job = Path.Combine(directory, "job1.job");
                // $DIR lets the job text refer to files in this directory, such as the v.txt
                // written next.
                File.WriteAllText(job, jobText.Replace("$DIR", directory));
                File.WriteAllText(Path.Combine(directory, "v.txt"), "weights 1 2 3\n");
                // The job path is quoted so that a temporary path with spaces stays one argument,
                // and HomeIn keeps per-user folders inside this directory.
                _process = Process.Start(Processes.Mono("AuroraParent.exe", transport + " " + action + " \"" + job + "\"", Processes.HomeIn(directory)));
                _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.ErrorDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
                // Reading starts only after both handlers are attached, so no early line is lost.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public string Output { get { lock (_output) return _output.ToString(); } }

            public void WaitFor(string text)
            {
                var watch = Stopwatch.StartNew();
                while (!Output.Contains(text))
                {
                    // Fails after 30 s and shows the whole output so far, so the failure reveals
                    // what the parent did print.
                    Assert.True(watch.ElapsedMilliseconds < 30000, "no '" + text + "' in:\n" + Output);
                    Thread.Sleep(50);
                }
            }

            public void Send(string line)
            {
                // Flushed so the line reaches the parent while it is waiting at a prompt.
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            public string Finish()
            {
                Assert.True(_process.WaitForExit(60000), Output);
                // The parameterless WaitForExit after the timed one also waits for the
                // asynchronous readers to reach end of stream, so Output holds the last lines.
                _process.WaitForExit();
                return Output;
            }

            public void Dispose()
            {
                // Kills a parent that a failed assertion left running, so it does not outlive the
                // test.
                if (!_process.HasExited) _process.Kill();
            }
        }

        /// <summary>
        /// Holds every command the tests check: a log, a print, an argument request for index 0, a
        /// variable file and three tables. The last table adds 100000.4 three times, so its printed
        /// sum must come out as exactly 300001.2.
        /// </summary>
        private const string FullJob = "LOG 1 starting\nPRINT printed text\nARG 0\nVAR $DIR/v.txt\nTABLE sales 1 2 3 4\nTABLE cost 10 20\nTABLE prec 100000.4 100000.4 100000.4\n";

        [Theory]
        [InlineData("pipes")]
        [InlineData("remoting")]
        public void ExecuteReportsLogsPrintAnswersAndCalculatedTables(string transport)
        {
            using (var parent = new Parent(transport, "execute", FullJob))
            {
                // The run blocks at ARG 0 until an answer arrives on the parent's standard input.
                parent.WaitFor("argument requested: 0");
                parent.Send("answer-zero");
                string output = parent.Finish();

                Assert.Contains("log: LOG 1 starting", output);
                Assert.Contains("log: starting", output);
                Assert.Contains("log: printed text", output);
                Assert.Contains("log: ARG 0 = answer-zero", output);
                Assert.Contains("variable requested: ", output);
                Assert.Contains("= weights 1 2 3", output);
                // For sales 1 2 3 4: count 4, sum 10, mean 10 / 4 = 2.5, min 1, max 4.
                Assert.Contains("table: <TABLE NAME=\"sales\" COUNT=\"4\" SUM=\"10\" MEAN=\"2.5\" MIN=\"1\" MAX=\"4\"/>", output);
                Assert.Contains("table: <TABLE NAME=\"cost\" COUNT=\"2\" SUM=\"30\" MEAN=\"15\" MIN=\"10\" MAX=\"20\"/>", output);
                Assert.Contains("SUM=\"300001.2\"", output);
                Assert.Contains("completed: status 1", output);
                // Only the pipes transport is expected to report the host's exit.
                if (transport == "pipes")
                    Assert.Contains("host exited: True", output);
            }
        }

        [Fact]
        public void ValidateChecksLinesWithoutRunningThem()
        {
            using (var good = new Parent("pipes", "validate", FullJob))
            using (var bad = new Parent("pipes", "validate", "LOG 1 a\nBOGUS x\nPRINT y\n"))
            using (var remoting = new Parent("remoting", "validate", FullJob))
            {
                // The remoting host ends as soon as the validation has, which the parent survives.
                Assert.Contains("completed: status", remoting.Finish());

                // validate checks the lines without running them, so the good job logs ARG 0 yet
                // asks for no argument and yields no table.
                string output = good.Finish();
                Assert.Contains("log: ARG 0", output);
                Assert.DoesNotContain("argument requested", output);
                Assert.DoesNotContain("table:", output);
                Assert.Contains("completed: status 1", output);

                output = bad.Finish();
                // In the bad job BOGUS is rejected, the run completes with status 0, and the PRINT
                // y line after it is not logged.
                Assert.Contains("error: Unknown or incomplete command: BOGUS", output);
                Assert.DoesNotContain("log: PRINT y", output);
                Assert.Contains("completed: status 0", output);
            }
        }

        [Theory]
        [InlineData("pipes")]
        [InlineData("remoting")]
        public void AnEngineErrorEndsTheRunAsFailed(string transport)
        {
            // ERROR ends the run: the later PRINT is not logged and no table is sent.
            using (var parent = new Parent(transport, "execute", "LOG 1 before\nERROR disk full\nPRINT never\nTABLE t 1\n"))
            {
                string output = parent.Finish();
                Assert.Contains("error: disk full", output);
                Assert.DoesNotContain("log: never", output);
                Assert.DoesNotContain("table:", output);
                Assert.Contains("completed: status 0", output);
            }
        }

        [Fact]
        public void AShortJobEndsWithoutWaitingOutTheTableTimeout()
        {
            // The job has no TABLE line, so finishing in under 5 s shows the run does not wait for
            // tables that never come.
            using (var parent = new Parent("pipes", "execute", "LOG 1 x\n"))
            {
                var watch = Stopwatch.StartNew();
                Assert.Contains("completed: status 1", parent.Finish());
                Assert.True(watch.ElapsedMilliseconds < 5000, watch.ElapsedMilliseconds + " ms");
            }
        }

        [Theory]
        [InlineData("pipes")]
        [InlineData("remoting")]
        public void CancelAtAnArgumentRequestEndsTheRun(string transport)
        {
            using (var parent = new Parent(transport, "execute", "PRINT one\nARG 0\nPRINT two\nTABLE t 1\n"))
            {
                parent.WaitFor("argument requested: 0");
                // cancel is given as the answer to the argument prompt, and the run ends with
                // status 0 before PRINT two runs.
                parent.Send("cancel");
                string output = parent.Finish();
                Assert.DoesNotContain("log: two", output);
                Assert.Contains("completed: status 0", output);
            }
        }

        [Fact]
        public void PauseHoldsTheJobUntilResumed()
        {
            using (var parent = new Parent("pipes", "execute", "PRINT one\nWAIT 3000\nPRINT two\n"))
            {
                // Pause is sent while WAIT 3000 is running. Two seconds after Paused, the second
                // print must still be missing; resume then lets the job finish with status 1.
                parent.WaitFor("log: WAIT 3000");
                parent.Send("pause");
                parent.WaitFor("log: Paused");
                Thread.Sleep(2000);
                Assert.DoesNotContain("log: two", parent.Output);
                parent.Send("resume");
                string output = parent.Finish();
                Assert.Contains("log: Resumed", output);
                Assert.Contains("log: two", output);
                Assert.Contains("completed: status 1", output);
            }
        }

        [Fact]
        public void RemotingHostEndsOnceItsParentIsGone()
        {
            // sleep 1 acts as a parent that ends after one second. Its process id goes to
            // Aurora.Host.exe, which must exit within 20 s of that.
            var parent = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false });
            var host = Process.Start(Processes.Mono("Aurora.Host.exe", parent.Id + " gone-parent"));
            parent.WaitForExit();
            Assert.True(host.WaitForExit(20000));
        }
    }
}
