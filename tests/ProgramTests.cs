/*
 * Runs the built program as a child process through dotnet and checks what it prints, logs and
 * returns. For the main test, socat creates a linked pseudo-terminal pair: the program opens one
 * end as the module's port, and the test reads the 11-byte frame from the other end and answers
 * "OK!". It then expects exit code 0 and the reply in save_log.txt in the temporary working
 * directory. Started processes are ended in finally blocks through End, so a failed assertion
 * leaves none running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

namespace saveModeSD410.Tests
{
    // One class, so that the tests, which share the configured port paths, run one after another.
    public class ProgramTests
    {
        /// <summary>
        /// Redirecting standard output lets the tests read the program's lines with ReadLine.
        /// </summary>
        private static Process Start(String fileName, String arguments, String workingDirectory)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.WorkingDirectory = workingDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        private static Process StartProgram(String arguments, String workingDirectory)
        {
            String program = Path.Combine(AppContext.BaseDirectory, "saveModeSD410.dll");
            return Start("dotnet", program + " " + arguments, workingDirectory);
        }

        private static void End(Process process)
        {
            // A process that already exited is only waited on; one still running, such as one
            // blocked waiting for input, gets the kill command's default signal first.
            if (!process.HasExited)
            {
                Process.Start("kill", process.Id.ToString()).WaitForExit();
            }
            process.WaitForExit();
        }

        [Theory]
        [InlineData("1024 0", "/tmp/ttyAdvantech", "SMS1024-END")]
        [InlineData("800 1", "/tmp/ttyCongatec", "SMS0800-END")]
        public void SendsTheFrameOnTheModulesPortAndLogsTheReply(String arguments, String port, String frame)
        {
            String boardEnd = port + "Board";
            String folder = Directory.CreateTempSubdirectory().FullName;
            Process pair = Start("socat", "PTY,link=" + port + ",rawer PTY,link=" + boardEnd + ",rawer", folder);
            Process program = null;
            try
            {
                // Polls up to 100 times at 50 ms, about 5 seconds, for socat to create both links,
                // then goes on either way, so a slow socat shows up as a failed Open.
                for (int i = 0; i < 100 && !(File.Exists(port) && File.Exists(boardEnd)); i++)
                {
                    Thread.Sleep(50);
                }
                using SerialPort board = new SerialPort(boardEnd);
                board.ReadTimeout = 10000;
                board.Open();
                program = StartProgram(arguments, folder);
                // The frame is 11 bytes: "SMS", four width digits, then "-END", so width 800
                // arrives as "SMS0800-END".
                byte[] received = new byte[11];
                // Read can return fewer bytes than asked, so counts accumulate until all 11
                // arrive, each read bounded by the 10-second timeout.
                for (int count = 0; count < received.Length;)
                {
                    count += board.Read(received, count, received.Length - count);
                }
                board.Write("OK!");

                Assert.Equal(frame, Encoding.ASCII.GetString(received));
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
                // The stub appends what it read plus one newline, so the log holds exactly the
                // reply line.
                Assert.Equal("OK!" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "save_log.txt")));
            }
            finally
            {
                if (program != null)
                {
                    End(program);
                }
                End(pair);
            }
        }

        // Console.ReadKey follows each message and throws on redirected input, so only the line counts.
        [Theory]
        [InlineData("", "Error : too few args")]
        [InlineData("1024", "Error : too few args")]
        [InlineData("1281 0", "Error : width incompatible")]
        [InlineData("399 0", "Error : width incompatible")]
        [InlineData("1024 2", "Error : comExpressMode incompatible")]
        public void RefusesWrongArguments(String arguments, String message)
        {
            Process program = StartProgram(arguments, Directory.CreateTempSubdirectory().FullName);
            try
            {
                Assert.Equal(message, program.StandardOutput.ReadLine());
            }
            finally
            {
                End(program);
            }
        }

        [Fact]
        public void ReportsAPortThatCannotBeOpened()
        {
            // Removing the link makes the serial open fail, which StartUART reports as false.
            File.Delete("/tmp/ttyAdvantech");
            Process program = StartProgram("1024 0", Directory.CreateTempSubdirectory().FullName);
            try
            {
                Assert.Equal("Error when trying to open the Serial Port /tmp/ttyAdvantech", program.StandardOutput.ReadLine());
                Assert.True(program.WaitForExit(10000));
                Assert.NotEqual(0, program.ExitCode);
            }
            finally
            {
                End(program);
            }
        }
    }
}
