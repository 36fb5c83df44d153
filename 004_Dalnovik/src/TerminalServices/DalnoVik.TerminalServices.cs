using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Dalnovik.Diagnostics;

namespace Dalnovik.TerminalServices
{
	/// <summary>
	/// Provides methods for interacting with Remote Desktop Services (former Terminal Services).
	/// </summary>
	public class TerminalServer
	{
		#region TerminalServer Methods
		/// <summary>
		/// Gets the identifier for the console session.
		/// </summary>
		/// <returns>The session id.</returns>
		public static int GetConsoleSessionId()
		{
			// Returns the session attached to the physical console. When no session is attached
			// the API returns 0xFFFFFFFF, which reads here as -1.
			return NativeMethods.WTSGetActiveConsoleSessionId();
		}

		///<summary>
		///Retrieves the primary access token of the logged-on user in the specified session.
		///To call this function successfully, the calling application must be running within
		///the context of the LocalSystem account and have the SE_TCB_NAME privilege.
		///</summary>
		///<param name="sessionId">specifies the Terminal Server session id</param>
		///<returns>a handle to the user account</returns>
		public static IntPtr GetSessionToken(int sessionId)
		{
			// The caller owns the returned token handle and must close it; this method never
			// closes it.
			Tracer.LogEntrance();

			var handle = IntPtr.Zero;
			var retVal = NativeMethods.WTSQueryUserToken(sessionId, out handle);
			// Zero means failure. The error is read right away because the import uses
			// SetLastError, which captures it at the call.
			if (retVal == 0)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			if (Tracer.Enabled)
				Tracer.Log("User Token is '{0}'", handle.ToString());
			Tracer.LogExit();

			return handle;
		}

		/// <summary>
		/// Gets a list of all Terminal Server (or later Remote Desktop Services) sessions on the current computer.
		/// </summary>
		/// <returns>A list of sessions.</returns>
		public static List<TerminalServerSession> GetSessions()
		{
			// A null server name makes WTSOpenServer return a handle for the local computer.
			return GetSessions(null);
		}

		/// <summary>
		/// Gets a list of all Terminal Server (or later Remote Desktop Services) sessions on the specified computer.
		/// </summary>
		/// <param name="serverName">Name of computer to retrieve sessions for.</param>
		/// <returns>A list of sessions.</returns>
		public static List<TerminalServerSession> GetSessions(string serverName)
		{
			Tracer.LogEntrance();

			var server = IntPtr.Zero;
			var terminalServerSessions = new List<TerminalServerSession>();

			try
			{
				//Open server
				server = NativeMethods.WTSOpenServer(serverName);
				if (Tracer.Enabled)
					Tracer.Log("Server is opened, handle is '{0}'", server.ToString());

				//Get all sessions
				var pSessionInfo = IntPtr.Zero;
				var structCount = 0;
				// The reserved argument must be 0 and the version must be 1.
				bool retVal = NativeMethods.WTSEnumerateSessions(
					server, 0, 1, ref pSessionInfo, out structCount) != 0;
				if (retVal == false)
				{
					if (Tracer.Enabled)
						Tracer.Log("Failed to enumerate the sessions, error code is '{0}'.", Marshal.GetLastWin32Error());
					// Nothing has been allocated at this point, so throwing skips WTSFreeMemory,
					// and the finally block still closes the server handle.
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				// The native result is a contiguous array, so the stride between entries is the
				// marshalled struct size. For example, with a 24-byte struct, entry 2 starts 48
				// bytes past pSessionInfo.
				var dataSize = Marshal.SizeOf(typeof(NativeMethods.WtsSessionInfo));
				var currentSession = pSessionInfo;



				// Always true at this point, because a false result has already thrown.
				if (retVal == true)
				{
					if (Tracer.Enabled)
						Tracer.Log("Total number of sessions is '{0}'.", structCount);

					for (int i = 0; i < structCount; i++)
					{
						var wtsSessionInfo =
							(NativeMethods.WtsSessionInfo)Marshal.PtrToStructure(
								currentSession, typeof(NativeMethods.WtsSessionInfo));
						// Arithmetic goes through Int64 so the pointer advances correctly in both
						// 32-bit and 64-bit processes.
						currentSession = new IntPtr(currentSession.ToInt64() + dataSize);

						var session = new TerminalServerSession { SessionId = (int)wtsSessionInfo.SessionId };
						if (Tracer.Enabled)
							Tracer.Log("Session ID is '{0}'.", session.SessionId.ToString());

						session.State = wtsSessionInfo.State;
						if (Tracer.Enabled)
							Tracer.Log("Session State is '{0}'", session.State.ToString());

						// PtrToStructure has already copied the station name into a managed
						// string, so it stays valid after WTSFreeMemory releases the native
						// buffer.
						session.WindowsStationName = wtsSessionInfo.pWinStationName;
						if (Tracer.Enabled)
							Tracer.Log("Windows station name is '{0}'", session.WindowsStationName);

						terminalServerSessions.Add(session);
					}
					// A single call releases the whole array. It must come after the loop, because
					// every entry is read from this buffer.
					NativeMethods.WTSFreeMemory(pSessionInfo);
				}
			}
			finally
			{
				//Close server
				NativeMethods.WTSCloseServer(server);
			}
			Tracer.LogExit();
			return terminalServerSessions;
		}
		#endregion

		#region Native Methods
		/// <summary>
		/// PtrToStructure reads WtsSessionInfo by layout, and structs marshal sequentially by
		/// default. Its fields must therefore stay in the WTS_SESSION_INFO order and width.
		/// </summary>
		private static class NativeMethods
		{
			/// <summary>
			/// Closes an open handle to a Remote Desktop Session Host (RD Session Host) server.
			/// </summary>
			/// <param name="hServer">A handle to the RD Session Host server. Specify a handle opened by the WTSOpenServer function.</param>
			[DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern void WTSCloseServer(IntPtr hServer);

			/// <summary>
			/// Retrieves an array of structures that contain information about active and disconnected sessions on an RD Session Host server.
			/// </summary>
			/// <param name="hServer">A handle to the RD Session Host server. Specify a handle opened by the WTSOpenServer function.</param>
			/// <param name="reserved">This parameter is reserved. Set to zero.</param>
			/// <param name="version">The version of the enumeration request. Must be 1.</param>
			/// <param name="ppSessionInfo">A pointer to an array of WTS_SESSION_INFO structures that represent the retrieved sessions. To free the returned buffer, call the WTSFreeMemory function.</param>
			/// <param name="pCount">A pointer to a variable that receives the number of WTS_SESSION_INFO structures returned in the ppSessionInfo parameter.</param>
			[DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int WTSEnumerateSessions(
				IntPtr hServer,
				[MarshalAs(UnmanagedType.U4)] Int32 reserved,
				[MarshalAs(UnmanagedType.U4)] Int32 version,
				ref IntPtr ppSessionInfo,
				[MarshalAs(UnmanagedType.U4)] out Int32 pCount);

			/// <summary>
			/// Frees memory allocated by a Remote Desktop Services function.
			/// </summary>
			/// <param name="pMemory">A pointer to the memory to free. Specifies a pointer obtained by calling a Remote Desktop Services function.</param>
			[DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern void WTSFreeMemory(
				IntPtr pMemory);

			/// <summary>
			/// Gets the Remote Desktop Services session identifier of the console session.
			/// </summary>
			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int WTSGetActiveConsoleSessionId();

			/// <summary>
			/// Opens a handle to the specified RD Session Host server.
			/// If the specified server is the local computer, this method will not actually open the server, but will still return a handle that can be used by other RD Session Host APIs
			/// </summary>
			/// <param name="pServerName">A pointer to the name of an RD Session Host server. Specify a computer name or an IP address. Specify NULL to return a handle for the local computer, and specify SERVERNAME_CURRENT for current RD Session Host server.</param>
			/// <returns>The function returns a handle that identifies the RD Session Host server.</returns>
			/// <remarks>You must call WTSCloseServer to close the handle after you finish with it.</remarks>
			[DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern IntPtr WTSOpenServer(
				[MarshalAs(UnmanagedType.LPWStr)]
				String pServerName);

			/// <summary>
			/// The WTSQueryUserToken function returns the primary access token of the logged-on user in the specified session.
			/// To call this function successfully, the calling application must be running within the context of the LocalSystem account and have the SE_TCB_NAME privilege.
			/// </summary>
			/// <param name="SessionId">specifies the Terminal Server session id</param>
			/// <param name="phToken">receives a handle to the user account</param>
			/// <returns>Nonzero indicates success. Zero indicates failure. To get extended error information, call GetLastError.</returns>
			[DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int WTSQueryUserToken([MarshalAs(UnmanagedType.U4)] int SessionId, out IntPtr phToken);


			#region Nested type: WtsSessionInfo
			/// <summary>
			/// maps to WTS_SESSION_INFO 
			/// WTS_SESSION_INFO structure that contains information about a client session on an RD Session Host server.
			/// </summary>
			public struct WtsSessionInfo
			{
				/// <summary>
				/// Sequential Session ID  unique ID for the session will be durable within the serverwhile it exists. There is currently no guarantee that a Session ID will be reused after becoming unused, but this could occur.
				/// </summary>
				[MarshalAs(UnmanagedType.U4)]
				public readonly UInt32 SessionId;
				///The WinStation name of session.
				[MarshalAs(UnmanagedType.LPTStr)]
				public readonly string pWinStationName;
				///Refer to the WTS_CONNECTSTATE_CLASS enumeration for a list of possible values.
				public readonly ConnectionState State;
			}

			#endregion
		}
		#endregion


	}
}
