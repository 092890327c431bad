/*
 * Builds and runs a paged, keyboard-driven console editor over an object's values. FromType
 * reflects over a dictionary, list or plain object and, through AddTypeProperty, turns each entry
 * into an option. Values that can be edited as text get a string setter and getter built on
 * TypeDescriptor converters. Any other object gets an entry that opens a nested menu on it.
 * Options are held by page and then by key, and page -1 holds the navigation and exit entries
 * shown on every page. Run draws Menu, polls for keys and calls the chosen option's setter until Q
 * or B is pressed, redrawing after each key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Calbevia.DotNet.IO
{
    /// <summary>
    /// FromType fills pages with up to ten entries keyed D0 to D9. Pages can also be filled by hand
    /// with AddField and AddOp, and each Add method returns the menu so calls can be chained.
    /// </summary>
    public class ConsoleTypeEditorMenu
    {
        /// <summary>
        /// Starts on page 0. Menu and Run index Options[CurrentPage], so the constructor creates page
        /// 0, which stays empty for an empty list or a type with no public properties.
        /// </summary>
        private int m_nPage = 0;
        /// <summary>
        /// Supplies the text printed under a dashed rule at the top of Menu; when it is null, Menu
        /// prints no header. FromType always passes one, defaulting to the instance's type name.
        /// </summary>
        public Func<string> PrintObjectHeader { get; private set; }
        /// <summary>
        /// Maps a page number to the options on that page. Key -1 holds the entries shared by all
        /// pages, which the constructor adds, so with field pages 0 and 1 Options.Count is 3.
        /// </summary>
        public Dictionary<int, Dictionary<ConsoleKey, ConsoleTypeEditorOption>> Options { get; private set; }
        /// <summary>
        /// Assignments are clamped at 0 below and at Options.Count - 1 above, so Previous and Next
        /// never move to a negative page.
        /// </summary>
        public int CurrentPage
        {
            get
            {
                return m_nPage;
            }
            set
            {
                if (value < 0)
                {
                    m_nPage = 0;
                }
                else if (value >= Options.Count)
                {
                    m_nPage = Math.Max(0, (Options.Count - 1));
                }
                else
                {
                    m_nPage = value;
                }
            }
        }
        
        /// <summary>
        /// Page 0 is created before any option, so Menu and Run can read Options[CurrentPage] even
        /// when no field is added. The AddOp overload without a page puts the navigation entries on
        /// page -1. fSub only chooses whether the exit entry reads Back or Quit; Run stops on
        /// either key.
        /// </summary>
        public ConsoleTypeEditorMenu(bool fSub = false, Func<string> printEditedObject = null)
        {
            PrintObjectHeader = printEditedObject;
            Options = new Dictionary<int, Dictionary<ConsoleKey, ConsoleTypeEditorOption>>();
            Options.Add(0, new Dictionary<ConsoleKey, ConsoleTypeEditorOption>());
            // Previous stops at page 0 rather than going negative.
            AddOp(ConsoleKey.P, "Previous", (s) => { CurrentPage = (CurrentPage > 0 ? CurrentPage - 1 : 0); return true; }, null, null);
            AddOp(ConsoleKey.M, "Menu", (s) => { Console.WriteLine(Menu); return true; }, null, null);
            // Options.Count - 2 is the last field page, because Count also counts page -1. With
            // pages -1, 0 and 1, Count is 3, so Next moves from 0 to 1 and then stays at 1.
            AddOp(ConsoleKey.N, "Next", (s) => { CurrentPage = (CurrentPage >= Options.Count - 2 ? Options.Count - 2 : CurrentPage + 1); return true; }, null, null);
            if (fSub)
            {
                // Back and Quit have no setter. Run ends its loop on B or Q before it looks up any
                // option, so this setter is never called.
                AddOp(ConsoleKey.B, "Back", null, null, null);
            }
            else
            {
                AddOp(ConsoleKey.Q, "Quit", null, null, null);
            }
        }

        /// <summary>
        /// Registers an entry that Run edits by prompting for a line of text, which is passed to
        /// setter. getter supplies the current text shown in Menu and used when the answer is
        /// empty. A missing page is created, and an entry with the same key on that page is
        /// replaced.
        /// </summary>
        public ConsoleTypeEditorMenu AddField(int nPage, ConsoleKey oOptionKey, string strField, Func<string, bool> setter, Func<string> getter, Func<object> defaultVal)
        {
            if (!Options.ContainsKey(nPage))
            {
                Options.Add(nPage, new Dictionary<ConsoleKey, ConsoleTypeEditorOption>());
            }
            var opt = new ConsoleTypeEditorOption<object>()
            {
                OptionKey = oOptionKey,
                FieldName = strField,
                RequiresConsoleInput = true,
                FieldSetter = setter,
                FieldGetter = getter,
                FieldDefaultVal = defaultVal,
                Page = nPage
            };
            if (!Options[nPage].ContainsKey(oOptionKey))
            {
                Options[nPage].Add(oOptionKey, opt);
            }
            else
            {
                Options[nPage][oOptionKey] = opt;
            }
            return this;
        }
        /// <summary>
        /// Page -1 entries are listed on every page, and Run matches them whatever page is current.
        /// </summary>
        public ConsoleTypeEditorMenu AddOp(ConsoleKey oOptionKey, string strField, Func<string, bool> setter, Func<string> getter, Func<object> defaultVal)
        {
            return AddOp(-1, oOptionKey, strField, setter, getter, defaultVal);
        }
        /// <summary>
        /// Works like AddField but with RequiresConsoleInput false. Run prompts for nothing and
        /// calls setter once with an empty string, so the setter acts as the entry's action.
        /// </summary>
        public ConsoleTypeEditorMenu AddOp(int nPage, ConsoleKey oOptionKey, string strField, Func<string, bool> setter, Func<string> getter, Func<object> defaultVal)
        {
            if (!Options.ContainsKey(nPage))
            {
                Options.Add(nPage, new Dictionary<ConsoleKey, ConsoleTypeEditorOption>());
            }
            var opt = new ConsoleTypeEditorOption<object>()
            {
                OptionKey = oOptionKey,
                FieldName = strField,
                RequiresConsoleInput = false,
                FieldSetter = setter,
                FieldGetter = getter,
                FieldDefaultVal = defaultVal,
                Page = nPage
            };
            if (!Options[nPage].ContainsKey(oOptionKey))
            {
                Options[nPage].Add(oOptionKey, opt);
            }
            else
            {
                Options[nPage][oOptionKey] = opt;
            }
            return this;
        }
        /// <summary>
        /// Typed form. The option converts the prompt text to U with the TypeDescriptor converter
        /// for U before calling setter, and converts getter's value back to text.
        /// </summary>
        public ConsoleTypeEditorMenu AddField<U>(int nPage, ConsoleKey oOptionKey, string strField, Func<U, bool> setter, Func<U> getter, Func<object> defaultVal)
        {
            if (!Options.ContainsKey(nPage))
            {
                Options.Add(nPage, new Dictionary<ConsoleKey, ConsoleTypeEditorOption>());
            }
            var opt = new ConsoleTypeEditorOption<U>()
            {
                OptionKey = oOptionKey,
                FieldName = strField,
                RequiresConsoleInput = true,
                GenericFieldSetter = setter,
                GenericFieldGetter = getter,
                FieldDefaultVal = defaultVal,
                Page = nPage
            };
            if (!Options[nPage].ContainsKey(oOptionKey))
            {
                Options[nPage].Add(oOptionKey, opt);
            }
            else
            {
                Options[nPage][oOptionKey] = opt;
            }
            return this;
        }
        public ConsoleTypeEditorMenu AddOp<U>(ConsoleKey oOptionKey, string strField, Func<U, bool> setter, Func<U> getter, Func<object> defaultVal)
        {
            return AddOp<U>(-1, oOptionKey, strField, setter, getter, defaultVal);
        }
        /// <summary>
        /// Here setter is reached through the string converter for U, so the empty string Run
        /// passes to actions is converted to U first. A failed conversion returns false, and Run
        /// ignores that result.
        /// </summary>
        public ConsoleTypeEditorMenu AddOp<U>(int nPage, ConsoleKey oOptionKey, string strField, Func<U, bool> setter, Func<U> getter, Func<object> defaultVal)
        {
            if (!Options.ContainsKey(nPage))
            {
                Options.Add(nPage, new Dictionary<ConsoleKey, ConsoleTypeEditorOption>());
            }
            var opt = new ConsoleTypeEditorOption<U>()
            {
                OptionKey = oOptionKey,
                FieldName = strField,
                RequiresConsoleInput = false,
                GenericFieldSetter = setter,
                GenericFieldGetter = getter,
                FieldDefaultVal = defaultVal,
                Page = nPage
            };
            if (!Options[nPage].ContainsKey(oOptionKey))
            {
                Options[nPage].Add(oOptionKey, opt);
            }
            else
            {
                Options[nPage][oOptionKey] = opt;
            }
            return this;
        }

        /// <summary>
        /// Decides which values are edited as text rather than through a sub-menu. Every value type
        /// counts, including structs and enums. String and IPAddress also count, matched by full
        /// name while ignoring case.
        /// </summary>
        protected static bool IsPrimitiveType(Type oType)
        {
            return oType.IsPrimitive
                || oType.IsValueType
                || String.Compare(oType.FullName, "System.String", StringComparison.OrdinalIgnoreCase) == 0
                || String.Compare(oType.FullName, "System.DateTime", StringComparison.OrdinalIgnoreCase) == 0
                || String.Compare(oType.FullName, "System.Timespan", StringComparison.OrdinalIgnoreCase) == 0
                || String.Compare(oType.FullName, "System.Guid", StringComparison.OrdinalIgnoreCase) == 0
                || String.Compare(oType.FullName, "System.Net.IPAddress", StringComparison.OrdinalIgnoreCase) == 0;
        }
        /// <summary>
        /// Turns one value into an option. The delegates work on object so the same code serves
        /// dictionary entries, list items and properties. fnPropDefaultVal is only used for text
        /// entries.
        /// </summary>
        private void AddTypeProperty(int nPage, ConsoleKey oOptionKey, Type propType, string strPropName, Func<object, bool> fnPropSetter, Func<object> fnPropGetter, Func<object> fnPropDefaultVal)
        {
            // Values that aren't primitive open a sub-menu rather than being edited as text. A
            // null value is replaced first by a new instance; where none can be made or set (an
            // interface, no parameterless constructor, a read-only property) the entry opens nothing.
            if (!IsPrimitiveType(propType))
            {
                // The value is read once, while the menu is built. The sub-menu later opens on
                // this captured object even if the property is reassigned in the meantime.
                var propVal = fnPropGetter();
                if (propVal == null)
                {
                    try
                    {
                        var newVal = Activator.CreateInstance(propType);
                        fnPropSetter(newVal);
                        propVal = newVal;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // The label's getter returns the name, so Menu shows "Name [Type] = Name".
                // Selecting the entry builds a fresh sub-menu with a Back entry and runs it until
                // B or Q returns control here.
                AddOp(nPage, oOptionKey, strPropName + " [" + propType.ToString()+ "]", (op) =>
                {
                    if (propVal != null)
                    {
                        FromType(propVal, true).Run();
                    }
                    return true;
                }, () => strPropName, null);
            }
            else
            {
                // The converter for the declared type turns prompt text into a value and turns the
                // current value back into text.
                var conv = TypeDescriptor.GetConverter(propType);
        
                AddField(nPage, oOptionKey, strPropName + " [" + propType.ToString() + "]", (s) =>
                {
                    bool isRetVal = false;
                    try
                    {
                        // IPAddress is parsed with IPAddress.Parse, and any other type goes
                        // through the converter. A parse, conversion or setter exception yields
                        // false, so Run asks again.
                        var val = propType == typeof(IPAddress) ? IPAddress.Parse(s) : conv.ConvertFromString(s);
                        isRetVal = fnPropSetter(val);
                            
                    }
                    catch (Exception ex)
                    {
                        isRetVal = false;
                    }
                    return isRetVal;
                }, () =>
                {
                    string strRetVal = null;
                    try
                    {
                        // A failure leaves null. Menu prints that as an empty value, and Run
                        // treats it as having no current value, so it falls back to the default.
                        strRetVal = conv.ConvertToString(fnPropGetter());
                    }
                    catch(Exception ex)
                    {
                    }
                    return strRetVal;
                }, fnPropDefaultVal);
            }
        }
        /// <summary>
        /// One menu entry. Run reads RequiresConsoleInput to choose between prompting and calling
        /// FieldSetter with an empty string. Menu prints FieldName and, when FieldGetter is set,
        /// its text.
        /// </summary>
        public class ConsoleTypeEditorOption
        {
            public ConsoleKey OptionKey { get; set; }
            public string FieldName { get; set; }
            public bool RequiresConsoleInput { get; set; }
            /// <summary>
            /// A false result makes Run print an error and prompt again.
            /// </summary>
            public Func<string, bool> FieldSetter { get; set; }
            public Func<string> FieldGetter { get; set; }
            /// <summary>
            /// Run invokes this only when both the answer and the current value are empty. Its
            /// ToString() result, or null, is then passed to FieldSetter.
            /// </summary>
            public Func<object> FieldDefaultVal { get; set; }
            /// <summary>
            /// Set by the Add methods; -1 marks an entry shared by all pages.
            /// </summary>
            public int Page { get; internal set; }
        }

        
        /// <summary>
        /// Adapts typed delegates to the string ones that Run and Menu call. Assigning
        /// GenericFieldSetter or GenericFieldGetter also replaces FieldSetter or FieldGetter with a
        /// wrapper that converts through the TypeDescriptor converter for U.
        /// </summary>
        public class ConsoleTypeEditorOption<U> : ConsoleTypeEditorOption
        {
            private Func<U> _genericFieldGetter = null;
            private Func<U, bool> _genericFieldSetter = null;
            public Func<U, bool> GenericFieldSetter 
            { 
                get
                {
                    return _genericFieldSetter;
                }
                set
                {
                    _genericFieldSetter = value;
                    // The converter is captured once, when the setter is assigned. A conversion
                    // or setter exception is reported as false, which makes Run prompt again.
                    var conv = TypeDescriptor.GetConverter(typeof(U));
                    FieldSetter = new Func<string, bool>((s) =>
                    {
                        try
                        {
                            return _genericFieldSetter((U)conv.ConvertFromString(s));
                        }
                        catch (Exception ex)
                        {
                            return false;
                        }
                    });
                }
            }

            public Func<U> GenericFieldGetter
            {
                get
                {
                    return _genericFieldGetter;
                }
                set
                {
                    _genericFieldGetter = value;
                    var conv = TypeDescriptor.GetConverter(typeof(U));
                    // Exceptions from the getter or the conversion are not caught here, so they
                    // propagate to Menu or Run.
                    FieldGetter = new Func<string>(() =>
                    {
                        return conv.ConvertToString(_genericFieldGetter());
                    });
                }
            }

        }

        /// <summary>
        /// Builds a menu for instance according to its shape. A dictionary gives one entry per key,
        /// a list or array one per item, and anything else one per public property sorted by name.
        /// Entry n goes to page n / 10 under key D0 plus n % 10, so n = 22 lands on page 2 as key
        /// 2. instance must not be null, because its type is read first.
        /// </summary>
        public static ConsoleTypeEditorMenu FromType(object instance, bool fSubType = false, Func<string> fnPrintObjectHeader = null)
        {
            int nIndex = 0;
            var instanceType = instance.GetType();
            // The default header closure reads instance's runtime type name each time Menu is
            // drawn.
            var oUserMenu = new ConsoleTypeEditorMenu(fSubType, fnPrintObjectHeader ?? ((() => { return instance.GetType().Name; })));
            if (typeof(IDictionary).IsAssignableFrom(instanceType))
            {
                var dict = instance as IDictionary;
                // A null value takes the dictionary's declared value type. The entries are copied
                // first, as replacing a null value changes the dictionary.
                var valueType = instanceType.GetGenericArguments().LastOrDefault() ?? typeof(object);
                foreach (DictionaryEntry prop in dict.Keys.Cast<object>().Select(k => new DictionaryEntry(k, dict[k])).ToList())
                {
                    int nOpPage = nIndex / 10;
                    int nOption = nIndex % 10;
                    // Each key's own type picks the converter used to format it in the label.
                    var conv = TypeDescriptor.GetConverter(prop.Key.GetType());
                    // The key's text is shown in the label. The getter looks the value up in the
                    // dictionary, so an edited entry shows its new value.
                    oUserMenu.AddTypeProperty(nOpPage, FromInt32(nOption), prop.Value?.GetType() ?? valueType, "KeyValue [" + conv.ConvertToString(prop.Key)+"]", (o) =>
                    {
                        // Writing through the indexer replaces the value stored for this key. prop
                        // is a per-iteration foreach variable, so each closure keeps its own key.
                        dict[prop.Key] = o;
                        return true;
                    }, () =>
                    {
                        return dict[prop.Key];
                    }, null);
                    nIndex++;
                }
            }
            else if (typeof(IList).IsAssignableFrom(instanceType))
            {
                var list = instance as IList;
                // A null item takes the list's declared item type.
                var itemType = instanceType.IsArray ? instanceType.GetElementType() : (instanceType.GetGenericArguments().FirstOrDefault() ?? typeof(object));
                // Arrays implement IList, so they take this branch, with the element type used for
                // null items.
                for (nIndex = 0; nIndex < list.Count; nIndex++)
                {
                    // The index is copied because the for-loop variable is shared by all
                    // iterations. Without the copy, every closure would see list.Count after the
                    // loop ends.
                    int nItem = nIndex;
                    int nOpPage = nIndex / 10;
                    int nOption = nIndex % 10;
                    oUserMenu.AddTypeProperty(nOpPage, FromInt32(nOption), list[nIndex]?.GetType() ?? itemType, String.Format("Item [{0}]", nIndex), (o) =>
                    {
                        list[nItem] = o;
                        return true;
                    }, () =>
                    {
                        return list[nItem];
                    }, null);
                }
            }
            else if (typeof(Array).IsAssignableFrom(instanceType))
            {
                var list = instance as Array;
                for (nIndex = 0; nIndex < list.Length; nIndex++)
                {
                    int nItem = nIndex;
                    int nOpPage = nIndex / 10;
                    int nOption = nIndex % 10;
                    oUserMenu.AddTypeProperty(nOpPage, FromInt32(nOption), list.GetValue(nIndex).GetType(), String.Format("Item [{0}]", nIndex), (o) =>
                    {
                        list.SetValue(o, nItem);
                        return true;
                    }, () =>
                    {
                        return list.GetValue(nItem);
                    }, null);
                    nIndex++;
                }
            }
            else
            {
                // Sorting by name makes each property's key and page depend only on the set of
                // property names.
                var enumProperties = instanceType.GetProperties().OrderBy(p => p.Name);

                foreach (var prop in enumProperties)
                {
                    int nOpPage = nIndex / 10;
                    int nOption = nIndex % 10;
                    oUserMenu.AddTypeProperty(nOpPage, FromInt32(nOption), prop.PropertyType, prop.Name, (o) =>
                    {
                        prop.SetValue(instance, o);
                        return true;
                    }, () =>
                    {
                        return prop.GetValue(instance);
                    }, () =>
                    {
                        // This returns null when the property has no DefaultValueAttribute, and
                        // Run then passes null to the setter.
                        return prop.GetCustomAttributes(typeof(DefaultValueAttribute), false).Cast<DefaultValueAttribute>().SingleOrDefault()?.Value;
                    });
                    nIndex++;
                }
            }
            return oUserMenu;
        }
        /// <summary>
        /// Maps 0 to 9 to the top-row digit keys and 10 onward to letters from A, so 12 gives C.
        /// Negative input gives NoName. FromType only passes values from 0 to 9.
        /// </summary>
        public static ConsoleKey FromInt32(int nIndex)
        {
            ConsoleKey oKey = ConsoleKey.NoName;
            if (nIndex >= 0 && nIndex < 10)
            {
                oKey = (ConsoleKey)((int)ConsoleKey.D0 + nIndex);
            }
            if (nIndex >= 10)
            {
                oKey = (ConsoleKey)((int)ConsoleKey.A + (nIndex - 10));
            }
            return oKey;
        }
        
    /// <summary>
    /// Lists the current page's entries first, then page -1's, each group ordered by ConsoleKey
    /// value, which puts digits before letters. Digit and numpad keys print as their digit and
    /// other keys by name. An entry with a FieldGetter prints "key) name = value".
    /// </summary>
    public string Menu
        {
            get
            {
                StringBuilder oBuilder = new StringBuilder();
                if (PrintObjectHeader != null)
                {
                    oBuilder.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    oBuilder.AppendLine(PrintObjectHeader() ?? "");
                }
                foreach (var op in Options[CurrentPage].OrderBy(k => k.Key))
                {
                    string strOpKey = op.Value.OptionKey.ToString();
                    if (op.Value.OptionKey >= ConsoleKey.D0 && op.Value.OptionKey <= ConsoleKey.D9)
                    {
                        strOpKey = ((int)op.Value.OptionKey - (int)ConsoleKey.D0).ToString();
                    }
                    else if (op.Value.OptionKey >= ConsoleKey.NumPad0 && op.Value.OptionKey <= ConsoleKey.NumPad9)
                    {
                        strOpKey = ((int)op.Value.OptionKey - (int)ConsoleKey.NumPad0).ToString();
                    }
                    if (op.Value.FieldGetter != null)
                    {

                        oBuilder.AppendFormat("{0}) {1} = ", strOpKey, op.Value.FieldName);
                        // The getter runs on every redraw, so the listing always shows the live
                        // value.
                        oBuilder.AppendLine(op.Value.FieldGetter());
                    }
                    else
                    {
                        oBuilder.AppendFormat("{0}) ", strOpKey);
                        oBuilder.AppendLine(op.Value.FieldName);
                    }
                }
                if (Options.ContainsKey(-1))
                {
                    foreach (var op in Options[-1].OrderBy(k => k.Key))
                    {
                        string strOpKey = op.Value.OptionKey.ToString();
                        if (op.Value.OptionKey >= ConsoleKey.D0 && op.Value.OptionKey <= ConsoleKey.D9)
                        {
                            strOpKey = ((int)op.Value.OptionKey - (int)ConsoleKey.D0).ToString();
                        }
                        else if (op.Value.OptionKey >= ConsoleKey.NumPad0 && op.Value.OptionKey <= ConsoleKey.NumPad9)
                        {
                            strOpKey = ((int)op.Value.OptionKey - (int)ConsoleKey.NumPad0).ToString();
                        }
                        if (op.Value.FieldGetter != null)
                        {
                            oBuilder.AppendFormat("{0}) {1} = ", strOpKey, op.Value.FieldName);
                            oBuilder.AppendLine(op.Value.FieldGetter());
                        }
                        else
                        {
                            oBuilder.AppendFormat("{0}) ", strOpKey);
                            oBuilder.AppendLine(op.Value.FieldName);
                        }
                    }
                }
                return oBuilder.ToString();
            }
        }
        /// <summary>
        /// Holds the last key Run read. After Run returns, it is Q or B, which shows how the menu
        /// was left.
        /// </summary>
        public ConsoleKey LastKeyPressed { get; private set; }
        /// <summary>
        /// Blocks until B or Q is pressed, on any page and whichever exit entry the menu has. Keys
        /// are polled through KeyAvailable with a 200 ms sleep between checks. The menu is redrawn
        /// after every key, including invalid ones.
        /// </summary>
        public ConsoleTypeEditorMenu Run()
        {
            Console.Clear();
            Console.WriteLine(Menu);
            LastKeyPressed = ConsoleKey.NoName;
            
            while (LastKeyPressed != ConsoleKey.Q && LastKeyPressed != ConsoleKey.B)
            {
                if (Console.KeyAvailable)
                {
                    LastKeyPressed = Console.ReadKey(true).Key;
                    if (LastKeyPressed != ConsoleKey.Q && LastKeyPressed != ConsoleKey.B)
                    {
                        // Options[-1] always exists because the constructor adds the navigation
                        // entries to it.
                        bool fValidop = Options[CurrentPage].ContainsKey(LastKeyPressed) || Options[-1].ContainsKey(LastKeyPressed);
                        // A top-row digit with no entry is retried as the matching numpad key, and
                        // a numpad digit is retried as the top-row key. The two ranges are 48
                        // apart (D0 is 48, NumPad0 is 96), so D3 maps to NumPad3. Only the current
                        // page is searched for the alternate key.
                        if (!fValidop && LastKeyPressed >= ConsoleKey.D0 && LastKeyPressed <= ConsoleKey.D9)
                        {
                            fValidop = Options[CurrentPage].ContainsKey((ConsoleKey)((int)LastKeyPressed + ((int)ConsoleKey.NumPad0 - (int)ConsoleKey.D0)));
                            if (fValidop)
                            {
                                // The key is rewritten so the lookup below finds the entry under
                                // the key it was stored with.
                                LastKeyPressed = (ConsoleKey)((int)LastKeyPressed + ((int)ConsoleKey.NumPad0 - (int)ConsoleKey.D0));
                            }
                        }
                        else if (!fValidop && LastKeyPressed >= ConsoleKey.NumPad0 && LastKeyPressed <= ConsoleKey.NumPad9)
                        {
                            fValidop = Options[CurrentPage].ContainsKey((ConsoleKey)((int)LastKeyPressed - ((int)ConsoleKey.NumPad0 - (int)ConsoleKey.D0)));
                            if (fValidop)
                            {
                                LastKeyPressed = (ConsoleKey)((int)LastKeyPressed - ((int)ConsoleKey.NumPad0 - (int)ConsoleKey.D0));
                            }
                        }
                        if (fValidop)
                        {
                            
                            // The current page wins when both it and page -1 hold the key.
                            var op = Options[CurrentPage].ContainsKey(LastKeyPressed) ? Options[CurrentPage][LastKeyPressed] : Options[-1][LastKeyPressed];
                            if (op.RequiresConsoleInput)
                            {
                                // Starts true so the first pass prints no error.
                                bool fSuccess = true;
                                do
                                {
                                    if (!fSuccess)
                                    {
                                        Console.WriteLine("Error setting field value, try again");
                                    }
                                    Console.Write("{0} : ", op.FieldName);
                                    string strAnswer = Console.ReadLine();
                                    // An empty answer keeps the current value. Only when that is
                                    // empty too is the default sent to the setter, and null is
                                    // sent when there is no default.
                                    if (String.IsNullOrEmpty(strAnswer))
                                    {
                                        strAnswer = op.FieldGetter();
                                        if (String.IsNullOrEmpty(strAnswer))
                                        {
                                            strAnswer = op.FieldDefaultVal?.Invoke()?.ToString();
                                            Console.WriteLine("Empty field value detected, setting default value of {0}", strAnswer);
                                            fSuccess = op.FieldSetter(strAnswer);
                                        }
                                        else
                                        {
                                            Console.WriteLine("Skipped setting field value, using exising value of: {0}", strAnswer);
                                            // Nothing is written back, since the value is
                                            // unchanged.
                                            fSuccess = true;
                                        }
                                    }
                                    else
                                    {
                                        fSuccess = op.FieldSetter(strAnswer);
                                    }
                                }
                                while (!fSuccess);
                            }
                            else
                            {
                                // Actions ignore both the text and their own result. For a
                                // sub-menu entry, this call runs the nested menu and returns when
                                // it is left.
                                op.FieldSetter(String.Empty);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Invalid Option");
                        }
                    }
                    Console.Clear();
                    Console.WriteLine(Menu);
                }
                else
                {
                    // Sleeping between polls keeps the wait loop from spinning the processor.
                    Thread.Sleep(200);
                }
            }
            // Returning the menu lets a caller read LastKeyPressed in the same expression.
            return this;
        }
    }
}
