/*
 * Records one screen region of a display to a file and is controlled through its standard streams.
 * Arguments arrive as name=value pairs and are parsed into a dictionary, which sets the recorder's
 * video, audio, mouse pointer and logging options. Before Main runs, the static constructor maps
 * audio input friendly names to device names. Status changes and completion go to standard output
 * and errors to standard error, one flushed line each. Commands read from standard input pause,
 * resume or end the recording, and Main then stops the recorder and waits for its completion or
 * failure event before closing the writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ScreenRecorderLib;

namespace VideoCapture {
    class Program {
        /// <summary>
        /// The values match the Windows shell scaling enumeration that SetProcessDpiAwareness
        /// expects, so they must not be renumbered.
        /// </summary>
        private enum PROCESS_DPI_AWARENESS
        {
            Process_DPI_Unaware = 0,
            Process_System_DPI_Aware = 1,
            Process_Per_Monitor_DPI_Aware = 2
        }

        [DllImport("SHCore.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

        /// <summary>
        /// Keys are friendly names, which are what the AudioInputDeviceName argument carries.
        /// Values are the device names that AudioOptions.AudioInputDevice needs.
        /// </summary>
        private static Dictionary<string, string> AUDIO_DEVICE_FRIENDLY_NAME_TO_DEVICE_NAME;

        /// <summary>
        /// This runs before Main, so devices are enumerated even when Main returns at once for
        /// having no arguments. If two devices share a friendly name, the later one wins.
        /// </summary>
        static Program() {
            Program.AUDIO_DEVICE_FRIENDLY_NAME_TO_DEVICE_NAME = new Dictionary<string, string>();

            IEnumerable<AudioDevice> sourceDevices = Recorder.GetSystemAudioDevices(AudioDeviceSource.InputDevices);
            foreach(AudioDevice sourceDevice in sourceDevices) {
                Program.AUDIO_DEVICE_FRIENDLY_NAME_TO_DEVICE_NAME[sourceDevice.FriendlyName] = sourceDevice.DeviceName;
            }
        }

        /**
         * A dictionary of all arguments and their values passed into this program.
         * Keys are argument names. Values are the arguments' given values.
         * All arguments given to ParseArgs must be in the form argName=argVal
         */
        private static Dictionary<string, string> ParseArgs(string[] args) {
            var parsedArgs = new Dictionary<string, string>();

            try {
                foreach(string arg in args) {
                    // The split is at the first '=', so "a=b=c" yields name "a" and value "b=c".
                    // An argument with no '=' makes IndexOf return -1, and Substring then throws.
                    // The catch reports that, and later arguments are not parsed.
                    string argName = arg.Substring(0, arg.IndexOf('='));
                    string argVal = arg.Substring(arg.IndexOf('=') + 1);
                    // A repeated name keeps its last value.
                    parsedArgs[argName] = argVal;
                }
            }catch(Exception e) {
                Program.SendStdErr(e.Message);
            }

            return parsedArgs;
        }

        private static StreamWriter stdErrWriter;
        private static StreamWriter stdOutWriter;

        /// <summary>
        /// Flushing each line lets a reader of the stream see it at once instead of when the buffer
        /// fills.
        /// </summary>
        private static void SendStdErr(string text) {
            Program.stdErrWriter.WriteLine(text);
            Program.stdErrWriter.Flush();
        }

        private static void SendStdOut(string text) {
            Program.stdOutWriter.WriteLine(text);
            Program.stdOutWriter.Flush();
        }

        static void Main(string[] args) {
            // With no arguments, nothing is recorded and the writers are never created.
            if(args.Length == 0) return;

            // Per-monitor awareness keeps Windows from scaling coordinates, so X, Y, Width and
            // Height are taken as real pixels. The return value is ignored.
            Program.SetProcessDpiAwareness(Program.PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);

            Program.stdErrWriter = new StreamWriter(Console.OpenStandardError());
            Program.stdOutWriter = new StreamWriter(Console.OpenStandardOutput());

            Dictionary<string, string> parsedArgs = Program.ParseArgs(args);
            
            // Filepath, Display, X, Y, Width, Height, Bitrate, Framerate, Quality and
            // EnableMousePointer are indexed directly, so a missing one throws
            // KeyNotFoundException. Only the three keys checked with ContainsKey below have
            // defaults.
            string filepath = parsedArgs["Filepath"];
            bool fileIsReady = true;
            // An existing file is replaced. If it cannot be deleted, for example because it is
            // locked, no recording starts and the else branch reports the path.
            if(File.Exists(filepath)) {
                try {
                    File.Delete(filepath);
                }catch {
                    fileIsReady = false;
                }
            }

            if(fileIsReady) {
                var sources = new List<RecordingSourceBase>();
                var display = new DisplayRecordingSource(parsedArgs["Display"]);
                display.RecorderApi = RecorderApi.WindowsGraphicsCapture;
                display.IsBorderRequired = false;
                sources.Add(display);

                // Boolean.Parse accepts "true" or "false" in any case and throws FormatException
                // for other text.
                bool captureSystemAudio = parsedArgs.ContainsKey("CaptureSystemAudio") ? Boolean.Parse(parsedArgs["CaptureSystemAudio"]) : false;
                string audioInputDeviceFriendly = parsedArgs.ContainsKey("AudioInputDeviceName") ? parsedArgs["AudioInputDeviceName"] : "";
                bool useHardwareAcceleration = parsedArgs.ContainsKey("UseHardwareAcceleration") ? Boolean.Parse(parsedArgs["UseHardwareAcceleration"]) : false;
                
                // Audio is enabled when system audio is requested, when a microphone name is
                // given, or both. Double.Parse and Int32.Parse use the current culture and throw
                // on malformed numbers.
                var recorderOpts = new RecorderOptions() {
                    SourceOptions = new SourceOptions() { RecordingSources = sources },
                    OutputOptions = new OutputOptions {
                        RecorderMode = RecorderMode.Video,
                        SourceRect = new ScreenRect(Double.Parse(parsedArgs["X"]), Double.Parse(parsedArgs["Y"]), Double.Parse(parsedArgs["Width"]), Double.Parse(parsedArgs["Height"]))
                    },
                    AudioOptions = new AudioOptions() {
                        IsAudioEnabled = captureSystemAudio || audioInputDeviceFriendly.Length > 0,
                        IsOutputDeviceEnabled = captureSystemAudio,
                        IsInputDeviceEnabled = audioInputDeviceFriendly.Length > 0,
                        Bitrate = AudioBitrate.bitrate_192kbps,
                        Channels = AudioChannels.Stereo
                    },
                    VideoEncoderOptions = new VideoEncoderOptions() {
                        Bitrate = Int32.Parse(parsedArgs["Bitrate"]),
                        Framerate = Int32.Parse(parsedArgs["Framerate"]),
                        IsFixedFramerate = true,
                        IsHardwareEncodingEnabled = useHardwareAcceleration,
                        IsFragmentedMp4Enabled = true,
                        IsMp4FastStartEnabled = false,
                        Encoder = new H264VideoEncoder() {
                            BitrateMode = H264BitrateControlMode.Quality,
                            EncoderProfile = H264Profile.Baseline
                        },
                        Quality = Int32.Parse(parsedArgs["Quality"])
                    },
                    MouseOptions = new MouseOptions() { IsMousePointerEnabled = Boolean.Parse(parsedArgs["EnableMousePointer"]) },
                    LogOptions = new LogOptions() {
                        IsLogEnabled = true,
                        LogFilePath = Path.GetTempPath() + "Contoso_Clip_VideoCapture.log",
                        LogSeverityLevel = LogLevel.Debug
                    }
                };
                
                if(audioInputDeviceFriendly.Length > 0) {
                    // A friendly name that no input device had when the static constructor ran
                    // throws KeyNotFoundException here.
                    recorderOpts.AudioOptions.AudioInputDevice = Program.AUDIO_DEVICE_FRIENDLY_NAME_TO_DEVICE_NAME[audioInputDeviceFriendly];
                }

                // When both system audio and a microphone are captured, each is set to half volume
                // in the mix.
                if(captureSystemAudio && audioInputDeviceFriendly.Length > 0) {
                    recorderOpts.AudioOptions.InputVolume = 0.5f;
                    recorderOpts.AudioOptions.OutputVolume = 0.5f;
                }
                
                Recorder r = Recorder.CreateRecorder(recorderOpts);
                // Set once the recording has completed or failed; the recorder may raise both events
                // on its own thread after Stop returns.
                var finished = new ManualResetEventSlim();
                r.OnRecordingComplete += (object sender, RecordingCompleteEventArgs e) => {
                    Program.SendStdOut("Complete");
                    finished.Set();
                };
                r.OnRecordingFailed += (object sender, RecordingFailedEventArgs e) => {
                    Program.SendStdErr(e.Error);
                    finished.Set();
                };
                // Each status is written as its own word on one line of standard output. Statuses
                // other than these four write nothing.
                r.OnStatusChanged += (object sender, RecordingStatusEventArgs e) => {
                    switch(e.Status) {
                        case RecorderStatus.Idle:
                            Program.SendStdOut("Idle");
                            break;
                        case RecorderStatus.Recording:
                            Program.SendStdOut("Recording");
                            break;
                        case RecorderStatus.Paused:
                            Program.SendStdOut("Paused");
                            break;
                        case RecorderStatus.Finishing:
                            Program.SendStdOut("Finishing");
                            break;
                    }
                };

                // Record returns without waiting for the recording to end. Progress arrives only
                // through the events above.
                r.Record(filepath);

                var stopHeartbeat = new CancellationTokenSource();
                var token = stopHeartbeat.Token;
                // The loop checks the token every 10 ms and ends once Cancel is called below.
                // Passing the token to Task.Run means the task ends as cancelled if it had not yet
                // started.
                var task = Task.Run(async () => {
                    while(true) {
                        if(token.IsCancellationRequested) return;
                        await Task.Delay(10);
                    }
                }, token);
                
                bool terminate = false;
                var stdin = new StreamReader(Console.OpenStandardInput());

                while(!terminate) {
                    // ReadLine blocks until a line arrives or input ends, so the recording runs
                    // during the wait.
                    string command = stdin.ReadLine();

                    // Closed input stops the recording like Terminate.
                    if(command == null) break;
                    
                    command = command.Trim();
                    // Matching is case sensitive after trimming. Unknown commands are ignored and
                    // the loop reads the next line.
                    switch(command) {
                        case "Pause":
                            r.Pause();
                            break;
                        case "Resume":
                            r.Resume();
                            break;
                        case "Terminate":
                            terminate = true;
                            break;
                    }
                }

                // Stop runs after input is closed. The output writers stay open until the recording
                // has completed or failed, so that the lines raised while stopping are still written.
                stdin.Close();
                // Cancel must come before the wait below, or the heartbeat loop never ends.
                stopHeartbeat.Cancel();
                // No pool thread may still be in the heartbeat when Main returns: Mono aborts then.
                Task.WhenAny(task).Wait();
                r.Stop();
                // This blocks until one of the two handlers calls Set. If the recorder raises
                // neither event, Main does not return.
                finished.Wait();
            }else {
                Program.SendStdErr("Invalid filepath: " + parsedArgs["Filepath"]);
            }

            // Both branches reach this, so the writers are closed after an invalid path too.
            Program.stdErrWriter.Close();
            Program.stdOutWriter.Close();
        }
    }
}
