/*
 * Drives HDDApplicationContext end to end: each test stores an LED mask in the registry, starts a
 * context on one shared STA thread, acts inside its message loop, then leaves through
 * Application.Exit. Private fields and ToggleLight are reached by reflection, and menu items are
 * found by their text. Lights are read through the context's GetKeyState. The assertions cover the
 * tray icon, menu checks, the stored mask (1 NumLock, 2 CapsLock, 4 ScrollLock), disk-driven
 * flashing, the About dialog and shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HddActivity.Tests
{
    // The tests share the lights of the user32 stand-in and the registry, so they run one at a time.
    public class HDDApplicationContextTests
    {
        /// <summary>
        /// Per-user registry key whose LEDs DWORD holds the mask of chosen lights.
        /// </summary>
        private const string regkeyName = @"HKEY_CURRENT_USER\Software\MelleTix\HDDActivity";
        /// <summary>
        /// Virtual-key codes passed to GetKeyState.
        /// </summary>
        private const int numLock = 0x90;
        private const int capsLock = 0x14;

        /// <summary>
        /// Reads the application's own string table, so expected menu and tooltip texts follow the
        /// current UI culture.
        /// </summary>
        ResourceManager rm = new ResourceManager("HDDActivity.Properties.Strings", typeof(HDDApplicationContext).Assembly);

        // Mono runs one message loop after another only on the same thread, so every context of
        // the tests is run on this one.
        private static readonly BlockingCollection<Action> uiWork = startUiThread();

        private static BlockingCollection<Action> startUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            // Runs queued actions in order, for as long as the process lives; IsBackground lets
            // the test process end while this thread still waits, and Windows Forms needs STA.
            Thread ui = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        // Starts a context over the stored lights as Program does, runs inLoop inside its message
        // loop, then leaves through the program's own exit path.
        private static HDDApplicationContext run(int storedLEDs, Action<HDDApplicationContext> inLoop)
        {
            // Written before the context is built, because a new context restores its checked
            // lights from this value.
            Registry.SetValue(regkeyName, "LEDs", storedLEDs, RegistryValueKind.DWord);
            HDDApplicationContext context = null;
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try
                    {
                        context = new HDDApplicationContext();
                        // A one-shot 1 ms timer makes inLoop run on the UI thread only after
                        // Application.Run has started the loop.
                        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                        timer.Interval = 1;
                        timer.Tick += (sender, e) =>
                        {
                            timer.Stop();
                            // A failure is kept rather than thrown, so Application.Exit still ends
                            // the loop and the waiting caller is released.
                            try { inLoop(context); }
                            catch (Exception ex) { failure = ex; }
                            Application.Exit();
                        };
                        timer.Start();
                        Application.Run(context);
                    }
                    catch (Exception ex) { failure = ex; }
                    // ApplicationExit is static: this context's handler must not run again at the
                    // next exit.
                    Application.ApplicationExit -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), context, "OnApplicationExit");
                    done.Set();
                });
                // Blocks the test thread until the whole run, including the handler removal, is
                // finished.
                done.Wait();
            }
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
            return context;
        }

        private static T field<T>(HDDApplicationContext context, string name)
        {
            // The name must match a private instance field; GetField returns null for an unknown
            // name, and GetValue then throws NullReferenceException.
            return (T)typeof(HDDApplicationContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
        }

        private static void toggleLight(HDDApplicationContext context, bool turnOn)
        {
            // Runs on whichever thread calls it: the UI thread inside inLoop, or the test thread
            // after run returns.
            typeof(HDDApplicationContext).GetMethod("ToggleLight", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, new object[] { turnOn });
        }

        private static NotifyIcon trayIcon(HDDApplicationContext context)
        {
            return field<NotifyIcon>(context, "hddTrayIcon");
        }

        private static IEnumerable<MenuItem> menuItems(HDDApplicationContext context)
        {
            return trayIcon(context).ContextMenu.MenuItems.Cast<MenuItem>();
        }

        private static MenuItem item(HDDApplicationContext context, string text)
        {
            // Single throws unless exactly one item has that text, so the two "-" separators can't
            // be looked up this way.
            return menuItems(context).Single(mi => mi.Text == text);
        }

        private static string[] checkedLights(HDDApplicationContext context)
        {
            return menuItems(context).Where(mi => mi.Checked).Select(mi => mi.Text).ToArray();
        }

        private static object storedLEDs()
        {
            return Registry.GetValue(regkeyName, "LEDs", null);
        }

        private static bool lightOn(int virtualKeyCode)
        {
            // A light counts as on only when GetKeyState returns a positive value.
            return HDDApplicationContext.GetKeyState(virtualKeyCode) > 0;
        }

        [Fact]
        public void StartShowsIdleIconWithMenuAndStoredChoice()
        {
            run(1, context =>
            {
                NotifyIcon icon = trayIcon(context);
                Assert.True(icon.Visible);
                Assert.Same(field<Icon>(context, "idleIcon"), icon.Icon);
                Assert.Equal(new[] { rm.GetString("About"), "-", "NumLock", "CapsLock", "ScrollLock", "-", rm.GetString("Exit") },
                    menuItems(context).Select(mi => mi.Text));
                // Mask 1 chooses only NumLock, so the tooltip lists just " Num" on its second
                // line.
                Assert.Equal(rm.GetString("ShowHDAccess") + "\n Num", icon.Text);
            });
        }

        [Fact]
        public void ChosenLightIsStoredAndRestored()
        {
            run(0, context =>
            {
                item(context, "CapsLock").PerformClick();
                Assert.True(item(context, "CapsLock").Checked);
                Assert.Equal(2, storedLEDs());
                Assert.Equal(rm.GetString("ShowHDAccess") + "\n Caps", trayIcon(context).Text);
            });
            // Mask 5 is 1 + 4, so a fresh context checks NumLock and ScrollLock and leaves
            // CapsLock unchecked.
            run(5, context => Assert.Equal(new[] { "NumLock", "ScrollLock" }, checkedLights(context)));
        }

        [Fact]
        public void DiskWritesFlashChosenLight()
        {
            bool seenOn = false;
            run(1, context =>
            {
                // Each pass rewrites the same 64 KiB at offset 0 and flushes it to disk, so the
                // file stays small while traffic continues; the loop stops once NumLock reads on
                // or after 5 seconds.
                byte[] block = new byte[64 * 1024];
                Stopwatch watch = Stopwatch.StartNew();
                // DeleteOnClose removes the temporary file when the stream is disposed.
                using (FileStream file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
                    while (!seenOn && watch.Elapsed.TotalSeconds < 5)
                    {
                        file.Position = 0;
                        file.Write(block, 0, block.Length);
                        file.Flush(true);
                        seenOn = lightOn(numLock);
                    }
            });
            Assert.True(seenOn);
        }

        [Fact]
        public void AboutOpensOneFormAtATime()
        {
            run(0, context =>
            {
                MenuItem about = item(context, rm.GetString("About"));
                about.PerformClick();
                about.PerformClick();
                // The second click while the form is open must not open another.
                AboutForm first = Assert.Single(Application.OpenForms.OfType<AboutForm>());
                first.Close();
                about.PerformClick();
                // After the first form closes, a click opens a new instance.
                Assert.NotSame(first, Assert.Single(Application.OpenForms.OfType<AboutForm>()));
            });
        }

        [Fact]
        public void ExitStopsPollingLeavesLightsOffAndHidesIcon()
        {
            // The light is switched on inside the loop, so the exit path has something to turn
            // off.
            HDDApplicationContext context = run(1, c => toggleLight(c, true));
            // Fails if the polling thread is still running a second after exit.
            Assert.True(field<Thread>(context, "hddActivityThread").Join(1000));
            Assert.False(lightOn(numLock));
            Assert.False(trayIcon(context).Visible);
        }

        [Theory]
        [InlineData("NumLock", 1)]
        [InlineData("CapsLock", 2)]
        [InlineData("ScrollLock", 4)]
        public void EachLightHasItsOwnMaskBit(string light, int mask)
        {
            // From mask 0, clicking the item must store exactly its bit, and starting with that
            // bit must check only that item.
            run(0, context => item(context, light).PerformClick());
            Assert.Equal(mask, storedLEDs());
            run(mask, context => Assert.Equal(new[] { light }, checkedLights(context)));
        }

        [Fact]
        public void UncheckingLastLightSwitchesItOffAndShowsTrayInfo()
        {
            run(2, context =>
            {
                // CapsLock is lit first, so unchecking it has to switch it off.
                toggleLight(context, true);
                item(context, "CapsLock").PerformClick();
                Assert.False(lightOn(capsLock));
                Assert.Equal(0, storedLEDs());
                Assert.Equal(rm.GetString("TrayInfo"), trayIcon(context).Text);
            });
        }

        [Fact]
        public void ToggleLightPressesOnlyLightsThatDiffer()
        {
            HDDApplicationContext context = run(1, c => { });
            // Waits for the polling thread to end, so only the calls below change NumLock.
            field<Thread>(context, "hddActivityThread").Join();
            toggleLight(context, true);
            // A repeated call with the same state must leave the light as it is; a blind key press
            // would turn it back off.
            toggleLight(context, true);
            Assert.True(lightOn(numLock));
            toggleLight(context, false);
            toggleLight(context, false);
            Assert.False(lightOn(numLock));
        }
    }
}
