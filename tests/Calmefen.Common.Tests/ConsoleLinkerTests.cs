/*
 * Checks that ConsoleLinker routes Console output into a multiline TextBox: it gates output on
 * UpdateOn, clears the box when MaxLength would be exceeded, and delivers writes from other
 * threads onto the box's thread. xUnit builds a fresh instance per test, so each test gets its own
 * linker and box. Dispose restores the console writer.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Calmefen.Common.Tests
{
    public class ConsoleLinkerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run in order, so the original writer is captured before ConsoleLinker
        /// is created.
        /// </summary>
        readonly TextWriter originalOut = Console.Out;
        readonly ConsoleLinker linker = new ConsoleLinker();
        readonly TextBox box = new TextBox { Multiline = true };

        public ConsoleLinkerTests()
        {
            linker.TextBox = box;
        }

        public void Dispose()
        {
            Console.SetOut(originalOut);
            box.Dispose();
        }

        [Fact]
        public void ConsoleWrite_ShowsInTheBoxOnlyWhileUpdateOn()
        {
            Console.Write("hidden");
            Assert.Equal("", box.Text);

            linker.UpdateOn = true;
            Console.Write("shown");
            Console.Write(" again");
            Console.WriteLine();
            Console.Write('!');

            // String, char and WriteLine output all reach the box in order.
            Assert.Equal("shown again" + Environment.NewLine + "!", box.Text);
        }

        [Fact]
        public void TextPastMaxLength_ClearsTheBoxFirst()
        {
            linker.UpdateOn = true;
            linker.MaxLength = 10;

            Console.Write("123456");
            Console.Write("7890");
            Assert.Equal("1234567890", box.Text);
            // Ten characters fit exactly; the eleventh would pass MaxLength, so the box is cleared
            // before "X" is added.
            Console.Write("X");

            Assert.Equal("X", box.Text);
        }

        [Fact]
        public void WriteFromAnotherThread_ReachesTheBoxOnItsOwnThread()
        {
            linker.UpdateOn = true;
            using (var form = new Form())
            {
                form.Controls.Add(box);
                // Showing the form creates the box's handle, which the cross-thread update needs.
                form.Show();
                var writer = new Thread(() => Console.Write("from worker"));
                writer.Start();

                // DoEvents pumps the message loop so that the update posted from the worker runs
                // on this thread.
                TestUtil.WaitUntil(() => { Application.DoEvents(); return box.Text == "from worker"; }, "text from the worker thread");
                writer.Join();
            }
        }
    }
}
