using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    ///   Starts the built VideoCapture.exe the way its parent process does.
    /// </summary>
    public class VideoCaptureTests
    {
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../VideoCapture/bin/Debug/net48/VideoCapture.exe"));

        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");

        private static readonly string[] Terminate = { "Terminate" };

        private string[] Required(string filepath)
        {
            return new[] { "Filepath=" + filepath, "Display=DISPLAY1", "X=10", "Y=20", "Width=640", "Height=480",
                "Bitrate=8000000", "Framerate=30", "Quality=70", "EnableMousePointer=true" };
        }

        /// <summary>
        ///   Sends the input lines and closes stdin; returns the exit code, the stdout lines and
        ///   stderr.
        /// </summary>
        private static Tuple<int, string[], string> Run(string[] args, string[] input, string inputDevices = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["SCREENRECORDERLIB_INPUT_DEVICES"] = inputDevices;
            using (Process process = Process.Start(start))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                try
                {
                    foreach (string line in input)
                        process.StandardInput.WriteLine(line);
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // It ended before reading its input.
                }
                Assert.True(process.WaitForExit(30000));
                return Tuple.Create(process.ExitCode,
                    stdout.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), stderr.Result);
            }
        }

        [Fact]
        public void RecordsRegionIntoReplacedFileUntilTerminate()
        {
            File.WriteAllText(file, "old");
            var result = Run(Required(file), Terminate);
            Assert.Equal(0, result.Item1);
            Assert.Equal(new[] { "Recording", "Finishing", "Idle", "Complete" }, result.Item2);
            Assert.Equal("", result.Item3);
            string[] recorded = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(new[] { "Display=DISPLAY1", "SourceRect=10,20,640,480", "Bitrate=8000000", "Framerate=30",
                "Quality=70", "IsMousePointerEnabled=True", "IsHardwareEncodingEnabled=False", "IsAudioEnabled=False" },
                recorded.Take(8));
        }

        [Fact]
        public void PauseAndResumeReportTheirStatusAndClosedInputStops()
        {
            var result = Run(Required(file), new[] { "Pause", " Resume ", "Unknown" });
            File.Delete(file);
            Assert.Equal(new[] { "Recording", "Paused", "Recording", "Finishing", "Idle", "Complete" }, result.Item2);
        }

        [Fact]
        public void AudioDevicesAreChosenByFriendlyNameAndMixedAtHalfVolume()
        {
            const string devices = "Mic=first;Line=line;Mic=second";
            Run(Required(file).Concat(new[] { "CaptureSystemAudio=true", "AudioInputDeviceName=Mic", "UseHardwareAcceleration=true" }).ToArray(),
                Terminate, devices);
            Assert.Equal(new[] { "IsHardwareEncodingEnabled=True", "IsAudioEnabled=True", "IsOutputDeviceEnabled=True",
                "IsInputDeviceEnabled=True", "AudioInputDevice=second", "InputVolume=0.5", "OutputVolume=0.5" },
                File.ReadAllLines(file).Skip(6));

            Run(Required(file).Concat(new[] { "AudioInputDeviceName=Line" }).ToArray(), Terminate, devices);
            Assert.Equal(new[] { "IsAudioEnabled=True", "IsOutputDeviceEnabled=False", "IsInputDeviceEnabled=True",
                "AudioInputDevice=line", "InputVolume=1", "OutputVolume=1" }, File.ReadAllLines(file).Skip(7));
            File.Delete(file);
        }

        [Fact]
        public void ErrorsGoToStandardError()
        {
            var undeletable = Run(Required("/proc/version"), Terminate);
            Assert.Empty(undeletable.Item2);
            Assert.Equal("Invalid filepath: /proc/version", undeletable.Item3.Trim());

            string missingFolder = "/no-such-folder/" + Guid.NewGuid() + ".mp4";
            var failed = Run(Required(missingFolder), Terminate);
            Assert.Equal(0, failed.Item1);
            Assert.Equal(new[] { "Idle" }, failed.Item2);
            Assert.Contains(missingFolder, failed.Item3);

            var withoutEquals = Run(Required(file).Concat(new[] { "NoEquals" }).ToArray(), Terminate);
            File.Delete(file);
            Assert.Equal(new[] { "Recording", "Finishing", "Idle", "Complete" }, withoutEquals.Item2);
            Assert.NotEqual("", withoutEquals.Item3);
        }

        [Fact]
        public void NoArgumentsEndsAtOnceSilently()
        {
            var result = Run(new string[0], Terminate);
            Assert.Equal(0, result.Item1);
            Assert.Empty(result.Item2);
            Assert.Equal("", result.Item3);
        }
    }
}
