/*
 * Tests MemoryManager through reflection on its private members, driving each test with a real
 * Windows Forms message loop. RunLoop hands every idle event to a step callback. One test checks
 * that attaching inside a running loop sets the static instance field only on Windows NT. The
 * other rewrites the private lastHit tick stamp between idle events.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SmartAssembly.MemoryManagement.Tests
{
    public class MemoryManagerTests
    {
        /// <summary>
        /// Runs a plain form's loop, calling step on each idle event with its count, until step returns true.
        /// </summary>
        private static void RunLoop(Func<int, bool> step)
        {
            using (Form form = new Form())
            {
                int count = 0;
                EventHandler idle = null;
                idle = (sender, e) =>
                {
                    if (step(++count))
                    {
                        // Application.Idle is static, so the handler is removed before closing to
                        // keep it from firing in later loops.
                        Application.Idle -= idle;
                        form.Close();
                    }
                    else
                    {
                        // Posting an empty message wakes the loop, so it goes idle again and the
                        // next step runs.
                        form.BeginInvoke(new MethodInvoker(() => { }));
                    }
                };
                Application.Idle += idle;
                Application.Run(form);
            }
        }

        [Fact]
        public void AttachAppInRunningLoopAttachesOnlyOnWindowsNT()
        {
            RunLoop(count =>
            {
                MemoryManager.AttachApp();
                return true;
            });
            object instance = typeof(MemoryManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The instance is expected to be non-null exactly when the platform is Win32NT.
            Assert.Equal(Environment.OSVersion.Platform == PlatformID.Win32NT, instance != null);
        }

        [Fact]
        public void IdleTrimsAtMostOncePerSecond()
        {
            // Passing true allows the non-public constructor.
            object manager = Activator.CreateInstance(typeof(MemoryManager), true);
            FieldInfo lastHit = typeof(MemoryManager).GetField("lastHit", BindingFlags.NonPublic | BindingFlags.Instance);
            long trimmed = 0, setBack = 0, afterTrim = 0, afterSetBack = 0;
            RunLoop(count =>
            {
                // The manager's handler runs before this one on each idle event.
                if (count == 1)
                {
                    trimmed = DateTime.Now.Ticks;
                    lastHit.SetValue(manager, trimmed);
                    return false;
                }
                if (count == 2)
                {
                    afterTrim = (long)lastHit.GetValue(manager);
                    // A stamp two seconds old, more than a second back, should be renewed on the
                    // next idle event.
                    setBack = trimmed - 2 * TimeSpan.TicksPerSecond;
                    lastHit.SetValue(manager, setBack);
                    return false;
                }
                afterSetBack = (long)lastHit.GetValue(manager);
                return true;
            });
            Assert.Equal(trimmed, afterTrim);
            Assert.True(afterSetBack > setBack);
        }
    }
}
