/*
 * Tests the station settings form end to end: each test seeds registry keys named by its first
 * argument plus _80 and _128, starts the program with that argument, clicks and types at fixed
 * window points, then reads both keys back. Run puts a time limit on every external command, and
 * App owns the program's process and window id. Read is called only after the App is disposed, so
 * the program has stopped before its keys are checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace stanowisko.Tests
{
    /// <summary>
    /// Each test starts the built stanowisko.exe with mono, as a user does, on the display and the
    /// printers that stubs/run.sh provides, drives it with xdotool, and seeds and reads the session
    /// keys in the registry store that it shares with the program. Tests in one class run one at a
    /// time.
    /// </summary>
    public class StationFormTests
    {
        /// <summary>
        /// Seed and Read both open keys under HKEY_LOCAL_MACHINE as this prefix plus a name such as
        /// shows_80.
        /// </summary>
        private const string Sessions = @"SOFTWARE\WOW6432Node\CairoSoftData\Putty\Sessions\";
        /// <summary>
        /// Folder of the test assembly, where stanowisko.exe and red.ico are looked up.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        // Points on the window that xdotool finds, as Mono lays the form out under Xvfb.
        private const string StationBox = "177 52", PrinterList = "229 82", SaveButton = "166 150";

        private static string Run(string file, string args)
        {
            // The timeout command stops the child after ten seconds, so a search --sync that never
            // matches cannot hang a test; it then returns empty output.
            ProcessStartInfo info = new ProcessStartInfo("timeout", "10 " + file + " " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Reading all output before waiting keeps the child from blocking on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                // The fifteen seconds leave room beyond the ten-second limit set by timeout.
                process.WaitForExit(15000);
                return output.Trim();
            }
        }

        private static void Seed(string key, string station, string printer)
        {
            // CreateSubKey opens the key or creates it, so reseeding overwrites values left by an
            // earlier run.
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Sessions + key))
            {
                rk.SetValue("TerminalType", station);
                rk.SetValue("Printer", printer);
                rk.Flush();
            }
        }

        private static string Read(string key)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Sessions + key))
            {
                // A missing key gives null, which lets a test tell an absent key from one with
                // empty values.
                return rk == null ? null : rk.GetValue("TerminalType") + " " + rk.GetValue("Printer");
            }
        }

        private sealed class App : IDisposable
        {
            private readonly Process _process;
            public readonly string Window;

            public App(params string[] args)
            {
                // Only the executable path is quoted; callers quote any argument that may hold
                // spaces.
                _process = Process.Start("mono", "\"" + Path.Combine(Dir, "stanowisko.exe") + "\" " + string.Join(" ", args));
                Window = Run("xdotool", "search --sync --name \"Stanowisko 1\"").Split('\n')[0];
                // A throwing constructor means using never calls Dispose, so the started process
                // is killed here first.
                if (Window == "")
                    Dispose();
                Assert.NotEqual("", Window);
                Run("xdotool", "sleep 1");
            }

            public void Click(string point, string then = "")
            {
                // Any extra xdotool commands in then run after the click in the same call, such as
                // keys for a list opened by it.
                Run("xdotool", "mousemove --window " + Window + " " + point + " click 1 sleep 0.5 " + then);
            }

            public void TypeStation(string text)
            {
                // Select-all and BackSpace clear the box first; TypeStation("7") sends "key ctrl+a
                // BackSpace type 7", and an empty text leaves the box blank.
                Click(StationBox, "key ctrl+a BackSpace" + (text == "" ? "" : " type " + text));
            }

            // Waits up to ten seconds for a message window and dismisses it.
            public bool MessageShown()
            {
                // Empty output means no visible window titled exactly OK appeared before the
                // timeout; Return dismisses the one found.
                bool shown = Run("xdotool", "search --sync --onlyvisible --name ^OK$") != "";
                if (shown)
                    Run("xdotool", "key Return sleep 0.5");
                return shown;
            }

            public bool Exited()
            {
                // Tests expect true after a successful save and false while a message keeps the
                // program open.
                return _process.WaitForExit(10000);
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                    _process.Kill();
                _process.WaitForExit(10000);
                _process.Dispose();
            }
        }

        [Fact]
        public void ShowsTheSettingsOfThe80Key()
        {
            // The two keys hold different values, so what both hold after saving shows which key
            // the form loaded.
            Seed("shows_80", "fslinux042", "Drukarka2");
            Seed("shows_128", "fslinux001", "Drukarka1");
            using (App app = new App("shows"))
            {
                app.Click(SaveButton);
                Assert.True(app.Exited());
            }
            Assert.Equal("fslinux042 Drukarka2", Read("shows_80"));
            Assert.Equal("fslinux042 Drukarka2", Read("shows_128"));
        }

        [Fact]
        public void SavesThePaddedStationAndThePrinterInBothKeys()
        {
            Seed("saves_80", "fslinux042", "Drukarka2");
            Seed("saves_128", "fslinux042", "Drukarka2");
            using (App app = new App("saves"))
            {
                // Typing 7 is expected to be stored as fslinux007, padded to three digits.
                app.TypeStation("7");
                // Up in the opened list is expected to move from Drukarka2 to Drukarka1.
                app.Click(PrinterList, "key Up Return");
                app.Click(SaveButton);
                Assert.True(app.Exited());
            }
            Assert.Equal("fslinux007 Drukarka1", Read("saves_80"));
            Assert.Equal("fslinux007 Drukarka1", Read("saves_128"));
        }

        [Fact]
        public void RefusesAnEmptyStationAndOneWithALetter()
        {
            Seed("refuses_80", "fslinux042", "Drukarka2");
            Seed("refuses_128", "fslinux042", "Drukarka2");
            using (App app = new App("refuses"))
            {
                // Both invalid entries are tried in one run; each must bring up a message.
                foreach (string station in new[] { "", "1a" })
                {
                    app.TypeStation(station);
                    app.Click(SaveButton);
                    Assert.True(app.MessageShown(), "no message for station '" + station + "'");
                }
                // False here means the program is still running after ten seconds, so no save
                // closed it.
                Assert.False(app.Exited());
            }
            Assert.Equal("fslinux042 Drukarka2", Read("refuses_80"));
            Assert.Equal("fslinux042 Drukarka2", Read("refuses_128"));
        }

        [Fact]
        public void ReportsAMissing80KeyAndWritesNothing()
        {
            // Only the 128 key exists; saving must report this, create no 80 key and leave the 128
            // key unchanged.
            Seed("missing_128", "fslinux042", "Drukarka2");
            using (App app = new App("missing"))
            {
                app.TypeStation("7");
                app.Click(PrinterList, "key Down Return");
                app.Click(SaveButton);
                Assert.True(app.MessageShown());
            }
            Assert.Null(Read("missing_80"));
            Assert.Equal("fslinux042 Drukarka2", Read("missing_128"));
        }

        [Fact]
        public void WithoutASessionSaveIsDisabled()
        {
            // Without arguments no session key is named, so Save must not bring up any message.
            using (App app = new App())
            {
                app.Click(SaveButton);
                Assert.False(app.MessageShown());
            }
        }

        [Fact]
        public void ShowsTheIconGivenAsSecondArgument()
        {
            using (App app = new App("icon", "\"" + Path.Combine(Dir, "red.ico") + "\""))
            {
                // xprop prints the icon as 32-bit ARGB values; the test looks for the value
                // 0xffff0000 among them.
                Assert.Contains("0xffff0000", Run("xprop", "-id " + app.Window + " -f _NET_WM_ICON 32x _NET_WM_ICON"));
            }
        }
    }
}
