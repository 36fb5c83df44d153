/*
 * Wraps the HTTP Server API calls that add, delete and list URL reservations, where each
 * reservation pairs a URL prefix with an SDDL security descriptor. Each managed request struct is
 * copied into unmanaged memory and passed to httpapi.dll, and that memory is freed before the
 * method returns. A non-zero result code becomes a Win32Exception. An instance must exist before
 * these calls, since its constructor runs HttpInitialize, and disposing it runs the matching
 * HttpTerminate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dalnovik.SetupAssistant.Model.Steps.HttpServerReservation
{
    /// <summary>
    /// The URL reservations (URL ACLs) of HTTP.sys through the HTTP Server API, version 1.0. The
    /// API is initialized for configuration on construction and released on Dispose.
    /// </summary>
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa364510%28v=vs.85%29.aspx
    internal sealed class HttpApi : IDisposable
    {
        /// <summary>
        /// Public so callers can compare it with the NativeErrorCode of the Win32Exception that
        /// Check throws.
        /// </summary>
        public const uint ERROR_ALREADY_EXISTS = 183;
        private const uint ErrorInsufficientBuffer = 122;
        private const uint ErrorNoMoreItems = 259;
        /// <summary>
        /// Passed to both HttpInitialize and HttpTerminate, so the terminate call matches the
        /// initialize call.
        /// </summary>
        private const uint HttpInitializeConfig = 2;
        private const int HttpServiceConfigUrlAclInfo = 2;
        private const int HttpServiceConfigQueryNext = 2;

        public HttpApi()
        {
            Check(NativeMethods.HttpInitialize(new HttpApiVersion { Major = 1, Minor = 0 }, HttpInitializeConfig, IntPtr.Zero));
        }

        /// <summary>
        /// Reserves the URL for the accounts of the descriptor; an existing reservation throws a
        /// Win32Exception with ERROR_ALREADY_EXISTS.
        /// </summary>
        public void SetHttpNamespaceAcl(string url, SecurityDescriptor securityDescriptor)
        {
            // The descriptor's ToString output is the SDDL string that HTTP.sys stores for the
            // URL.
            var configuration = new HttpServiceConfigUrlAclSet
            {
                KeyDesc = new HttpServiceConfigUrlAclKey { UrlPrefix = url },
                ParamDesc = new HttpServiceConfigUrlAclParam { StringSecurityDescriptor = securityDescriptor.ToString() }
            };
            WithConfiguration(configuration, (buffer, size) => NativeMethods.HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, buffer, size, IntPtr.Zero));
        }

        public void RemoveHttpNamespaceAcl(string url)
        {
            // Deleting needs only the URL key; the parameter part stays null.
            var configuration = new HttpServiceConfigUrlAclSet { KeyDesc = new HttpServiceConfigUrlAclKey { UrlPrefix = url } };
            WithConfiguration(configuration, (buffer, size) => NativeMethods.HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, buffer, size, IntPtr.Zero));
        }

        /// <summary>
        /// All reservations by URL prefix (case ignored).
        /// </summary>
        public IDictionary<string, SecurityDescriptor> QueryHttpNamespaceAcls()
        {
            var acls = new Dictionary<string, SecurityDescriptor>(StringComparer.OrdinalIgnoreCase);
            // The token is the index of the record to return. Counting up from 0 walks every
            // reservation until the API reports ErrorNoMoreItems, which is the only way the loop
            // ends without an exception.
            for (uint token = 0; ; token++)
            {
                var query = new HttpServiceConfigUrlAclQuery { QueryDesc = HttpServiceConfigQueryNext, Token = token };
                var input = Marshal.AllocHGlobal(Marshal.SizeOf(query));
                var output = IntPtr.Zero;
                try
                {
                    Marshal.StructureToPtr(query, input, false);
                    int size;
                    // The first call passes no output buffer and only learns the needed size
                    // through size. ErrorInsufficientBuffer is the expected answer; any other
                    // non-zero code throws through Check.
                    var result = NativeMethods.HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, input, Marshal.SizeOf(query), IntPtr.Zero, 0, out size, IntPtr.Zero);
                    if (result == ErrorNoMoreItems)
                    {
                        return acls;
                    }

                    if (result != ErrorInsufficientBuffer)
                    {
                        Check(result);
                    }

                    output = Marshal.AllocHGlobal(size);
                    // The second call fills a buffer of exactly that size. The strings in the
                    // result point into this buffer, so PtrToStructure copies them into managed
                    // strings before the buffer is freed.
                    Check(NativeMethods.HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, input, Marshal.SizeOf(query), output, size, out size, IntPtr.Zero));
                    var reservation = (HttpServiceConfigUrlAclSet)Marshal.PtrToStructure(output, typeof(HttpServiceConfigUrlAclSet));
                    // Prefixes are compared ignoring case, so if a prefix comes back twice in
                    // different case, the later descriptor replaces the earlier one.
                    acls[reservation.KeyDesc.UrlPrefix] = SecurityDescriptor.Parse(reservation.ParamDesc.StringSecurityDescriptor);
                }
                finally
                {
                    // Both buffers are freed on every pass, including the pass that returns and
                    // any pass that throws.
                    Marshal.FreeHGlobal(input);
                    if (output != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(output);
                    }
                }
            }
        }

        public void Dispose()
        {
            // The result is not passed to Check, so Dispose does not throw when the terminate call
            // fails.
            NativeMethods.HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
        }

        private static void WithConfiguration(HttpServiceConfigUrlAclSet configuration, Func<IntPtr, int, uint> call)
        {
            var size = Marshal.SizeOf(configuration);
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(configuration, buffer, false);
                Check(call(buffer, size));
            }
            finally
            {
                // StructureToPtr allocated native copies of the LPWStr strings. DestroyStructure
                // frees them through the pointers held in the buffer, so it must run before the
                // buffer itself is freed.
                Marshal.DestroyStructure(buffer, typeof(HttpServiceConfigUrlAclSet));
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static void Check(uint result)
        {
            if (result != 0)
            {
                // The result code becomes NativeErrorCode, for example ERROR_ALREADY_EXISTS when a
                // URL is already reserved.
                throw new Win32Exception((int)result);
            }
        }

        private struct HttpApiVersion
        {
            public ushort Major;
            public ushort Minor;
        }

        /// <summary>
        /// LPWStr marshalling sends the string as a pointer to a UTF-16 string, the form the native
        /// key struct holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigUrlAclKey
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string UrlPrefix;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigUrlAclParam
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string StringSecurityDescriptor;
        }

        private struct HttpServiceConfigUrlAclSet
        {
            public HttpServiceConfigUrlAclKey KeyDesc;
            public HttpServiceConfigUrlAclParam ParamDesc;
        }

        /// <summary>
        /// Field order must match the native query struct: query type, key, then token. The key is
        /// left unset, since the next-record query selects by token.
        /// </summary>
        private struct HttpServiceConfigUrlAclQuery
        {
            public int QueryDesc;
            public HttpServiceConfigUrlAclKey KeyDesc;
            public uint Token;
        }

        private static class NativeMethods
        {
            [DllImport("httpapi.dll")]
            public static extern uint HttpInitialize(HttpApiVersion version, uint flags, IntPtr reserved);

            [DllImport("httpapi.dll")]
            public static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, int configId, IntPtr configInformation, int configInformationLength, IntPtr overlapped);

            [DllImport("httpapi.dll")]
            public static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, int configId, IntPtr configInformation, int configInformationLength, IntPtr overlapped);

            [DllImport("httpapi.dll")]
            public static extern uint HttpQueryServiceConfiguration(IntPtr serviceHandle, int queryId, IntPtr input, int inputLength, IntPtr output, int outputLength, out int returnLength, IntPtr overlapped);

            [DllImport("httpapi.dll")]
            public static extern uint HttpTerminate(uint flags, IntPtr reserved);
        }
    }
}
