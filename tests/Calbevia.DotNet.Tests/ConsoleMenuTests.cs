/*
 * Drives the library's console menus end to end. Each test compiles a small program that builds a
 * menu from its command-line mode, runs it under script so it owns a pseudo-terminal, and types
 * keys into it while watching the output. A background task copies all output into one shared
 * buffer and answers each cursor-position request it finds there. Type blocks until an expected
 * text has appeared a given number of times, then writes keys, so each test's Type calls form a
 * wait-then-press script. Counts cover the whole buffer, which is why many waits carry a running
 * total.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Calbevia.DotNet.CLI;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    /// <summary>
    /// The menus read keys from a terminal, so each runs in a console program under a pseudo-terminal
    /// (util-linux script) and is typed to.
    /// </summary>
    public class ConsoleMenuTests : IDisposable
    {
        /// <summary>
        /// The escape sequence a program writes to ask the terminal where the cursor is. Counting
        /// it in the output tells how many replies are owed, and it also marks the moment the
        /// program waits for input.
        /// </summary>
        private const string CURSOR_REQUEST = "\x1b[6n";

        /// <summary>
        /// The first argument picks a mode. In "menu", one action is added per character of the
        /// second argument, with digits mapped to the D0 to D9 keys and letters to their own key,
        /// and each action prints "ran" with its description. In "edit", a Target whose Port starts
        /// at 80 is edited and the result printed. Any other mode edits a Holder with a null list
        /// item, a null dictionary value and an added Count field on key 5. Quotes are doubled
        /// because the string is verbatim.
        /// </summary>
        private const string PROGRAM_SOURCE = @"
using System;
using System.Collections.Generic;
using System.Net;
using Calbevia.DotNet.CLI;
using Calbevia.DotNet.IO;
public class Target { public IPAddress Address { get; set; } public int Port { get; set; } }
public class Holder { public IDisposable Sink { get; set; } public List<string> Tags { get; set; } public Dictionary<string, List<int>> Values { get; set; } }
public static class Program
{
    public static void Main(string[] args)
    {
        if (args[0] == ""menu"")
        {
            var menu = new OnScreenMenu();
            foreach (var c in args[1])
            {
                menu.Add((ConsoleKey)Enum.Parse(typeof(ConsoleKey), char.IsDigit(c) ? ""D"" + c : c.ToString()), ""Action "" + c, (k, s) => Console.WriteLine(""ran "" + s));
            }
            menu.Run();
        }
        else if (args[0] == ""edit"")
        {
            var target = new Target { Port = 80 };
            ConsoleTypeEditorMenu.FromType(target).Run();
            Console.WriteLine(""result {0}:{1}"", target.Address, target.Port);
        }
        else
        {
            ConsoleTypeEditorMenu.FromType(new Holder { Tags = new List<string> { null }, Values = new Dictionary<string, List<int>> { { ""k"", null } } })
                .AddField<int>(0, ConsoleKey.D5, ""Count"", n => true, () => 7, null).Run();
            Console.WriteLine(""done"");
        }
    }
}";

        /// <summary>
        /// The folder name is unique per test instance. xUnit builds a new instance for each test,
        /// so Dispose removes each test's folder.
        /// </summary>
        private readonly string m_strDir = Path.Combine(Path.GetTempPath(), "ConsoleMenuTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds everything the program printed so far, as ASCII. It is used as its own lock
        /// because the reader task appends while the test thread counts and types.
        /// </summary>
        private readonly StringBuilder m_output = new StringBuilder();
        private Process m_process;
        /// <summary>
        /// Counts the cursor requests already answered. It is compared with the count in the
        /// buffer, so each request gets exactly one reply.
        /// </summary>
        private int m_nAnswered;

        public void Dispose()
        {
            // A program still running, for example after a failed wait, is killed before its
            // folder is deleted.
            if (m_process != null && !m_process.HasExited)
            {
                m_process.Kill();
            }
            Directory.Delete(m_strDir, true);
        }

        private void Start(string strMode)
        {
            Directory.CreateDirectory(m_strDir);
            // The library is copied beside the compiled program so the program can load it at run
            // time.
            File.Copy(typeof(OnScreenMenu).Assembly.Location, Path.Combine(m_strDir, "Calbevia.DotNet.dll"));
            var program = Path.Combine(m_strDir, "Menu.exe");
            ServiceHostTests.Compile(PROGRAM_SOURCE, program, m_strDir);
            // script runs the mono command inside a pseudo-terminal and writes its typescript to
            // /dev/null. The terminal's output still arrives on the redirected standard output.
            var start = new ProcessStartInfo("script", "-qfec \"mono '" + program + "' " + strMode + "\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["TERM"] = "xterm";
            m_process = Process.Start(start);
            // Output is read as raw bytes from the base stream rather than by lines, since prompts
            // and escape sequences arrive without a line end.
            var stream = m_process.StandardOutput.BaseStream;
            Task.Run(() =>
            {
                var buffer = new byte[256];
                int nRead;
                while ((nRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The loop below calls Count, which takes this same lock again. Monitor locks
                    // are reentrant, so the reader does not block itself.
                    lock (m_output)
                    {
                        m_output.Append(Encoding.ASCII.GetString(buffer, 0, nRead));
                        // Answer Mono's cursor position requests as a terminal would, before anything is typed.
                        for (; m_nAnswered < Count(CURSOR_REQUEST); m_nAnswered++)
                        {
                            // The reply reports the cursor at row 1, column 1. For example, with
                            // three requests in the buffer and one already answered, two replies
                            // are written.
                            m_process.StandardInput.Write("\x1b[1;1R");
                            m_process.StandardInput.Flush();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Splitting on the text gives one more piece than there are matches, so "a|b|c" split on
        /// "|" gives 3 pieces and 2 matches. Matches do not overlap and are counted from the
        /// program's start.
        /// </summary>
        private int Count(string strText)
        {
            lock (m_output)
            {
                return m_output.ToString().Split(new[] { strText }, StringSplitOptions.None).Length - 1;
            }
        }

        /// <summary>
        /// Waits until the text has been printed <paramref name="nTimes"/> times, then types the keys.
        /// </summary>
        private void Type(string strKeys, string strAwaited, int nTimes = 1)
        {
            var watch = Stopwatch.StartNew();
            while (Count(strAwaited) < nTimes)
            {
                // Polls every 50 ms. After 30 seconds the assert fails with the awaited text and
                // the whole output, so a hang shows what was printed.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Not printed: " + strAwaited + Environment.NewLine + m_output);
                Thread.Sleep(50);
            }
            // Keys are written under the output lock so they cannot land between the bytes of a
            // cursor reply sent by the reader task.
            lock (m_output)
            {
                m_process.StandardInput.Write(strKeys);
                m_process.StandardInput.Flush();
            }
        }

        private string WaitForExit()
        {
            // Fails if the program has not exited within 30 seconds. The short sleep leaves the
            // reader task time to append the last bytes before the buffer is read.
            Assert.True(m_process.WaitForExit(30000), m_output.ToString());
            Thread.Sleep(200);
            return m_output.ToString();
        }

        [Fact]
        public void OnScreenMenu_DrawsOnlyOnChanges_AndPagesToTheLastAction()
        {
            const string HEADER = "Please select one of the following options :";
            // There are 24 actions, digits 0 to 9 and letters A to M plus O, with N, P and Q left
            // out. In the steps below, n moves to the next page, p moves back and q quits.
            Start("menu 0123456789ABCDEFGHIJKLMO");
            Type("", "for next page");
            Thread.Sleep(1000);
            // After a second with no key, the header was drawn only once, so the menu does not
            // redraw while idle.
            Assert.Equal(1, Count(HEADER));

            // 24 actions, a header and a footer on a 25-line page: the last action is on page 2.
            Assert.Equal(0, Count("O - Action O"));
            // Each step waits for a screen and then presses a key. The count of 2 on the last step
            // waits for page one's second drawing.
            Type("n", HEADER);
            Type("o", "O - Action O");
            Type("p", "ran Action O");
            Type("q", "D0 - Action 0", 2);

            WaitForExit();
            // Four headers are drawn: page one, page two, page two again after action O ran, and
            // page one again after p. Action O shows on both drawings of page two.
            Assert.Equal(4, Count(HEADER));
            Assert.Equal(2, Count("O - Action O"));
        }

        [Fact]
        public void OnScreenMenu_FullPageWithAnActionOnQ_HasNoEmptyPage_AndQuitsOnEscape()
        {
            // 23 actions fill a page; the quit and paging commands take no line of it.
            Start("menu 0123456789ABCDEFGHIJKLQ");
            // Waits only until the program first asks for the cursor, then lets it sit for a
            // second.
            Type("", CURSOR_REQUEST);
            Thread.Sleep(1000);
            // After n, the page with action Q must still be on screen, since no second page
            // exists.
            Type("n", "Q - Action Q");
            Thread.Sleep(1000);
            // Q belongs to an action here, so q runs it. Escape is what ends the menu afterwards.
            Type("q", "Q - Action Q");
            Type("\x1b", "ran Action Q");

            WaitForExit();
            Assert.Equal(2, Count("Please select one of the following options :"));
        }

        [Fact]
        public void ConsoleTypeEditorMenu_EnterKeepsTheValueAfterARefusedEntry_AndAnAddressIsTyped()
        {
            Start("edit");
            // Key 1 opens the Port field once the menu is drawn.
            Type("1", "Q) Quit");
            // Text that is no Int32 is refused, and the prompt comes back. That second prompt is
            // what the next step waits for.
            Type("abc\r", "Port [System.Int32] : " + CURSOR_REQUEST);
            // A bare Enter leaves Port at the 80 the program set, as the final result line shows.
            Type("\r", "Port [System.Int32] : " + CURSOR_REQUEST, 2);
            Type("0", "Q) Quit", 2);
            // The address is typed as text and parsed. The menu then lists the new value before q
            // quits.
            Type("192.168.7.7\r", "Address [System.Net.IPAddress] : " + CURSOR_REQUEST);
            Type("q", "Address [System.Net.IPAddress] = 192.168.7.7");

            Assert.Contains("result 192.168.7.7:80", WaitForExit());
        }

        [Fact]
        public void ConsoleTypeEditorMenu_OpensNullItemsAndEmptyLists_ListsAnInterfaceItCannotCreate_AndRetriesATypedField()
        {
            // Tags holds a null item and Values a null list, opened empty; the Sink interface can't
            // be created, so its key opens nothing; Count refuses text that is no number.
            Start("holder");
            // The main menu lists Sink first. Key 1 opens the Tags list, which shows its null item
            // as an empty String entry.
            Type("1", "0) Sink [System.IDisposable] = Sink");
            Type("b", "0) Item [0] [System.String] = ");
            // Counts are running totals of every screen drawn since start. Each step therefore
            // waits for one more drawing of its marker than the last time.
            Type("2", "Q) Quit", 2);
            // The Values dictionary shows its key k. Key 0 opens the null list stored under it as
            // an empty list.
            Type("0", "0) KeyValue [k] [System.Collections.Generic.List`1[System.Int32]] = KeyValue [k]");
            Type("b", "B) Back", 4);
            Type("b", "B) Back", 6);
            Type("0", "Q) Quit", 3);
            // Pressing 0 on the Sink field only redraws the main menu, which is the fourth Quit.
            // Key 5 then opens the added Count field.
            Type("5", "Q) Quit", 4);
            // x is refused and the prompt repeats. Enter on the repeated prompt returns to the
            // menu, and q then ends the program.
            Type("x\r", "Count : " + CURSOR_REQUEST);
            Type("\r", "Count : " + CURSOR_REQUEST, 2);
            Type("q", "Q) Quit", 5);

            Assert.Contains("done", WaitForExit());
        }
    }
}
