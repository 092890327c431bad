using Calbevia.DotNet.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace Calbevia.DotNet.Wmi
{
    /// <summary>
    /// Stateless WMI helpers. Failures are logged and reported as a false return or a null result;
    /// callers do not get exceptions, except from fromDateTimeStr.
    /// </summary>
    public static class WmiUtils
    {
        #region Private fields

        /// <summary>
        /// Sign characters that start the UTC-offset field of a WMI datetime string; the offset is
        /// counted in minutes.
        /// </summary>
        private static char[] WMI_DATETIME_STR_UTC_START_CHARS = { '+', '-' };
        private static ILog Logger = LogManager.GetLogger(typeof(WmiUtils));

        #endregion

        #region Public constants

        /// <summary>
        /// The delimiter placed between the management path start and the machine/namespace portion of a management path.
        /// </summary>
        public const char PATH_SPLIT_CHAR = ':';

        /// <summary>
        /// A query fragment for referencing the current machine.
        /// </summary>
        public const string NS_LOCAL_MACHINE = @"\\.";

        #endregion

        #region Static private methods and properties

        /// <summary>
        /// Every scope shares the same lazily built connection options, so a change to
        /// defaultConnOptions affects all connections.
        /// </summary>
        private static ManagementScope createMgntScope(string wmiNamespace)
        {
            // FYI,ConnectionOptions.Timeout is only valid when connecting to a remote machine.
            return new ManagementScope(wmiNamespace, defaultConnOptions);
        }

        /// <summary>
        /// Builds a single-key instance path. For example, ("Win32_Service", "Name", "Spooler")
        /// gives "Win32_Service.Name='Spooler'". The value is inserted as it is, with nothing
        /// escaped.
        /// </summary>
        private static string getInstanceClassnameStr(string className, string instanceUniqueIdName, string instanceUniqueIdValue)
        {
            return string.Format("{0}.{1}='{2}'", className, instanceUniqueIdName, instanceUniqueIdValue);
        }

        /// <summary>
        /// Turns an "hh:mm" offset into total minutes. For example, "05:30" gives 5 * 60 + 30 =
        /// "330". Null, a missing ':' or a part that is not a number gives null.
        /// </summary>
        private static string stdUtcStrToWmiUtcStr(string stdUtcPortionStr)
        {
            if (null == stdUtcPortionStr)
            {
                Logger.Error("WmiUtils.stdUtcStrToWmiUtcStr() - Invalid args.");
                return null;
            }

            // Only the first ':' is used. Everything after it is parsed as the minutes.
            int iIndex = stdUtcPortionStr.IndexOf(':');
            if (-1 == iIndex)
            {
                Logger.Error("WmiUtils.stdUtcStrToWmiUtcStr() - Improperly-formatted UTC offset string = \"{0}\". No ':' separating hours and minutes.", stdUtcPortionStr);
                return null;
            }

            string strHours = stdUtcPortionStr.Substring(0, iIndex);
            string strMinutes = stdUtcPortionStr.Substring(iIndex + 1);
            try
            {
                int numHours = Convert.ToInt32(strHours);
                int numMinutes = Convert.ToInt32(strMinutes);
                int totalMinutes = numHours * HOURS_TO_MINUTES + numMinutes;
                return string.Format("{0}", totalMinutes);
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.stdUtcStrToWmiUtcStr() - Failed to convert standard UTC portions to ints.");
                return null;
            }
        }

        /// <summary>
        /// Turns a minutes offset into "hh:mm". For example, "+330" gives 330 / 60 = 5 and 330 -
        /// 300 = 30, so "05:30". Everything up to and including the first '+' or '-' is dropped, so
        /// the sign does not appear in the result.
        /// </summary>
        private static string wmiUtcStrToStdUtcStr(string wmiUtcPortionStr)
        {
            if (null == wmiUtcPortionStr)
            {
                Logger.Error("WmiUtils.wmiUtcStrToStdUtcStr() - Invalid args.");
                return null;
            }

            int iIndex = wmiUtcPortionStr.IndexOfAny(WMI_DATETIME_STR_UTC_START_CHARS);
            if (-1 != iIndex)
            {
                wmiUtcPortionStr = wmiUtcPortionStr.Substring((iIndex + 1));
            }

            try
            {
                int totalMinutes = Convert.ToInt32(wmiUtcPortionStr);
                int numHours = totalMinutes / HOURS_TO_MINUTES;
                int numMinutes = totalMinutes - (numHours * HOURS_TO_MINUTES);
                // Two-digit padding applies only to the hours and minutes fields; the hours can
                // grow past two digits.
                return string.Format("{0:00}:{1:00}", numHours, numMinutes);
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.wmiUtcStrToStdUtcStr() - Failed to convert standard UTC portions to ints.");
                return null;
            }
        }

        /// <summary>
        /// On success the caller owns the new instance and must dispose it. The class object used
        /// to spawn it is disposed on both paths.
        /// </summary>
        private static bool createInstanceOfClass(string fnName, string wmiNamespace, string className, out ManagementObject wmiInstance)
        {
            wmiInstance = null;

            if (!validateNamespaceAndClassName("createInstanceOfClass", wmiNamespace, className))
            {
                return false;
            }

            ManagementClass mgntClass = null;
            try
            {
                ManagementScope mgntScope = createMgntScope(wmiNamespace);
                // A bare class name is resolved against the namespace held by the scope.
                ManagementPath mgntPath = new ManagementPath(className);

                mgntClass = new ManagementClass(mgntScope, mgntPath, defaultObjectGetOptions);
                wmiInstance = mgntClass.CreateInstance();
            }
            catch (Exception e)
            {
                Logger.Error(e, "{0}() - Failed to construct instance of {1}.", fnName, className);
                ManagementObjectDisposer.DisposeOne(mgntClass);
                ManagementObjectDisposer.DisposeOne(wmiInstance);
                wmiInstance = null;
                return false;   // ==>
            }

            ManagementObjectDisposer.DisposeOne(mgntClass);

            return true;
        }

        /// <summary>
        /// Shared invoker for static methods (called on the class object) and instance methods. On
        /// success the caller owns outParamsAndRetVal.
        /// </summary>
        private static bool internalExecMethod(string fnName, ManagementObject executor, string methodName,
                                    Dictionary<string, object> inputParams, out ManagementBaseObject outParamsAndRetVal)
        {
            outParamsAndRetVal = null;

            if (null == executor)
            {
                Logger.Error("WmiUtils.internalExecMethod() - Null executor.");
                return false;   // ==>
            }
            if (string.IsNullOrWhiteSpace(methodName))
            {
                Logger.Error("WmiUtils.internalExecMethod() - The method name must not be null or blank.");
                return false;   // ==>
            }

            ManagementBaseObject inParams = null;
            try
            {
                inParams = executor.GetMethodParameters(methodName);

                // Only parameters that the method declares are set. Extra dictionary keys are
                // ignored, and declared parameters with no key keep their defaults.
                if (null != inputParams && inputParams.Count > 0)
                {
                    // For each method input param, if we have a match in the inputParams dictionary, assign the new value.
                    foreach (PropertyData prop in inParams.Properties)
                    {
                        if (inputParams.ContainsKey(prop.Name))
                        {
                            inParams[prop.Name] = inputParams[prop.Name];
                        }
                    }
                }

                // Passing null options means the call uses the default InvokeMethodOptions.
                outParamsAndRetVal = executor.InvokeMethod(methodName, inParams, null);

                // The input parameter object is disposed whether the call succeeds or fails.
                ManagementObjectDisposer.DisposeOne(inParams);

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.internalExecMethod() - Failed to execute method \"{0}\".", methodName);
                ManagementObjectDisposer.DisposeOne(inParams);
                ManagementObjectDisposer.DisposeOne(outParamsAndRetVal);
                outParamsAndRetVal = null;
                return false;   // ==>
            }
        }

        #region Factory objects

        /// <summary>
        /// The path starts as the namespace, and then only ClassName is set on it. This gives the
        /// class path inside that namespace.
        /// </summary>
        private static ManagementClass createMgntClass(string wmiNamespace, string className)
        {
            // Note: The ManagementScope is a superset of ManagementPath because it contains a machine name and namespace
            //  However, for ManagementClass, only the path portion is used. The
            //  scope may be used by certain methods on in-existing instances.
            return new ManagementClass(createMgntScope(wmiNamespace),
                                        new ManagementPath(wmiNamespace), defaultObjectGetOptions) { Path = { ClassName = className } };
        }

        private static EnumerationOptions m_EnumOptions = null;
        /// <summary>
        /// A lazily created options object shared by every query and enumeration. Creation is not
        /// locked, so concurrent first calls may each build one.
        /// </summary>
        private static EnumerationOptions defaultEnumOptions
        {
            get
            {
                if (null == m_EnumOptions)
                {
                    m_EnumOptions = new EnumerationOptions();
                    // Deep enumeration also returns instances of subclasses.
                    m_EnumOptions.EnumerateDeep = true;
                    // A rewindable collection can be enumerated more than once, for example by the
                    // Count call in execObjectQuery.
                    m_EnumOptions.Rewindable = true;
                    m_EnumOptions.PrototypeOnly = false;
                    // The query call returns at once, and results stream in as they are
                    // enumerated.
                    m_EnumOptions.ReturnImmediately = true;
                }
                return m_EnumOptions;
            }
        }

        private static ConnectionOptions m_ConnOptions = null;
        private static ConnectionOptions defaultConnOptions
        {
            get
            {
                if (null == m_ConnOptions)
                {
                    m_ConnOptions = new ConnectionOptions();
                    // Impersonate lets the provider act with the caller's identity.
                    m_ConnOptions.Impersonation = ImpersonationLevel.Impersonate;
                }

                return m_ConnOptions;
            }
        }

        private static ObjectGetOptions m_ObjGetOptions = null;
        private static ObjectGetOptions defaultObjectGetOptions
        {
            get
            {
                if (null == m_ObjGetOptions)
                {
                    // A timeout of TimeSpan.MaxValue waits without limit. false means amended
                    // qualifiers are not fetched.
                    m_ObjGetOptions = new ObjectGetOptions(null, TimeSpan.MaxValue, false);
                }

                return m_ObjGetOptions;
            }
        }

        #endregion

        #region Validators

        private static bool validateNamespaceAndClassName(string fnName, string wmiNamespace, string className)
        {
            if (string.IsNullOrWhiteSpace(wmiNamespace) || string.IsNullOrWhiteSpace(className))
            {
                Logger.Error("WmiUtils.{0}() - Invalid args. wmiNamespace = {1}, className = {2}.", fnName, wmiNamespace, className);
                return false;   // ==>
            }

            return true;
        }

        private static bool validateNamespace(string fnName, string wmiNamespace)
        {
            if (string.IsNullOrWhiteSpace(wmiNamespace))
            {
                Logger.Error("WmiUtils.{0}() - Invalid args. wmiNamespace = {1}.", fnName, wmiNamespace);
                return false;   // ==>
            }

            return true;
        }

        private static bool validateInstanceUniqueId(string fnName, string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                Logger.Error("WmiUtils.{0}() - Invalid args. instanceId = {1}.", fnName, instanceId);
                return false;   // ==>
            }

            return true;
        }

        #endregion

        #endregion

        #region Public methods

        /// <summary>
        /// Indicates the specified instance has the specified property. If it does, returns the value of the property via out parameter.
        /// </summary>
        /// <param name="instance">The instance to retreive a property value from.</param>
        /// <param name="propName">The property name to retrieve a value for.</param>
        /// <returns>The value of the property is one is found with the specified name, or <see cref="null"/>.</returns>
        public static object getProperty(this ManagementBaseObject instance, string propName)
        {
            if (null == instance)
            {
                Logger.Error("WmiUtils.getProperty() - Invalid args.");
                return null;
            }

            return instance.getProperty("WmiUtils.getProperty", propName);
        }

        /// <summary>
        /// Indicates the specified instance has the specified property. If it does, returns the value of the property via out parameter.
        /// </summary>
        /// <param name="instance">The instance to retreive a property value from.</param>
        /// <param name="fnName">The function name of the caller for debugging purposes.</param>
        /// <param name="propName">The property name to retrieve a value for.</param>
        /// <returns>The value of the property is one is found with the specified name, or <see cref="null"/>.</returns>
        public static object getProperty(this ManagementBaseObject instance, string fnName, string propName)
        {
            // Returns null both when the property is missing and when its value is null, so
            // callers cannot tell the two apart. A lookup failure is logged only at Debug level.
            if (null == instance || string.IsNullOrWhiteSpace(propName))
            {
                Logger.Error("WmiUtils.getProperty( fnName ) - Invalid args. Called from {0}().", fnName);
                return null;
            }

            try
            {
                return instance[propName];
            }
            catch (Exception e)
            {
                Logger.Debug(e, "{0}() - Failed to get value for property named \"{1}\".", fnName, propName);
                return null;
            }
        }

        /// <summary>
        /// Gets all instances of the specified class. Callers are expected to properly dispose of the returned <see cref="ManagementObjectCollection"/>.
        /// </summary>
        /// <param name="wmiNamespace">The WMI namespace of the class to get instances of.</param>
        /// <param name="className">The name of the class.</param>
        /// <param name="enumOptions">Optional enumeration options. If not provided, a default option set is used.</param>
        /// <param name="instances">Receives the collection of instances of the specified class.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool getAllInstances(string wmiNamespace, string className, EnumerationOptions enumOptions, out ManagementObjectCollection instances)
        {
            instances = null;

            if (!validateNamespaceAndClassName("getAllInstances", wmiNamespace, className))
            {
                return false;
            }

            ManagementClass mgntClass = null;
            try
            {
                // The class object is disposed once GetInstances returns. The returned collection
                // stays usable and the caller must dispose it.
                mgntClass = createMgntClass(wmiNamespace, className);

                // A null enumOptions falls back to the shared defaults.
                instances = mgntClass.GetInstances(enumOptions ?? defaultEnumOptions);
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.getAllInstances() - Failed to get instances.");
                ManagementObjectDisposer.DisposeOne(mgntClass);
                ManagementObjectDisposer.DisposeOne(instances);
                return false;   // ==>
            }

            ManagementObjectDisposer.DisposeOne(mgntClass);

            return true;
        }

        /// <summary>
        /// Gets the instance having with the specified unique, instance identifier.
        /// </summary>
        /// <param name="wmiNamespace">The WMI namespace of the target instance.</param>
        /// <param name="instanceId">The WMI unique instance identifier.</param>
        /// <param name="instance">Returns the instance as a <see cref="ManagementObject"/> via this out parameter.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool getInstance(string wmiNamespace, string instanceId, out ManagementObject instance)
        {
            instance = null;

            if (!validateNamespace("getInstance", wmiNamespace))
            {
                return false;
            }
            if (!validateInstanceUniqueId("getInstance", instanceId))
            {
                return false;
            }

            try
            {
                ManagementScope mgntScope = createMgntScope(wmiNamespace);
                // instanceId must be a full or scope-relative object path, for example one built
                // by constructUniqueIdStr.
                ManagementPath mgntPath = new ManagementPath(instanceId);
                instance = new ManagementObject(mgntScope, mgntPath, defaultObjectGetOptions);
                // Get() binds to the instance now, so a missing instance fails inside this try
                // rather than on the first property access.
                instance.Get();
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.getInstance() - Failed to get instance.");
                ManagementObjectDisposer.DisposeOne(instance);
                instance = null;
                return false;   // ==>
            }

            return true;
        }
        
        /// <summary>
        /// Executes the specified class method on an instance of the class which uses the specified method name.
        /// </summary>
        /// <param name="wmiNamespace">The WMI namespace that identifies the class to execute a method on.</param>
        /// <param name="className">The WMI class name that the specified method pertains to.</param>
        /// <param name="methodName">The name of the existing class method to execute.</param>
        /// <param name="inputParams">Option input parameters, which pass additional settings for the method to use while executing.</param>
        /// <param name="outParamsAndRetVal">The returned value of the method, pluys the values of any output parameters.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool execStaticMethod(string wmiNamespace, string className, string methodName, Dictionary<string, object> inputParams, out ManagementBaseObject outParamsAndRetVal)
        {
            outParamsAndRetVal = null;

            if (!validateNamespaceAndClassName("execStaticMethod", wmiNamespace, className))
            {
                return false;
            }

            ManagementClass mgntClass = null;
            try
            {
                // Static methods are invoked on the class object itself, not on an instance.
                mgntClass = createMgntClass(wmiNamespace, className);

                bool fSuccess = internalExecMethod("WmiUtils.execStaticMethod", mgntClass, methodName, inputParams, out outParamsAndRetVal);

                ManagementObjectDisposer.DisposeOne(mgntClass);

                return fSuccess;
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.execStaticMethod() - Failed to execute method.");
                ManagementObjectDisposer.DisposeOne(mgntClass);
                ManagementObjectDisposer.DisposeOne(outParamsAndRetVal);
                outParamsAndRetVal = null;
                return false;   // ==>
            }
        }

        ///  <summary>
        /// Executes the specified instance method method name on an instance of the class.
        ///  </summary>
        ///  <param name="wmiNamespace">The WMI namespace of the class the executed WMI methods are part of.</param>
        ///  /// <param name="instanceId">The unique identifier of the instance to invoke the specified method on.</param>
        /// <param name="methodName">The name of the existing class method to execute.</param>
        /// <param name="inputParams">Option input parameters, which pass additional settings for the method to use while executing.</param>
        /// <param name="outParamsAndRetVal">The returned value of the method, pluys the values of any output parameters.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool execInstanceMethod(string wmiNamespace, string instanceId, string methodName, Dictionary<string, object> inputParams, out ManagementBaseObject outParamsAndRetVal)
        {
            outParamsAndRetVal = null;

            if (!validateNamespace("execInstanceMethod", wmiNamespace))
            {
                return false;
            }
            if (!validateInstanceUniqueId("execInstanceMethod", instanceId))
            {
                return false;
            }

            ManagementObject executor = null;
            try
            {
                // getInstance already disposes and nulls its out value on failure. Disposing again
                // here only covers a null.
                if (!getInstance(wmiNamespace, instanceId, out executor))
                {
                    Logger.Error("WmiUtils.execInstanceMethod() - Failed to get instance with id = \"{0}\".", instanceId);
                    ManagementObjectDisposer.DisposeOne(executor);
                    return false;   // ==>
                }

                bool fSuccess = internalExecMethod("WmiUtils.execInstanceMethod", executor, methodName, inputParams, out outParamsAndRetVal);

                // The executor is disposed after the call, but the output parameters object is
                // left for the caller.
                ManagementObjectDisposer.DisposeOne(executor);

                return fSuccess;
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.execInstanceMethod() - Failed to execute method.");
                ManagementObjectDisposer.DisposeOne(executor);
                ManagementObjectDisposer.DisposeOne(outParamsAndRetVal);
                outParamsAndRetVal = null;
                return false;   // ==>
            }
        }

        /// <summary>
        /// Executes the specified WQL query and returns the instances of the class which have the specified
        /// filter criteria if the query is successful. Note that callers must properly dispose of the returned <see cref="ManagementObjectCollection"/>.
        /// </summary>
        /// <param name="wmiNamespace">The WMI namespace that associated the specified class name.</param>
        /// <param name="className">The name of the WMI class to query instances of.</param>
        /// <param name="filterClause">An optional filter query, which restricts the query to a subset of all instances of the specified class.</param>
        /// <param name="searchResults">Recevies the search results via this out parameter.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool execObjectQuery(string wmiNamespace, string className, string filterClause, out ManagementObjectCollection searchResults)
        {
            searchResults = null;

            if (!validateNamespaceAndClassName("execObjectQuery", wmiNamespace, className))
            {
                return false;
            }

            // A blank filter yields "select * from X " with a trailing space.
            bool hasFilterClause = !string.IsNullOrWhiteSpace(filterClause);

            WqlObjectQuery query = null;
            ManagementScope mgntScope = null;
            ManagementObjectSearcher searcher = null;
            try
            {
                mgntScope = createMgntScope(wmiNamespace);

                // The filter is appended as it stands, so it must carry its own "where". For
                // example, "where Name='svchost.exe'".
                string strQuery = string.Format(WMI_QUERY_SELECT, className, hasFilterClause ? filterClause : "");
                query = new WqlObjectQuery(strQuery);

                Logger.Trace("WmiUtils.execObjectQuery() - Executing WMI object query = \"{0}\".", query.QueryString);

                searcher = new ManagementObjectSearcher(mgntScope, query, defaultEnumOptions);
                searchResults = searcher.Get();
                // Reading Count runs the query, so query errors are raised inside this try instead
                // of at the caller. This relies on the rewindable default options; if enumOptions
                // were not rewindable, the results could not be enumerated again after this.
                int count = searchResults.Count;
            }
            catch (Exception e)
            {
                if (null == query)
                {
                    Logger.Error(e, "WmiUtils.execObjectQuery() - Failed to execute query for class name = \"{0}\" and filter clause = \"{1}\".", className, filterClause);
                }
                else
                {
                    Logger.Error(e, "WmiUtils.execObjectQuery() - Failed to execute query = {0}.", query.QueryString);
                }
                ManagementObjectDisposer.DisposeOne(searcher);
                ManagementObjectDisposer.DisposeOne(searchResults);
                searchResults = null;
                return false;   // ==>
            }

            // Only the searcher is disposed. The caller owns searchResults.
            ManagementObjectDisposer.DisposeOne(searcher);

            return true;
        }

        /// <summary>
        /// Registers for the specified WMI events.
        /// </summary>
        /// <param name="wmiNamespace">The WMI namespace that associated the specified class name.</param>
        /// <param name="eventQuery">The query (which includes the class name) of the WMI events to register for.</param>
        /// <param name="watcher">Receives the <see cref="ManagementEventWatcher"/> that will raise notifications.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool registerForEvents(string wmiNamespace, string eventQuery, out ManagementEventWatcher watcher)
        {
            watcher = null;
            if (string.IsNullOrWhiteSpace(wmiNamespace) || string.IsNullOrWhiteSpace(eventQuery))
            {
                Logger.Error("WmiUtils.registerForEvents() - Invalid args. wmiNamespace = {0}, eventQuery = {1}.", wmiNamespace, eventQuery);
                return false;   // ==>
            }
            try
            {
                ManagementScope mgntScope = createMgntScope(wmiNamespace);
                // The query text must be a full WQL event query, for example "select * from
                // __InstanceCreationEvent within 5 where ...".
                WqlEventQuery query = new WqlEventQuery(eventQuery);
                watcher = new ManagementEventWatcher(mgntScope, query);
                // The watcher is started before it is returned. Handlers attached afterwards can
                // miss events that arrive first.
                watcher.Start();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.registerForEvents() - Failed to register for events.");
                // Stops and disposes a watcher that was built but failed to start; does nothing
                // when the watcher is null.
                unregisterForEvents(watcher);
                return false;   // ==>
            }
        }

        /// <summary>
        /// Unregiesters for WMI events.
        /// </summary>
        /// <param name="watcher">The <see cref="ManagementEventWatcher"/> to unregister from.</param>
        /// <returns>Indicates success or failure.</returns>
        public static bool unregisterForEvents(ManagementEventWatcher watcher)
        {
            if (null == watcher)
            {
                return true;    // ==>
            }
            try
            {
                // Stop comes before dispose. If Stop throws, the watcher is left undisposed and
                // false is returned.
                watcher.Stop();
                ManagementObjectDisposer.DisposeOne(watcher);
                return true;    // ==>
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.unregisterForEvents() - Failed to unregister for events.");
                return false;   // ==>
            }
        }

        /// <summary>
        /// Gets the specified path with the namespace removed.
        /// </summary>
        /// <param name="path">A management path from which to remove the namespace.</param>
        /// <returns>The path with the namespace removed. If the argument is blank or not invalid otherwise, the argument is returned verbatim.</returns>
        public static string stripNamespace(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;    // ==>
            }

            // Cuts at the first ':' before any '='. For example, "\\.\root\cimv2:Win32_Disk.Id='C:'"
            // gives "Win32_Disk.Id='C:'", and "Win32_Disk.Id='C:'" has no namespace and is kept.
            int iIndex = path.IndexOf(PATH_SPLIT_CHAR);
            int iEquals = path.IndexOf(EQUALS);
            if (-1 != iIndex && (-1 == iEquals || iIndex < iEquals))
            {
                return path.Substring((iIndex + 1));
            }

            return path;    // ==>
        }

        #region WmiPath string utilities

        /*
         * From http://msdn.microsoft.com/en-US/library/aa393836(v=VS.85).aspx
         * 
         * The object path for the logical disk has the forward slash characters(/) replaced with two backslash characters(\\). 
         *  However, we parse paths manually to avoid the nuance of having to using two back slashes when using our parsers.
         *  To create the path, WMI appends the object attributes together with commas. The example path creates a sample UID
         *  for a logical disk. The class hierarchy is Win32_LogicalDisk → CIM_LogicalDisk → CIM_LogicalElement → CIM_ManagedSystemElement. 
         *  Although the object path contains the key for the complete class hierarchy, WMI includes only the keys that are necessary 
         *  to make the path unique. For example, the object path for a CIM_VideoHead object does not include the PNPDeviceID property 
         *  because it is not a key. The object path for a Win32_DesktopMonitor object includes the PNPDeviceID property key in the object path.
         * 
         * \\.\root\cimv2:Win32_LogicalDisk.DeviceID=\\\\MYDISK\\C:
         */

        private const string WMI_QUERY_SELECT = "select * from {0} {1}";

        /// <summary>
        /// This format string is not used; conversions go through
        /// ManagementDateTimeConverter.
        /// </summary>
        private const string FMT_DATETIME_UTC = "yyyyMMddHHmmss.FFFFFFzzz";
        private const char WMI_DATETIME_STR_STD_UTC_DELIM_CHAR = ':';

        private const string QUOTE = "\"";
        private const string EMPTY_STR = "";
        private const string EQUALS = "=";
        private const string BACKSLASH = @"\";
        private const string BACKSLASH_DOUBLE = @"\\";
        private const string DOT = ".";
        private const string COMMA = ",";
        private const int HOURS_TO_MINUTES = 60;

        /// <summary>
        /// Constructs a unique ID from the components specified.
        /// </summary>
        /// <param name="wmiNamespace">The WMI namespace of the class instance.</param>
        /// <param name="className">The WMI class name of the instance.</param>
        /// <param name="keyProps">The WMI class key property-names and their values of the instance.</param>
        /// <returns>The unique ID. If the unique ID cannot be constructed from the specified criteria, <see cref="null"/> is returned.</returns>
        public static string constructUniqueIdStr(string wmiNamespace, string className, Dictionary<string, object> keyProps)
        {
            // Failures are logged under the name "getAllInstances".
            if (!validateNamespaceAndClassName("getAllInstances", wmiNamespace, className))
            {
                return null;    // ==>
            }

            // With no keys, the bare class name is returned, without the namespace.
            if (null == keyProps || 0 == keyProps.Count)
            {
                return className;    // ==>
            }

            // Combining wmiNamespace, a DOT and className yields a valid scoped path for a WMI class. This removes the need to explicitly handle:
            //  root\\cimv2 or root\cimv2 OR DOT or no DOT.
            string uniqueId = string.Format("{0}:{1}.", wmiNamespace, className);

            bool fFirst = true;
            string keyPropPart = null;

            foreach (KeyValuePair<string, object> pair in keyProps)
            {
                // String values are single-quoted, with backslashes and single quotes escaped by a
                // backslash; other values are written through their default formatting. For
                // example, {Id: 5} gives "Id=5". Key order follows the dictionary's enumeration order.
                string valStr = pair.Value as string;
                if (null != valStr)
                {
                    keyPropPart = string.Format(UNIQUE_ID_STR_KEY_PROP_PART_STR, pair.Key, valStr.Replace(BACKSLASH, BACKSLASH_DOUBLE).Replace("'", @"\'"));
                }
                else
                {
                    keyPropPart = string.Format(UNIQUE_ID_STR_KEY_PROP_PART_NOT_STR, pair.Key, pair.Value);
                }

                if (fFirst)
                {
                    uniqueId += keyPropPart;
                    fFirst = false;
                }
                else
                {
                    uniqueId += COMMA + keyPropPart;
                }
            }

            return uniqueId;
        }

        private const string UNIQUE_ID_STR_KEY_PROP_PART_STR = "{0}='{1}'";
        private const string UNIQUE_ID_STR_KEY_PROP_PART_NOT_STR = "{0}={1}";

        ///  <summary>
        /// Converts the specified <see cref="DateTime"/> to a WMI string representation.
        ///  </summary>
        ///  <param name="dateTime">The <see cref="DateTime"/> to convert to a WMI string representation.</param>
        ///  <returns>The WMI formatted string, or <see cref="null"/> if the encoding cannot be constructed.</returns>
        public static string toDateTimeStr(DateTime dateTime)
        {
            // Produces a DMTF string such as "20240101120000.000000+060", where the offset is in
            // minutes.
            return ManagementDateTimeConverter.ToDmtfDateTime(dateTime);
        }

        ///  <summary>
        /// Creates an instance <see cref="DateTime"/> from the specified dateTimeStr. The string is assumed to be a properly
        /// formatted <see cref="DateTime"/> string.
        ///  </summary>
        ///  <param name="dateTimeStr">The string containing the date and time value.</param>
        ///  <param name="dateTime">Receives the date and time value via this out parameter.</param>
        ///  <returns>Indicates success or failure. Failure occurs if the specified string is not formatted as a DateTime string
        /// according to WMI specifications.</returns>
        public static bool fromDateTimeStr(string dateTimeStr, out DateTime dateTime)
        {
            dateTime = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(dateTimeStr))
            {
                return false;   // ==>
            }

            // ToDateTime throws on a malformed string. That exception is not caught here, so it
            // reaches the caller.
            dateTime = ManagementDateTimeConverter.ToDateTime(dateTimeStr);

            return true;
        }

        /// <summary>
        /// Gets the machine portion of the specified path, if available.
        /// </summary>
        /// <param name="path">The path from which to get the machine name.</param>
        /// <returns>The machine name, or <see cref="null"/> if it cannot be acquired.</returns>
        public static string getMachineName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;    // ==>
            }

            // For example, "\\srv\root\cimv2:X.K=1" gives "srv". A local path gives ".". With no
            // "\\" prefix, or no backslash after the machine name, the result is null.
            int iStart = path.IndexOf(BACKSLASH_DOUBLE);
            if (-1 != iStart)
            {
                iStart += BACKSLASH_DOUBLE.Length;
                int iStop = path.IndexOf(BACKSLASH, iStart);
                if (-1 != iStop)
                {
                    int tokenLength = iStop - iStart;

                    return path.Substring(iStart, tokenLength);  // ==>
                }

                return null;    // ==>
            }

            return null;    // ==>
        }

        /// <summary>
        /// Gets the class name portion of the specified path.
        /// </summary>
        /// <param name="path">The path to get the class name portion from.</param>
        /// <returns>The class name portion of the specified path, or null if the specified path is null, emtpy, or does not contain the path start;
        /// or the path does not have a class name.</returns>
        public static string getClassName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;    // ==>
            }

            // Match from the first ':' to the next '.'. For example,
            // "ns:Win32_Disk.Id='C:'" gives "Win32_Disk".
            Match aMatch = Regex.Match(path, @":(.+?)\.");
            if (!aMatch.Success)
            {
                Logger.Error("WmiUtils.getClassName() - Failed to find class name in \"{0}\".", path);
                return null;    // ==>
            }

            return aMatch.Groups[1].Value;  // ==>
        }

        /// <summary>
        /// Gets a <see cref="Dictionary{TKey, TValue}"/> of the key property names and their values from the specified management path.
        /// </summary>
        /// <param name="path">The path to get the key property set from.</param>
        /// <returns>The <see cref="Dictionary{TKey, TValue}"/> of key property name/value pairs, or null if <=the string cannot be <see cref="null"/>, does not contain
        /// a start delimiter for the path start (the '.' character), or an start delimiter for the property names (the '=' character).</returns>
        public static Dictionary<string, object> getKeyProps(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;    // ==>
            }

            // Key names are matched without regard to case. Values stay strings with any quotes
            // kept; removeIdQuotes strips double quotes only.
            Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);

            // The namespace is removed first, so the first '.' found is the one after the class
            // name.
            path = stripNamespace(path);

            int iIndex = path.IndexOf(DOT);
            if (-1 != iIndex)
            {
                iIndex += DOT.Length;

                int iNameStart = -1, iValueStop = -1;
                string propName = null, propValue = null;

                while (true)
                {
                    // Per the documentation, property names cannot contain any NUL, control characters (Unicode range 0x00–0x1f and 0x7f–0x9f), 
                    // colon, backslash, slashes, equal sign, quote-marks, commas, semicolons, brackets (<>()), curly brackets {}, square brackets [], or spaces.
                    iNameStart = path.IndexOf(EQUALS, iIndex);
                    if (-1 == iNameStart)
                    {
                        break;    // ==>
                    }
                    
                    propName = path.Substring(iIndex, (iNameStart - iIndex));

                    // A value ends at the next comma; a quoted value, at the next comma after its
                    // closing quote.
                    int iQuoteStop = (iNameStart + 1 < path.Length && ('\'' == path[iNameStart + 1] || '"' == path[iNameStart + 1])) ? path.IndexOf(path[iNameStart + 1], iNameStart + 2) : -1;
                    iValueStop = path.IndexOf(COMMA, (-1 != iQuoteStop) ? iQuoteStop : iNameStart);
                    if (-1 != iValueStop)
                    {
                        propValue = path.Substring((iNameStart + 1), iValueStop - (iNameStart + 1));
                    }
                    else
                    {
                        propValue = path.Substring((iNameStart + 1));
                    }

                    // A duplicate key overwrites the earlier value.
                    props[propName] = propValue;

                    // Moves past "name=value". For example, with "K1='a',K2=3": iNameStart is 2,
                    // the value "'a'" has length 3, so the index becomes 6, then 7 after the
                    // comma, and K2 starts there.
                    iIndex = iNameStart + (propValue.Length + EQUALS.Length);
                    if (-1 != iValueStop)
                    {
                        ++iIndex;   // skip the comma too.
                    }
                }

                // A path with a '.' but no "name=value" pair gives null, not an empty dictionary.
                if ( 0 == props.Count)
                {
                    return null;    // ==>
                }

                return props;   // ==>
            }

            Logger.Error("WmiUtils.getKeyProps() - Failed to find start of key props in \"{0}\".", path);
            return null;    // ==>
        }

        /// <summary>
        /// Removes all <see cref="QUOTE"/> from the specified string, and returns the resulting string.
        /// </summary>
        /// <param name="path">The path or part of the path to remove quotes from.</param>
        /// <returns>The string with quotes removed. If the specified string is null or empty, the argument is returned verbatim.</returns>
        public static string removeIdQuotes(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;    // ==>
            }

            // Only double quotes are removed; single quotes stay.
            return path.Replace(QUOTE, EMPTY_STR);
        }

        /// <summary>
        /// Gets the paths for the specified instance.
        /// </summary>
        /// <param name="wmiInstance">The WMI instnace to get the IDs for.</param>
        /// <param name="root">The class root as it exists in the Path.Path string.</param>
        /// <returns>The unique instance ID, or <see cref="null"/> if it cannot be acquired.</returns>
        public static string getInstanceId(ManagementObject wmiInstance, string root)
        {
            if (null == wmiInstance)
            {
                Logger.Error("WmiUtils.getInstanceId() - Invalid args.");
                return null;   // ==>
            }
            if (null == wmiInstance.Path)
            {
                Logger.Error("WmiUtils.getInstanceId() - Null ManagementPath.");
                return null;   // ==>
            }
            if (string.IsNullOrWhiteSpace(wmiInstance.Path.Path))
            {
                Logger.Error("WmiUtils.getInstanceId() - Null or empty instance path.");
                return null;   // ==>
            }

            // Per MSDN, the Path.Path value is as follows: "The object path for the logical disk has the forward slash characters(/)
            //  replaced with two backslash characters(\\). To create the path, WMI appends the object attributes together with commas. 
            //  The example path creates a sample UID for a logical disk. The class hierarchy is Win32_LogicalDisk → CIM_LogicalDisk → 
            //  CIM_LogicalElement → CIM_ManagedSystemElement. Although the object path contains the key for the complete class hierarchy, 
            //  WMI includes only the keys that are necessary to make the path unique. For example, the object path for a CIM_VideoHead 
            //  object does not include the PNPDeviceID property because it is not a key. The object path for a Win32_DesktopMonitor object
            //  includes the PNPDeviceID property key in the object path."

            string strNsInstancePath = wmiInstance.Path.Path;

            // Ensure client's connection target is identified in this path - rather the Win32 no-machine, e.g. \\.
            string replTarget = @"\." + @"\" + root;
            // The server is taken from ClassPath, which is the machine the object was read from.
            string replWith = @"\" + wmiInstance.ClassPath.Server + @"\" + root;
            int indexTmp = strNsInstancePath.IndexOf(replTarget);
            // When root is not found, the path is returned unchanged.
            if (0 <= indexTmp)
            {
                // beginning...+with...+remainder
                strNsInstancePath = strNsInstancePath.Substring(0, indexTmp) + replWith + strNsInstancePath.Substring(indexTmp + replTarget.Length);
            }
            return strNsInstancePath;
        }

        #endregion

        #region WMI conversion methods

        /// <summary>
        /// Takes a WmiBaseObject that was cloned off a ManagementObject and clones it to a ManagementObject
        /// </summary>
        /// <param name="wmiNamespace">The namespace that the object is destined for</param>
        /// <param name="wmiBaseObject">The wmiBaseObject to clone</param>
        /// <param name="wmiObject">The ManagementObject to clone into</param>
        /// <returns>Indicates success or failure</returns>
        public static bool toMgtObject(string wmiNamespace, ManagementBaseObject wmiBaseObject, out ManagementObject wmiObject)
        {
            wmiObject = null;

            if (!validateNamespace("toMgtObject", wmiNamespace))
                return false;
            if (wmiBaseObject == null)
            {
                Logger.Error("WmiUtils.toMgtObject() - Invalid args.");
                return false;
            }

            try
            {
                // Only the class name is taken from the source object. The namespace comes from
                // the argument, so the class must exist there.
                if (!createInstanceOfClass("WmiUtils.toMgtObject", wmiNamespace, wmiBaseObject.ClassPath.ClassName, out wmiObject))
                {
                    ManagementObjectDisposer.DisposeOne(wmiObject);
                    return false;
                }

                // Every non-system property is copied, including nulls. A property the target
                // class lacks throws, which is handled by the catch below.
                foreach (PropertyData pd in wmiBaseObject.Properties)
                {
                    wmiObject[pd.Name] = pd.Value;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "WmiUtils.toMgtObject() - Failed to construct instance of {0}.", wmiBaseObject.ClassPath.ClassName);
                ManagementObjectDisposer.DisposeOne(wmiObject);
                wmiObject = null;
                return false;   // ==>
            }

            return true;
        }

        #endregion

        #endregion
    }
}
