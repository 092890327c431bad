using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Calbevia.DotNet.CLI
{
    /// <summary>
    /// Provides an interface to display an on-screen menu in a console application.
    /// </summary>
    public class OnScreenMenu
    {
        /// <summary>
        /// Different kinds of menu lines.
        /// </summary>
        private enum ActionType
        {
            UserAction,
            Header,
            Footer,
            NextPage,
            PrevPage,
            Quit
        };

        /// <summary>
        /// Each entry holds key, display text, kind and callback, in that order. Headers and
        /// footers use ConsoleKey.NoName and a null callback, so Add with ConsoleKey.NoName throws
        /// once any header or footer exists.
        /// </summary>
        List<Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>>> m_lstMenuItems = new List<Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>>>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public OnScreenMenu()
        {
            CurrentPage = 0;
            LinesPerPage = 25;
        }

        /// <summary>
        /// Returns the currently displayed page of the menu.
        /// </summary>
        public int CurrentPage { get; private set; }

        /// <summary>
        /// Returns the number of lines used for the headers.
        /// </summary>
        public int HeaderLinesCount => m_lstMenuItems.Where(i => i.Item3 == ActionType.Header).Count();

        /// <summary>
        /// Returns the number of lines used for the footers.
        /// </summary>
        public int FooterLinesCount => m_lstMenuItems.Where(i => i.Item3 == ActionType.Footer).Count();


        /// <summary>
        /// Returns the total number of lines used for system commands.
        /// </summary>
        public int CommandLinesCount => m_lstMenuItems.Where(i => i.Item3 == ActionType.NextPage || i.Item3 == ActionType.PrevPage || i.Item3 == ActionType.Quit).Count();

        /// <summary>
        /// Returns if a "Quit" option was provided.
        /// </summary>
        public bool IsQuitLinePresent => m_lstMenuItems.Where(i => i.Item3 == ActionType.Quit).Count() > 0;

        /// <summary>
        /// Returns the total number of lines used by the system (the headers and footers).
        /// </summary>
        public int SystemLinesCount => m_lstMenuItems.Where(i => i.Item3 != ActionType.UserAction).Count() - CommandLinesCount;

        /// <summary>
        /// Total number of lines used by the user's menu options.
        /// </summary>
        public int TotalLines => m_lstMenuItems.Count - SystemLinesCount - CommandLinesCount;

        /// <summary>
        /// Total number of pages used to display the user's menu options.
        /// </summary>
        public int TotalPages
        {
            get
            {
                int nRemaining = 0;
                // This is a ceiling division of the entries by the lines left after headers and
                // footers. For example, 50 entries with 25 lines per page and one header and one
                // footer give 23 per page, so 50 / 23 = 2 remainder 4, which is 3 pages. If the
                // headers and footers use every line, the divisor is zero and this throws
                // DivideByZeroException.
                return Math.DivRem(TotalLines, (LinesPerPage - SystemLinesCount), out nRemaining) + ((nRemaining == 0) ? 0 : 1);
            }
        }

        /// <summary>
        /// Returns the number of lines that can be displayed on a page.
        /// </summary>
        public int LinesPerPage { get; private set; }

        /// <summary>
        /// Adds a new menu item.
        /// </summary>
        /// <param name="key">The key that the user will press to invoke the action.</param>
        /// <param name="strName">The name of the option.</param>
        /// <param name="fnAction">The callback to invoke in order to perform the action.</param>
        /// <returns>this, for chaining commands.</returns>
        public OnScreenMenu Add(ConsoleKey key, string strName, Action<ConsoleKey, string> fnAction)
        {
            // Key uniqueness is checked against every entry kind, so a user key cannot reuse a key
            // already given to a paging or quit command, nor the reverse.
            if (m_lstMenuItems.Where(i => i.Item1 == key).Count() == 0)
            {
                m_lstMenuItems.Add(Tuple.Create(key, strName, ActionType.UserAction, fnAction));
            }
            else
            {
                throw new ArgumentException("Menu option already exists", key.ToString());
            }
            return this;
        }

        /// <summary>
        /// Adds a menu header - it will be static on all pages.
        /// </summary>
        /// <param name="strName">The text of the header.</param>
        /// <returns>this, for chaining commands.</returns>
        public OnScreenMenu AddHeader(string strName = "Please select one of the following options :")
        {
            m_lstMenuItems.Add(Tuple.Create(ConsoleKey.NoName, strName, ActionType.Header, (Action<ConsoleKey, string>)null));
            return this;
        }

        /// <summary>
        /// Adds a menu footer - it will be static on all pages.
        /// </summary>
        /// <param name="strName">The text of the footer.</param>
        /// <returns>this, for chaining commands.</returns>
        public OnScreenMenu AddFooter(string strName = "'P' for prev page | 'Q' to quit | 'N' for next page")
        {
            m_lstMenuItems.Add(Tuple.Create(ConsoleKey.NoName, strName, ActionType.Footer, (Action<ConsoleKey, string>)null));
            return this;
        }

        /// <summary>
        /// Assigns a key as the next page command option.
        /// </summary>
        /// <param name="key">The key that the user will press to invoke the next page command.</param>
        /// <returns>this, for chaining commands.</returns>
        public OnScreenMenu AddNextPage(ConsoleKey key)
        {
            if (m_lstMenuItems.Where(i => i.Item1 == key).Count() == 0)
            {
                m_lstMenuItems.Add(Tuple.Create(key, string.Empty, ActionType.NextPage, (Action<ConsoleKey, string>)null));
            }
            else
            {
                throw new ArgumentException("Menu option already exists", key.ToString());
            }
            return this;
        }

        /// <summary>
        /// Assigns a key as the previous page command option.
        /// </summary>
        /// <param name="key">The key that the user will press to invoke the last page command.</param>
        /// <returns>this, for chaining commands.</returns>
        public OnScreenMenu AddPrevPage(ConsoleKey key)
        {
            if (m_lstMenuItems.Where(i => i.Item1 == key).Count() == 0)
            {
                m_lstMenuItems.Add(Tuple.Create(key, string.Empty, ActionType.PrevPage, (Action<ConsoleKey, string>)null));
            }
            else
            {
                throw new ArgumentException("Menu option already exists", key.ToString());
            }
            return this;
        }

        /// <summary>
        /// Assigns a key as the quit command option.
        /// </summary>
        /// <param name="key">The key that the user will press to invoke the quit command.</param>
        /// <param name="strName">The text of the menu line.</param>
        /// <returns>this, for chaining commands.</returns>
        public OnScreenMenu AddQuit(ConsoleKey key = ConsoleKey.Q, string strName = "Quit")
        {
            if (m_lstMenuItems.Where(i => i.Item1 == key).Count() == 0)
            {
                m_lstMenuItems.Add(Tuple.Create(key, strName, ActionType.Quit, (Action<ConsoleKey, string>)null));
            }
            else
            {
                throw new ArgumentException("Menu option already exists", key.ToString());
            }
            return this;
        }

        /// <summary>
        /// Displays the menu page.
        /// </summary>
        /// <param name="nPage">The page to display.</param>
        private void DisplayMenu(int nPage = 0)
        {
            // Display header if any
            foreach (Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>> t in m_lstMenuItems.Where(i => i.Item3 == ActionType.Header))
            {
                Console.WriteLine(t.Item2);
            }
            // Page n skips n full pages of entries. With 23 lines per page, page 1 skips 23
            // entries.
            int nToSkip = (LinesPerPage - SystemLinesCount) * nPage;
            // On the last page fewer entries remain than fit on a page. A negative count makes
            // Take return nothing rather than fail.
            int nToTake = Math.Min(TotalLines - nToSkip, (LinesPerPage - SystemLinesCount));
            foreach (Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>> t in m_lstMenuItems.Where(i => i.Item3 == ActionType.UserAction).Skip(nToSkip).Take(nToTake))
            {
                Console.WriteLine("{0} - {1}", t.Item1.ToString(), t.Item2);
            }
            foreach (Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>> t in m_lstMenuItems.Where(i => i.Item3 == ActionType.Footer))
            {
                Console.WriteLine(t.Item2);
            }

        }

        /// <summary>
        /// Returns all the valid quit keys.
        /// </summary>
        /// <returns>An array of quit keys.</returns>
        private ConsoleKey[] GetQuitKeys()
        {
            // If no quit entry exists, Q is registered as the quit key here, or Escape when Q is
            // already bound to another entry.
            ConsoleKey[] vQuitKeys = new ConsoleKey[] { m_lstMenuItems.Where(t => t.Item1 == ConsoleKey.Q).Count() == 0 ? ConsoleKey.Q : ConsoleKey.Escape };
            IEnumerable<Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>>> vPageQuitKeys = m_lstMenuItems.Where(t => t.Item3 == ActionType.Quit);
            if (vPageQuitKeys.Count() == 0)
            {
                AddQuit(vQuitKeys[0]);
            }
            else
            {
                vQuitKeys = vPageQuitKeys.Select(t => t.Item1).ToArray();
            }
            return vQuitKeys;
        }

        /// <summary>
        /// Make sure that a header exists - turn it on if missing.
        /// </summary>
        private void CheckForHeaders()
        {
            if (m_lstMenuItems.Where(t => t.Item3 == ActionType.Header).Count() == 0)
            {
                AddHeader();
            }
        }

        /// <summary>
        /// Make sure that a footer exists - turn it on if missing.
        /// </summary>
        private void CheckForFooters()
        {
            if (m_lstMenuItems.Where(t => t.Item3 == ActionType.Footer).Count() == 0)
            {
                AddFooter();
            }
        }

        /// <summary>
        /// Returns all the valid prev page keys.
        /// </summary>
        /// <returns>An array of prev page keys.</returns>
        private ConsoleKey[] GetPrevPageKeys()
        {
            ConsoleKey[] vPrevPageKeys = null;
            // Paging keys are resolved only when there is more than one page. Otherwise this
            // returns null, and Run checks for null before using the result.
            if (TotalPages > 1)
            {
                IEnumerable<Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>>> vPagePrevKeys = m_lstMenuItems.Where(t => t.Item3 == ActionType.PrevPage);
                if (vPagePrevKeys.Count() == 0)
                {
                    // Pick a default from existing commands
                    if (m_lstMenuItems.Where(t => t.Item1 == ConsoleKey.P).Count() == 0)
                    {
                        AddPrevPage(ConsoleKey.P);
                    }
                    else if (m_lstMenuItems.Where(t => t.Item1 == ConsoleKey.LeftArrow).Count() == 0)
                    {
                        AddPrevPage(ConsoleKey.LeftArrow);
                    }
                    // The list is queried again because a default may just have been added. If
                    // none was added, the result is an empty array, so no key moves to the
                    // previous page.
                    vPagePrevKeys = m_lstMenuItems.Where(t => t.Item3 == ActionType.PrevPage);
                }
                vPrevPageKeys = vPagePrevKeys.Select(t => t.Item1).ToArray();
            }
            return vPrevPageKeys;
        }


        /// <summary>
        /// Returns all the valid next page keys.
        /// </summary>
        /// <returns>An array of next page keys.</returns>
        private ConsoleKey[] GetNextPageKeys()
        {
            ConsoleKey[] vNextPageKeys = null;
            if (TotalPages > 1)
            {
                IEnumerable<Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>>> vPageNextKeys = m_lstMenuItems.Where(t => t.Item3 == ActionType.NextPage);
                if (vPageNextKeys.Count() == 0)
                {
                    // Pick a default from existing commands
                    if (m_lstMenuItems.Where(t => t.Item1 == ConsoleKey.N).Count() == 0)
                    {
                        AddNextPage(ConsoleKey.N);
                    }
                    else if (m_lstMenuItems.Where(t => t.Item1 == ConsoleKey.RightArrow).Count() == 0)
                    {
                        AddNextPage(ConsoleKey.RightArrow);
                    }
                    // The list is queried again because a default may just have been added. If
                    // none was added, the result is an empty array, so no key moves to the next
                    // page.
                    vPageNextKeys = m_lstMenuItems.Where(t => t.Item3 == ActionType.NextPage);
                }
                vNextPageKeys = vPageNextKeys.Select(t => t.Item1).ToArray();
            }
            return vNextPageKeys;
        }

        /// <summary>
        /// Checks for user input and performs the required callback if a valid command is sent (previously assigned key).
        /// </summary>
        public void Run()
        {
            // The default header and footer are added before the key sets are fixed, so TotalPages
            // counts them and every entry lands on a page that the paging keys reach.
            CheckForHeaders();
            CheckForFooters();

            ConsoleKey[] vQuitKeys = GetQuitKeys();
            ConsoleKey[] vNextPageKeys = GetNextPageKeys();
            ConsoleKey[] vPrevPageKeys = GetPrevPageKeys();
            // The key starts as NoName so the loop is entered at least once. The loop stops right
            // after a quit key is read, and the quit entry has no callback.
            ConsoleKey key = ConsoleKey.NoName;

            // The menu is drawn once here, then again only after a page change or a user action.
            DisplayMenu(CurrentPage);
            while (!vQuitKeys.Contains(key))
            {
                // The loop polls for a key instead of blocking on ReadKey. It sleeps between polls
                // so it does not spin the CPU while idle.
                if (Console.KeyAvailable)
                {
                    key = Console.ReadKey(true).Key;
                    // Moving forward is ignored on the last page. The key then falls through to
                    // the user action lookup, which finds nothing, because paging keys are never
                    // UserAction entries.
                    if (vNextPageKeys != null && vNextPageKeys.Contains(key) && (CurrentPage < (TotalPages - 1)))
                    {
                        // CurrentPage is never reset, so calling Run again resumes on the last
                        // page shown.
                        ++CurrentPage;
                        DisplayMenu(CurrentPage);
                        continue;
                    }
                    else if (vPrevPageKeys != null && vPrevPageKeys.Contains(key) && (CurrentPage > 0))
                    {
                        --CurrentPage;
                        DisplayMenu(CurrentPage);
                        continue;
                    }
                    else
                    {
                        // SingleOrDefault cannot throw here because Add rejects duplicate keys, so
                        // at most one entry matches. Keys with no matching entry are ignored.
                        Tuple<ConsoleKey, string, ActionType, Action<ConsoleKey, string>> t = m_lstMenuItems.Where(i => (i.Item3 == ActionType.UserAction) && (i.Item1 == key)).SingleOrDefault();
                        if (t != null)
                        {
                            // A callback may be null, in which case pressing its key does nothing.
                            // The callback receives the pressed key and the entry's text.
                            t.Item4?.Invoke(key, t.Item2);
                            DisplayMenu(CurrentPage);
                        }
                    }
                }
                else
                {
                    Thread.Sleep(200);
                }
            }
        }
    }
}
