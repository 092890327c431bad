/*
 * Manages the Windows HTTP Server API's stored configuration through P/Invoke: URL namespace
 * reservations with their access lists, and SSL certificate bindings on IP endpoints. Each public
 * operation opens its own HttpInitialize session through InitializeHttpApi and closes it with
 * HttpTerminate when its using block ends. Managed structs are marshalled into unmanaged buffers
 * and passed to set, delete or query calls. Queries use a two-call pattern: a first call with no
 * output buffer only learns the needed size, then a second call fills a buffer of that size.
 * Enumerations repeat this for token 0, 1, 2… until the API reports that no items are left.
 */
using Microsoft.Win32.SafeHandles;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Calbevia.DotNet.Interop
{
    /// <summary>
    /// Holds only static members, so no per-instance state exists; the error-code fields and Logger
    /// are shared by every call.
    /// </summary>
    public class HttpApi
    {
        /// <summary>
        /// Used only by UpdateHttpNamespaceAcl to report each removal and addition of a
        /// reservation.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger(typeof(HttpApi));

        /// <summary>
        /// These codes are compared with the uint results of the native calls; the int operands are
        /// widened, so the equality checks compare numeric values.
        /// </summary>
        private static int NOERROR = 0;
        private static int ERROR_FILE_NOT_FOUND = 0x00000002;
        private static int ERROR_NO_MORE_ITEMS = 0x0000103;
        private static int ERROR_INSUFFICIENT_BUFFER = 0x0000007A;

        /// <summary>
        /// Must succeed before any configuration call; InitializeHttpApi pairs it with
        /// HttpTerminate using the same flags.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpInitialize(HTTPAPI_VERSION Version, uint Flags, IntPtr pReserved);

        /// <summary>
        /// Writes one configuration record; the ConfigId selects how the native side reads the
        /// buffer at pConfigInformation and its length.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpSetServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pConfigInformation,
            int ConfigInformationLength,
            IntPtr pOverlapped);

        /// <summary>
        /// Has the same signature as HttpSetServiceConfiguration, so either method can be passed as
        /// the Func delegate taken by the AddRemove helpers.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpDeleteServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pConfigInformation,
            int ConfigInformationLength,
            IntPtr pOverlapped);

        /// <summary>
        /// With a zero-length output buffer, this call reports ERROR_INSUFFICIENT_BUFFER and sets
        /// pReturnLength to the size needed; the query methods use that size to allocate the buffer
        /// for the second call.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpQueryServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pInputConfigInfo,
            int InputConfigInfoLength,
            IntPtr pOutputConfigInfo,
            int OutputConfigInfoLength,
            [Optional] out int pReturnLength,
            IntPtr pOverlapped);

        /// <summary>
        /// Public so that callers could end a session themselves; inside this class, only the
        /// Disposable returned by InitializeHttpApi calls it.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpTerminate(
            uint Flags,
            IntPtr pReserved);

        /// <summary>
        /// The single LPWStr field is marshalled as a pointer to a native copy of the string, which
        /// StructureToPtr allocates and DestroyStructure frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUrlPrefix;

            public HTTP_SERVICE_CONFIG_URLACL_KEY(string urlPrefix)
            {
                this.pUrlPrefix = urlPrefix;
            }
        }

        /// <summary>
        /// For removal, the string is null and is marshalled as a null pointer; the delete call
        /// needs only the key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStringSecurityDescriptor;

            public HTTP_SERVICE_CONFIG_URLACL_PARAM(string securityDescriptor)
            {
                this.pStringSecurityDescriptor = securityDescriptor;
            }
        }

        /// <summary>
        /// Two 16-bit fields laid out back to back; the layout must match the native version struct
        /// that is passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;

            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                this.HttpApiMajorVersion = majorVersion;
                this.HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// Runs the given action when disposed; the Sentinel tracks whether Dispose ran, because a
        /// Sentinel that is finalized without being suppressed throws from its finalizer.
        /// </summary>
        struct Disposable : IDisposable
        {
            readonly Action m_action;

            /// <summary>
            /// Allocated once per Disposable; only Dispose suppresses its finalizer, so dropping
            /// the Disposable without disposing it leaves the Sentinel's finalizer to run.
            /// </summary>
            Sentinel m_sentinel;

            public Disposable(Action action)
            {
                m_action = action;
                m_sentinel = new Sentinel();
            }

            /// <summary>
            /// The action runs first; if it throws, SuppressFinalize is skipped and the sentinel
            /// stays armed.
            /// </summary>
            public void Dispose()
            {
                m_action();
                GC.SuppressFinalize(m_sentinel);
            }
        }

        /// <summary>
        /// Exists only so the garbage collector can detect a Disposable that was never disposed.
        /// </summary>
        class Sentinel
        {
            ~Sentinel()
            {
                throw new InvalidOperationException(
                    "Disposable object not properly disposed.");
            }
        }

        /// <summary>
        /// Passed to both HttpInitialize and HttpTerminate; the two calls must use the same flag
        /// for the session to be closed.
        /// </summary>
        public const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER = 0x00000001;
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT = 0x00000002;
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER = 0x00000004;

        /// <summary>
        /// Opens a version 1.0 configuration session and returns a handle whose Dispose terminates
        /// it; callers hold it in a using block around their native calls.
        /// </summary>
        public static IDisposable InitializeHttpApi()
        {
            // Any nonzero status becomes a Win32Exception that carries that code, and in that case
            // no handle is returned, so there is nothing to terminate.
            var ret = HttpApi.HttpInitialize(new HTTPAPI_VERSION(1, 0), HttpApi.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (HttpApi.NOERROR != ret)
                throw new Win32Exception(unchecked((int)ret));
            // The HttpTerminate status is ignored, so disposal never throws on a failed
            // termination.
            return new Disposable(() =>
            {
                HttpApi.HttpTerminate(HttpApi.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            });
        }

        /// <summary>
        /// NTAccount.Translate throws IdentityNotMappedException when the name can't be resolved to
        /// a SID.
        /// </summary>
        public static SecurityIdentifier GetSecurityIdentifierFromAccountName(string strAccountName)
        {
            var account = new NTAccount(strAccountName);
            return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
        }

        /// <summary>
        /// A null domainSid suits SID types that don't depend on a domain, such as WorldSid used
        /// below; domain-relative types need the domain SID.
        /// </summary>
        public static SecurityIdentifier GetSecurityIdentifierFromWellKnownSidType(WellKnownSidType eSidType, SecurityIdentifier domainSid = null)
        {
            return new SecurityIdentifier(eSidType, domainSid);
        }

        /// <summary>
        /// Several names share one value (the three STANDARD_RIGHTS_* read, write and execute
        /// entries, and the overlapping DESKTOP_* and WINSTA_* bits), so ToString can show any
        /// alias; this class itself uses only GENERIC_EXECUTE.
        /// </summary>
        [Flags]
        public enum ACCESS_MASK : uint
        {
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,
            STANDARD_RIGHTS_REQUIRED = 0x000F0000,
            STANDARD_RIGHTS_READ = 0x00020000,
            STANDARD_RIGHTS_WRITE = 0x00020000,
            STANDARD_RIGHTS_EXECUTE = 0x00020000,
            STANDARD_RIGHTS_ALL = 0x001F0000,
            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,
            ACCESS_SYSTEM_SECURITY = 0x01000000,
            MAXIMUM_ALLOWED = 0x02000000,
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL = 0x10000000,
            DESKTOP_READOBJECTS = 0x00000001,
            DESKTOP_CREATEWINDOW = 0x00000002,
            DESKTOP_CREATEMENU = 0x00000004,
            DESKTOP_HOOKCONTROL = 0x00000008,
            DESKTOP_JOURNALRECORD = 0x00000010,
            DESKTOP_JOURNALPLAYBACK = 0x00000020,
            DESKTOP_ENUMERATE = 0x00000040,
            DESKTOP_WRITEOBJECTS = 0x00000080,
            DESKTOP_SWITCHDESKTOP = 0x00000100,
            WINSTA_ENUMDESKTOPS = 0x00000001,
            WINSTA_READATTRIBUTES = 0x00000002,
            WINSTA_ACCESSCLIPBOARD = 0x00000004,
            WINSTA_CREATEDESKTOP = 0x00000008,
            WINSTA_WRITEATTRIBUTES = 0x00000010,
            WINSTA_ACCESSGLOBALATOMS = 0x00000020,
            WINSTA_EXITWINDOWS = 0x00000040,
            WINSTA_ENUMERATE = 0x00000100,
            WINSTA_READSCREEN = 0x00000200,
            WINSTA_ALL_ACCESS = 0x0000037F
        }

        /// <summary>
        /// The implicit values 0, 1, 2 and 3 are what the native API receives, so entries must not
        /// be reordered or inserted.
        /// </summary>
        private enum HTTP_SERVICE_CONFIG_ID
        {
            HttpServiceConfigIPListenList,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigMax
        }

        /// <summary>
        /// QueryExact looks up one key; QueryNext enumerates by the zero-based index in dwToken.
        /// </summary>
        private enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            HttpServiceConfigQueryExact,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// Not used by any method here.
        /// </summary>
        private struct HTTP_SERVICE_CONFIG_IP_LISTEN_PARAM
        {
            public ushort AddrLength;
            public IntPtr pAddress;
        }

        private struct HTTP_SERVICE_CONFIG_SSL_KEY
        {
            public IntPtr pIpPort;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_SSL_PARAM
        {
            public Int32 SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;
            public UInt32 DefaultCertCheckMode;
            public Int32 DefaultRevocationFreshnessTime;
            public Int32 DefaultRevocationUrlRetrievalTimeout;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;
            public UInt32 DefaultFlags;
        }

        /// <summary>
        /// Used both as the input to set and delete calls and as the layout read back from query
        /// output buffers; the key comes before the param, as in the native struct.
        /// </summary>
        private struct HTTP_SERVICE_CONFIG_SSL_SET
        {
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        /// <summary>
        /// The same struct serves exact lookups through KeyDesc and enumeration through dwToken.
        /// </summary>
        private struct HTTP_SERVICE_CONFIG_SSL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public uint dwToken;
        }

        private struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }

        private struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// Creates a non-container, non-directory DACL; 5 is only the initial ACE capacity, and the
        /// list grows as ACEs are added.
        /// </summary>
        private static DiscretionaryAcl DaclCreate()
        {
            return new DiscretionaryAcl(false, false, 5);
        }

        /// <summary>
        /// Adds a single Allow ACE with no inheritance or propagation, because a URL reservation
        /// has no child objects.
        /// </summary>
        private static void DaclAddAccess(
            DiscretionaryAcl dacl,
            SecurityIdentifier sid,
            ACCESS_MASK mask)
        {
            dacl.AddAccess(
                AccessControlType.Allow,
                sid,
                (int)mask,
                InheritanceFlags.None,
                PropagationFlags.None);
        }

        /// <summary>
        /// Every SID receives the same mask, and an empty params array gives an empty DACL. The
        /// descriptor has no owner, group or SACL, and only its DACL is used later, through
        /// GetSddlForm(Access).
        /// </summary>
        public static GenericSecurityDescriptor CreateSecurityDescriptorForSecurityIdentifiers(
            ACCESS_MASK mask,
            params SecurityIdentifier[] asidAccountNames)
        {
            var dacl = DaclCreate();
            foreach (var accountName in asidAccountNames)
                DaclAddAccess(dacl, accountName, mask);
            // The DACL is the only section set; owner, group and SACL are null.
            return new CommonSecurityDescriptor(
                false,
                false,
                ControlFlags.None,
                null,
                null,
                null,
                dacl);
        }

        /// <summary>
        /// Enumerates all URL reservations and returns each URL prefix mapped to a descriptor
        /// parsed from its SDDL. Dictionary.Add throws if two entries report the same prefix.
        /// </summary>
        public static Dictionary<string, GenericSecurityDescriptor> QueryHttpNamespaceAcls()
        {
            Dictionary<string, GenericSecurityDescriptor> acls = new Dictionary<string, GenericSecurityDescriptor>();

            using (var httpApi = InitializeHttpApi())
            {
                HTTP_SERVICE_CONFIG_URLACL_QUERY inputQuery = new HTTP_SERVICE_CONFIG_URLACL_QUERY();
                // QueryNext with an increasing dwToken walks the records by index, starting at 0.
                inputQuery.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;

                IntPtr inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf(inputQuery));
                try
                {
                    uint retVal = (uint)NOERROR;
                    // Token 0 is the first record; the token goes up by one after each pass,
                    // whether or not that pass produced an entry.
                    inputQuery.dwToken = 0;

                    while (true)
                    {
                        // Re-marshals the struct with the current token on every pass; the finally
                        // block below destroys the previous marshalled copy first, so fDeleteOld
                        // can stay false.
                        Marshal.StructureToPtr(inputQuery, inputPtr, false);

                        try
                        {
                            int returnLength = 0;

                            // This size-probe call passes no output buffer, so on success it
                            // returns ERROR_INSUFFICIENT_BUFFER and sets returnLength.
                            retVal = HttpApi.HttpQueryServiceConfiguration(
                                IntPtr.Zero,
                                HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                inputPtr,
                                Marshal.SizeOf(inputQuery),
                                IntPtr.Zero,
                                0,
                                out returnLength,
                                IntPtr.Zero);

                            // This is the normal end of the loop: after the last record, the next
                            // index reports no more items.
                            if (retVal == ERROR_NO_MORE_ITEMS)
                                break;

                            // The expected error is insufficient buffer - we know that the buffer is too small so expect this error
                            // Anything else and it's a proper error...
                            if (retVal != ERROR_INSUFFICIENT_BUFFER)
                                throw new Win32Exception((int)retVal);

                            // returnLength now holds the exact size required, which includes the
                            // key and param strings that the native side places in the same
                            // buffer.
                            IntPtr outputPtr = Marshal.AllocHGlobal(returnLength);
                            try
                            {
                                retVal = HttpApi.HttpQueryServiceConfiguration(
                                    IntPtr.Zero,
                                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                                    inputPtr,
                                    Marshal.SizeOf(inputQuery),
                                    outputPtr,
                                    returnLength,
                                    out returnLength,
                                    IntPtr.Zero);

                                // If this second call fails, the record is skipped without an
                                // error and the loop moves on to the next token.
                                if (retVal == NOERROR)
                                {
                                    HTTP_SERVICE_CONFIG_URLACL_SET aclInfo = (HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(
                                        outputPtr,
                                        typeof(HTTP_SERVICE_CONFIG_URLACL_SET));

                                    // PtrToStructure copies the LPWStr fields into managed
                                    // strings, so they stay valid after outputPtr is freed. For
                                    // example, the SDDL "D:(A;;GX;;;WD)" parses into a descriptor
                                    // whose DACL allows generic execute to Everyone.
                                    acls.Add(aclInfo.KeyDesc.pUrlPrefix, new CommonSecurityDescriptor(false, false, aclInfo.ParamDesc.pStringSecurityDescriptor));
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(outputPtr);
                            }
                        }
                        finally
                        {
                            // Frees the native string that StructureToPtr allocated for
                            // KeyDesc.pUrlPrefix; this runs on every pass, including the one that
                            // ends with break.
                            Marshal.DestroyStructure(inputPtr, typeof(HTTP_SERVICE_CONFIG_URLACL_QUERY));
                        }

                        // Moves to the next record index for the following query.
                        inputQuery.dwToken++;
                    }

                    // The loop can be left only by the break on ERROR_NO_MORE_ITEMS or by an
                    // exception, so reaching this line means retVal already equals that code.
                    if (retVal != ERROR_NO_MORE_ITEMS)
                        throw new Win32Exception((int)retVal);
                }
                finally
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
            }

            return acls;
        }

        /// <summary>
        /// Stores the DACL of the given descriptor as the reservation for the prefix; the native
        /// call fails if the prefix is already reserved, and that failure surfaces as a
        /// Win32Exception.
        /// </summary>
        public static void AddHttpNamespaceAcl(
            string urlPrefix,
            GenericSecurityDescriptor acl)
        {
            AddRemoveHttpNamespaceAcl(urlPrefix, acl, HttpSetServiceConfiguration);
        }

        /// <summary>
        /// Deletes the reservation by its key alone, so the prefix string must exactly match the
        /// stored registration.
        /// </summary>
        public static void RemoveHttpNamespaceAcl(
            string urlPrefix)
        {
            AddRemoveHttpNamespaceAcl(urlPrefix, null, HttpDeleteServiceConfiguration);
        }

        /// <summary>
        /// Shared by add and remove; the delegate selects the native set or delete call, and both
        /// calls receive the same URLACL_SET layout.
        /// </summary>
        private static void AddRemoveHttpNamespaceAcl(
            string urlPrefix,
            GenericSecurityDescriptor acl,
            Func<IntPtr, HTTP_SERVICE_CONFIG_ID, IntPtr, int, IntPtr, uint> funcAddOrRemove)
        {
            using (var httpApi = InitializeHttpApi())
            {
                HTTP_SERVICE_CONFIG_URLACL_SET inputSet = new HTTP_SERVICE_CONFIG_URLACL_SET();
                inputSet.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY(urlPrefix);
                // Only the DACL becomes SDDL, for example "D:(A;;GX;;;WD)"; a null acl, used for
                // removal, leaves the string null.
                inputSet.ParamDesc = new HTTP_SERVICE_CONFIG_URLACL_PARAM(acl?.GetSddlForm(AccessControlSections.Access));

                IntPtr inputSetPtr = Marshal.AllocHGlobal(Marshal.SizeOf(inputSet));
                // StructureToPtr allocates native copies of both strings, and DestroyStructure in
                // the finally block releases them.
                Marshal.StructureToPtr(inputSet, inputSetPtr, false);
                try
                {
                    // Any nonzero status is thrown only after the finally block has freed the
                    // buffer and the using block has terminated the session.
                    UInt32 retVal = funcAddOrRemove(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, inputSetPtr, Marshal.SizeOf(inputSet), IntPtr.Zero);
                    if (retVal != NOERROR)
                        throw new Win32Exception(Convert.ToInt32(retVal));
                }
                finally
                {
                    if (inputSetPtr != IntPtr.Zero)
                    {
                        // Must run before FreeHGlobal, because it reads the string pointers stored
                        // in the buffer to free them.
                        Marshal.DestroyStructure(inputSetPtr, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                        Marshal.FreeHGlobal(inputSetPtr);
                    }
                }
            }
        }

        /// <summary>
        /// For every base address given by the callback, removes each existing reservation on the
        /// same port and path, whatever its host, and then reserves that address for Everyone with
        /// generic execute. Removal failures are logged and ignored; an add failure is logged and
        /// rethrown, which stops processing of any remaining addresses.
        /// </summary>
        public static void UpdateHttpNamespaceAcl(Func<bool, string[]> fnGetServiceBaseAddresses)
        {
            // The /* is used for URL's which should include the local user and all other users (e.g. http://+:80/MyPath/).
            // The * sign indicates that the server should register for all hostnames that specifically map to the specified port number.
            // This offers flexibility in your configuration; the * sign should not be used to map all ports.
            //
            // https://msdn.microsoft.com/en-us/library/windows/desktop/cc307237.aspx
            //
            // // same as RFC2396 Sec 3.2.2.  Relative URLs don't have server addresses.
            // http://+:80/                is a valid wild card binding for prefix http://*:80/
            // http://+:80/Temp            is a valid wild card binding for prefix http://*:80/Temp
            // http://www.+.com:80/Temp    is NOT a valid URI proper wild card, so we map it to http://*:80/Temp
            //                             and turn on explicit host matching (clients must send
            //                             specific host name in their host header)
            // http://*:80/                no host explicit matching, any host name (orIPAddress) maps using this prefix
            // http://*:80/Temp            no host explicit matching

            IEnumerable<UriPair<Uri, string>> existingUrlExceptionReservations = QueryHttpNamespaceAcls().Keys
                .Select(k => new UriPair<Uri, string>(new Uri(k.Contains('*') ? k.Replace("*", "localhost") : k.Contains('+') ? k.Replace("+", "localhost") : k), k))
                .AsEnumerable();

            var baseAddresses = fnGetServiceBaseAddresses(true)
                .Select(k => new UriPair<Uri, string>(new Uri(k.Contains('*') ? k.Replace("*", "localhost") : k.Contains('+') ? k.Replace("+", "localhost") : k), k))
                .AsEnumerable();
            // The existing reservations were read once, before this loop, so removals and
            // additions made for earlier base addresses are not reflected in the list used for
            // later ones.
            foreach (var baseAddr in baseAddresses)
            {
                foreach (var u in existingUrlExceptionReservations
                    .Where(u => baseAddr.ParsableUri.Port == u.ParsableUri.Port && String.Compare(baseAddr.ParsableUri.PathAndQuery, u.ParsableUri.PathAndQuery, StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    // Each removal opens its own HTTP API session through RemoveHttpNamespaceAcl.
                    try
                    {
                        Logger.Info("Removing HTTP Url ACL registration for {0}", u.HttpApiUri);
                        RemoveHttpNamespaceAcl(u.HttpApiUri);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to remove HTTP Url ACL registration {0}", u.HttpApiUri);
                    }
                }

                try
                {
                    Logger.Info("Adding HTTP Url ACL registration for {0}", baseAddr.HttpApiUri.ToString());
                    // The reservation lets any user (the World SID) register the prefix, through
                    // GENERIC_EXECUTE.
                    AddHttpNamespaceAcl(baseAddr.HttpApiUri.ToString(), HttpApi.CreateSecurityDescriptorForSecurityIdentifiers(ACCESS_MASK.GENERIC_EXECUTE, GetSecurityIdentifierFromWellKnownSidType(WellKnownSidType.WorldSid)));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to add HTTP Url ACL registration {0}", baseAddr.HttpApiUri.ToString());
                    // Rethrows, so the caller sees the add failure and any base addresses not yet
                    // processed are left unchanged.
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up the binding for one exact endpoint with the same two-call pattern; returns null
        /// when the API reports no binding, and throws a Win32Exception for any other failure.
        /// </summary>
        public static SslCertificateInfo QuerySslCertificate(IPEndPoint ep)
        {
            SslCertificateInfo cert = null;

            using (var httpApi = InitializeHttpApi())
            {
                HTTP_SERVICE_CONFIG_SSL_QUERY inputQuery = new HTTP_SERVICE_CONFIG_SSL_QUERY();

                // Returns a pinned handle to the native socket address, which is kept valid until
                // the outer finally block frees it.
                var pIpPort = SockAddr.ToSockAddrPtr(ep);
                inputQuery.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryExact;
                // The key holds only the address of the pinned endpoint bytes, so the handle must
                // stay allocated through both query calls.
                inputQuery.KeyDesc = new HTTP_SERVICE_CONFIG_SSL_KEY { pIpPort = pIpPort.AddrOfPinnedObject() };

                IntPtr inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf(inputQuery));
                try
                {
                    uint retVal = (uint)NOERROR;

                    // For an exact query, the struct is marshalled once; dwToken keeps its default
                    // value.
                    Marshal.StructureToPtr(inputQuery, inputPtr, false);

                    try
                    {
                        int returnLength = 0;

                        retVal = HttpApi.HttpQueryServiceConfiguration(
                            IntPtr.Zero,
                            HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                            inputPtr,
                            Marshal.SizeOf(inputQuery),
                            IntPtr.Zero,
                            0,
                            out returnLength,
                            IntPtr.Zero);

                        // The early return still runs both finally blocks, so the input buffer and
                        // the pinned endpoint are freed and the session is terminated.
                        if (retVal == ERROR_NO_MORE_ITEMS || retVal == ERROR_FILE_NOT_FOUND)
                        {
                            // These means we found no certificates, keep quiet as that is not an error
                            // Unless Microsoft messed with the APIs - hence the reason why we test for it
                            return cert;
                        }
                        else
                        {
                            // The expected error is insufficient buffer - we know that the buffer is too small so expect this error
                            // Anything else and it's a proper error...
                            if (retVal != ERROR_INSUFFICIENT_BUFFER)
                                throw new Win32Exception((int)retVal);

                            // The buffer holds the SSL set together with the data it points to,
                            // such as the socket address, the hash bytes and the strings.
                            IntPtr outputPtr = Marshal.AllocHGlobal(returnLength);
                            try
                            {
                                retVal = HttpApi.HttpQueryServiceConfiguration(
                                    IntPtr.Zero,
                                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                                    inputPtr,
                                    Marshal.SizeOf(inputQuery),
                                    outputPtr,
                                    returnLength,
                                    out returnLength,
                                    IntPtr.Zero);

                                if (retVal == NOERROR)
                                {
                                    // The struct's pointers point into outputPtr, so everything
                                    // needed must be copied out before the buffer is freed below.
                                    HTTP_SERVICE_CONFIG_SSL_SET certInfo = (HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(
                                        outputPtr,
                                        typeof(HTTP_SERVICE_CONFIG_SSL_SET));

                                    var ipEndpoint = SockAddr.FromSockAddrPtr(certInfo.KeyDesc.pIpPort);

                                    // The strings are already managed copies made by
                                    // PtrToStructure; only the hash needs an explicit copy.
                                    cert = new SslCertificateInfo
                                    {
                                        IpEndpoint = ipEndpoint,
                                        AppId = certInfo.ParamDesc.AppId,
                                        DefaultCertCheckMode = certInfo.ParamDesc.DefaultCertCheckMode,
                                        DefaultFlags = certInfo.ParamDesc.DefaultFlags,
                                        DefaultRevocationFreshnessTime = certInfo.ParamDesc.DefaultRevocationFreshnessTime,
                                        DefaultRevocationUrlRetrievalTimeout = certInfo.ParamDesc.DefaultRevocationUrlRetrievalTimeout,
                                        DefaultSslCtlIdentifier = certInfo.ParamDesc.pDefaultSslCtlIdentifier,
                                        DefaultSslCtlStoreName = certInfo.ParamDesc.pDefaultSslCtlStoreName,
                                        SslCertStoreName = certInfo.ParamDesc.pSslCertStoreName,
                                        SslHash = new byte[certInfo.ParamDesc.SslHashLength]
                                    };
                                    // Copies SslHashLength bytes out of the native buffer into the
                                    // managed array, so cert stays valid after outputPtr is freed.
                                    Marshal.Copy(certInfo.ParamDesc.pSslHash, cert.SslHash, 0, certInfo.ParamDesc.SslHashLength);
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(outputPtr);
                            }
                        }
                    }
                    finally
                    {
                        // Frees any marshalled native data in the query struct; this runs on every
                        // path, including the early return.
                        Marshal.DestroyStructure(inputPtr, typeof(HTTP_SERVICE_CONFIG_SSL_QUERY));
                    }

                    // Reached after the second call: NOERROR means cert was filled in, while any
                    // other status apart from ERROR_NO_MORE_ITEMS is thrown.
                    if (retVal != ERROR_NO_MORE_ITEMS && retVal != NOERROR)
                        throw new Win32Exception((int)retVal);
                }
                finally
                {
                    Marshal.FreeHGlobal(inputPtr);
                    // IsAllocated guards against freeing the handle twice, or freeing a handle
                    // that was never allocated.
                    if (pIpPort.IsAllocated)
                        pIpPort.Free();
                }
            }

            return cert;
        }

        /// <summary>
        /// Enumerates every SSL binding and returns them keyed by endpoint. IPEndPoint compares by
        /// address and port, so two records with the same endpoint would make Dictionary.Add throw.
        /// </summary>
        public static Dictionary<IPEndPoint, SslCertificateInfo> QuerySslCertificates()
        {
            Dictionary<IPEndPoint, SslCertificateInfo> ipCertificates = new Dictionary<IPEndPoint, SslCertificateInfo>();

            using (var httpApi = InitializeHttpApi())
            {
                HTTP_SERVICE_CONFIG_SSL_QUERY inputQuery = new HTTP_SERVICE_CONFIG_SSL_QUERY();
                inputQuery.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;

                IntPtr inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf(inputQuery));
                try
                {
                    uint retVal = (uint)NOERROR;
                    // Enumeration starts at index 0, and the loop stops when the API reports no
                    // more items.
                    inputQuery.dwToken = 0;

                    while (true)
                    {
                        Marshal.StructureToPtr(inputQuery, inputPtr, false);

                        try
                        {
                            int returnLength = 0;

                            retVal = HttpApi.HttpQueryServiceConfiguration(
                                IntPtr.Zero,
                                HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                                inputPtr,
                                Marshal.SizeOf(inputQuery),
                                IntPtr.Zero,
                                0,
                                out returnLength,
                                IntPtr.Zero);

                            // This is the only non-exception exit from the loop, and it is the
                            // normal end of the enumeration.
                            if (retVal == ERROR_NO_MORE_ITEMS)
                                break;

                            // The expected error is insufficient buffer - we know that the buffer is too small so expect this error
                            // Anything else and it's a proper error...
                            if (retVal != ERROR_INSUFFICIENT_BUFFER)
                                throw new Win32Exception((int)retVal);

                            IntPtr outputPtr = Marshal.AllocHGlobal(returnLength);
                            try
                            {
                                retVal = HttpApi.HttpQueryServiceConfiguration(
                                    IntPtr.Zero,
                                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                                    inputPtr,
                                    Marshal.SizeOf(inputQuery),
                                    outputPtr,
                                    returnLength,
                                    out returnLength,
                                    IntPtr.Zero);

                                if (retVal == NOERROR)
                                {
                                    HTTP_SERVICE_CONFIG_SSL_SET certInfo = (HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(
                                        outputPtr,
                                        typeof(HTTP_SERVICE_CONFIG_SSL_SET));

                                    // Reads the socket address that pIpPort points to inside
                                    // outputPtr, so it must run before that buffer is freed.
                                    var ipEndpoint = SockAddr.FromSockAddrPtr(certInfo.KeyDesc.pIpPort);

                                    var cert = new SslCertificateInfo
                                    {
                                        IpEndpoint = ipEndpoint,
                                        AppId = certInfo.ParamDesc.AppId,
                                        DefaultCertCheckMode = certInfo.ParamDesc.DefaultCertCheckMode,
                                        DefaultFlags = certInfo.ParamDesc.DefaultFlags,
                                        DefaultRevocationFreshnessTime = certInfo.ParamDesc.DefaultRevocationFreshnessTime,
                                        DefaultRevocationUrlRetrievalTimeout = certInfo.ParamDesc.DefaultRevocationUrlRetrievalTimeout,
                                        DefaultSslCtlIdentifier = certInfo.ParamDesc.pDefaultSslCtlIdentifier,
                                        DefaultSslCtlStoreName = certInfo.ParamDesc.pDefaultSslCtlStoreName,
                                        SslCertStoreName = certInfo.ParamDesc.pSslCertStoreName,
                                        SslHash = new byte[certInfo.ParamDesc.SslHashLength]
                                    };
                                    // Makes a managed copy of the hash, because pSslHash points
                                    // into outputPtr, which is freed in the finally block.
                                    Marshal.Copy(certInfo.ParamDesc.pSslHash, cert.SslHash, 0, certInfo.ParamDesc.SslHashLength);

                                    // A record whose second call returns a status other than
                                    // NOERROR adds nothing, and the token still advances.
                                    ipCertificates.Add(ipEndpoint, cert);
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(outputPtr);
                            }
                        }
                        finally
                        {
                            Marshal.DestroyStructure(inputPtr, typeof(HTTP_SERVICE_CONFIG_SSL_QUERY));
                        }

                        // The next pass asks for the following record by index.
                        inputQuery.dwToken++;
                    }

                    if (retVal != ERROR_NO_MORE_ITEMS)
                        throw new Win32Exception((int)retVal);
                }
                finally
                {
                    Marshal.FreeHGlobal(inputPtr);
                }
            }

            return ipCertificates;
        }

        // https://msdn.microsoft.com/en-us/library/windows/desktop/cc307233(v=vs.85).aspx
        // The AppId can be used to identify all bindings that are created for a particular purpose.
        // For example, we can identify all certificates created for the same web server by using the AppId.
        // By default, a local service (for example, LocalService or NetworkService) uses the 12345678-db90-4b66-8b01-88f7af2e36bf AppId.
        public static Guid SelfHostDefaultAppId => Guid.Parse("12345678-db90-4b66-8b01-88f7af2e36bf");

        public static void AddSslCertificate(
            string ipAddress,
            int port,
            string store,
            Guid appid,
            byte[] hash)
        {
            AddRemoveSslCertificate(ipAddress, port, store, appid, hash, HttpSetServiceConfiguration);
        }

        /// <summary>
        /// The delete call receives the full set struct, but only its key identifies the binding to
        /// remove.
        /// </summary>
        public static void RemoveSslCertificate(
            string ipAddress,
            int port,
            string store,
            Guid appid,
            byte[] hash)
        {
            AddRemoveSslCertificate(ipAddress, port, store, appid, hash, HttpDeleteServiceConfiguration);
        }

        /// <summary>
        /// Builds the native SSL set from pinned managed buffers, calls the selected set or delete
        /// function, and throws any nonzero status only after the session has been terminated.
        /// </summary>
        private static void AddRemoveSslCertificate(
            string ipAddress,
            int port,
            string store,
            Guid appid,
            byte[] hash,
            Func<IntPtr, HTTP_SERVICE_CONFIG_ID, IntPtr, int, IntPtr, uint> funcAddOrRemove)
        {
            uint retVal = (uint)NOERROR;

            using (var httpApi = InitializeHttpApi())
            {
                HTTP_SERVICE_CONFIG_SSL_SET configSslSet = new HTTP_SERVICE_CONFIG_SSL_SET();

                HTTP_SERVICE_CONFIG_SSL_KEY sslKey = new HTTP_SERVICE_CONFIG_SSL_KEY();
                HTTP_SERVICE_CONFIG_SSL_PARAM sslParam = new HTTP_SERVICE_CONFIG_SSL_PARAM();

                // Serialize yields the native sockaddr bytes: 16 for an IPv4 address and 28 for
                // IPv6. IPAddress.Parse throws a FormatException for text that is not a valid
                // address.
                var saddr = new IPEndPoint(IPAddress.Parse(ipAddress), port).Serialize();
                var ip = new byte[saddr.Size];

                // Pinning stops the garbage collector from moving the two arrays while their
                // addresses are stored in the structs that the native call reads.
                var ipPinHandle = GCHandle.Alloc(ip, GCHandleType.Pinned);
                var hashPinHandle = GCHandle.Alloc(hash, GCHandleType.Pinned);
                try
                {
                    // SocketAddress exposes its bytes only through its indexer, so they are copied
                    // one at a time into the pinned array.
                    for (int i = 0; i < saddr.Size; ++i)
                        ip[i] = saddr[i];

                    // The key holds the address of the pinned array rather than a copy of it, so
                    // ipPinHandle must stay allocated until the native call returns.
                    sslKey.pIpPort = ipPinHandle.AddrOfPinnedObject();

                    sslParam.AppId = appid;
                    sslParam.DefaultCertCheckMode = 0;
                    sslParam.DefaultFlags = 0;
                    sslParam.DefaultRevocationFreshnessTime = 0;
                    sslParam.DefaultRevocationUrlRetrievalTimeout = 0;
                    // Zeroed check mode, flags and revocation values request the API defaults; the
                    // store name is marshalled as a native wide string.
                    sslParam.pSslCertStoreName = store;

                    // The native side reads exactly SslHashLength bytes from this pinned address.
                    sslParam.pSslHash = hashPinHandle.AddrOfPinnedObject();
                    sslParam.SslHashLength = hash.Length;

                    configSslSet.ParamDesc = sslParam;
                    configSslSet.KeyDesc = sslKey;
                    // Starts as Zero so that the finally block frees only memory that was actually
                    // allocated.
                    IntPtr pInputConfigInfo = IntPtr.Zero;
                    try
                    {
                        // Allocated with the COM task allocator, so it must be released with
                        // FreeCoTaskMem, as the finally block does.
                        pInputConfigInfo = Marshal.AllocCoTaskMem(
                            Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_SET)));
                        Marshal.StructureToPtr(configSslSet, pInputConfigInfo, false);

                        // The result is kept rather than thrown here, so the pinned handles are
                        // freed and the session is terminated before the check at the end of the
                        // method.
                        retVal = funcAddOrRemove(
                            IntPtr.Zero,
                            HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo,
                            pInputConfigInfo,
                            Marshal.SizeOf(configSslSet),
                            IntPtr.Zero);
                    }
                    finally
                    {
                        if (IntPtr.Zero != pInputConfigInfo)
                            Marshal.FreeCoTaskMem(pInputConfigInfo);
                    }
                }
                finally
                {
                    ipPinHandle.Free();
                    hashPinHandle.Free();
                }
            }

            // Runs after the using block, so HttpTerminate has already been called when the
            // Win32Exception is raised.
            if (HttpApi.NOERROR != (int)retVal)
                throw new Win32Exception(Convert.ToInt32(retVal));
        }

    }
}
