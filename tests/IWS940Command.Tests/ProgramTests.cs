using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace IWS940Command.Tests
{
    // These start the built program, and the sensor stand-in where a port is needed, as processes.
    public class ProgramTests
    {
        private static Process Start(string dll, string args)
        {
            // Paths resolve against the test's own output directory, so both assemblies must sit
            // there; the quotes keep a path with spaces as one argument.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info);
        }

        private static (int code, string stdout, string stderr) Run(string args)
        {
            using Process p = Start("IWS940Command.dll", args);
            // Both streams are read to their end, which returns only once the child closes them,
            // before the exit code is taken.
            string stdout = p.StandardOutput.ReadToEnd();
            string stderr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, stdout, stderr);
        }

        [Fact]
        public void About_PrintsVersionCopyrightAndAddresses()
        {
            var r = Run("/?");

            Assert.Equal(0, r.code);
            Assert.Equal("IWS940Command version 1.0 build 0\nCopyright (c) 2026\nhttp://devices-vendor.example/ http://sensor-partner.example/\n", r.stdout);
        }

        [Theory]
        [InlineData("/x", "Unknown option: /x")]
        [InlineData("/port", "Index was outside the bounds of the array.")]
        [InlineData("/hpf abc", "The input string 'abc' was not in a correct format.")]
        public void OptionErrors_PrintMessageOnStderrOnly(string args, string message)
        {
            var r = Run(args);

            // Trim drops surrounding whitespace such as a line break, so only the message text is
            // compared.
            Assert.Equal(message, r.stderr.Trim());
            Assert.Equal("", r.stdout);
        }

        [Fact]
        public void PortThatCannotOpen_PrintsCannotStart()
        {
            var r = Run("/port /nonexistent/sensor");

            Assert.StartsWith("Cannot start to recieve: ", r.stderr);
            Assert.Equal("", r.stdout);
        }

        // 0.5 mV at 102.4 Hz, 0.2 mV at 51.2 Hz and 0.1 mV at 118.4 Hz, each in the middle of a 3.2 Hz bin.
        [Theory]
        [InlineData("", 1.63)]
        [InlineData("/hpf 90", 1.23)]
        [InlineData("/ham50", 1.08)]
        [InlineData("/ham60", 1.43)]
        public void Measurement_PrintsSteadySums_AndEnterEndsIt(string options, double expected)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string link = Path.Combine(dir, "sensor0");
            using Process stub = Start("SensorStub.dll", "\"" + link + "\" 0.5@102.4 0.2@51.2 0.1@118.4");
            try
            {
                // Polls every 100 ms for up to 100 tries, about 10 seconds, until the stub has
                // made the link.
                for (int i = 0; i < 100 && !File.Exists(link); i++)
                    Thread.Sleep(100);

                using Process program = Start("IWS940Command.dll", "/port \"" + link + "\" " + options);

                // The 512-sample ring buffer has filled by the 10th line.
                for (int line = 1; line < 20; line++)
                {
                    string text = program.StandardOutput.ReadLine();
                    if (line >= 10)
                        Assert.InRange(double.Parse(text, CultureInfo.InvariantCulture), expected - 0.02, expected + 0.02);
                }

                program.StandardInput.WriteLine();
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
            finally
            {
                // The stub loops forever, so it is killed with its process tree; being in finally,
                // this and the directory removal run even when an assertion fails.
                stub.Kill(true);
                Directory.Delete(dir, true);
            }
        }
    }
}
