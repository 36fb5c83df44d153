using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;
using System.ComponentModel;
using System.DirectoryServices;
using Microsoft.Win32;
using Dalnovik.Diagnostics;

namespace Dalnovik.UserProfiles
{
	/// <summary>
	/// Encapsulates the user registry hive for a specified user, making it available through the <see cref="HkeyCurrentUserKey"/> property.
	/// </summary>
	public class Profile
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Profile"/> class using the currently logged on user.
		/// </summary>
		public Profile()
			: this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Profile"/> class, using the specified <paramref name="userAccount"/>.
		/// </summary>
		/// <param name="userAccount">The user account.</param>
		public Profile(WindowsIdentity userAccount)
		{
			// A null account means the current identity supplies the token, name and SID.
			Tracer.LogEntrance(userAccount);
			_userAccount = userAccount;
			Tracer.LogExit();
		}
		#endregion

		private readonly WindowsIdentity _userAccount;

		private RegistryKey _hkcuRegistryKey;

		#region Properties

		/// <summary>
		/// Gets the native handle of the HKCU registry hive.
		/// </summary>
		public IntPtr HkeyCurrentUserHandle
		{
			get
			{
				// The handle is nonzero only between a successful Load and Unload.
				if (_hProfile != IntPtr.Zero)
					return _hProfile;
				else
					throw new Win32Exception(6,
									"The user profile must be loaded before the user Registry key can be accessed.");
			}
		}

		private IntPtr _hProfile = IntPtr.Zero;

		/// <summary>
		/// Gets the <see cref="Microsoft.Win32.RegistryKey"/> root key of the loaded profile.
		/// </summary>
		public RegistryKey HkeyCurrentUserKey
		{
			get
			{
				// The key is created once and cached, so every call returns the same instance
				// until the profile is unloaded.
				if (_hProfile != IntPtr.Zero)
					return _hkcuRegistryKey ?? (_hkcuRegistryKey = RegistryKey.FromHandle(new Microsoft.Win32.SafeHandles.SafeRegistryHandle(_hProfile, false)));
				else
					throw new Win32Exception(6, "The user profile must be loaded before the user Registry key can be accessed.");
			}
		}

		/// <summary>
		/// Gets the path to the user profile.
		/// </summary>
		public string PathToProfile
		{
			get
			{
				Tracer.LogEntrance();

				// The size is in characters. The call updates it to the length it needed or wrote.
				var nSize = 260;
				var profileDirectory = new StringBuilder(nSize);

				var error = NativeMethods.GetUserProfileDirectory(GetUserToken(), profileDirectory, ref nSize);
				// For this API a nonzero result means success.
				if (error != 0)
				{
					if (Tracer.Enabled)
						Tracer.Log("User profile path retrieved, path is '{0}'.", profileDirectory.ToString());
				}
				else
				{
					var lastError = Marshal.GetLastWin32Error();
					if (Tracer.Enabled)
						Tracer.Log("Could not retrieve the user profile path, error code is '{0}'.", lastError);

					throw new Win32Exception(lastError);
				}

				Tracer.LogExit();

				return profileDirectory.ToString();
			}
		}

		/// <summary>
		/// Gets the number of profile references for this user the computer is currently holding.
		/// If the computer where the current user account is not currently logged on to this computer, this property always has the value zero.
		/// </summary>
		public int NumberOfProfileReferences
		{
			get
			{
				Tracer.LogEntrance();
				int count;

				// ProfileList subkeys are named by the user's SID string.
				var regKeyString = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + GetUserIdentity().User.Value;
				RegistryKey profileRegKey = Registry.LocalMachine.OpenSubKey(regKeyString);
				if (profileRegKey != null)
				{
					if (Tracer.Enabled)
						Tracer.Log("The Registry key '{0}' has been loaded.", regKeyString);

					// The value returns 0 when RefCount is absent. The int cast expects a DWORD
					// value.
					count = (int)profileRegKey.GetValue("RefCount", 0);
				}
				else
				{
					if (Tracer.Enabled)
						Tracer.Log("The user has never logged in to this computer, count is therefore zero.");
					count = 0;
				}

				Tracer.LogExit();
				return count;
			}
		}

		/// <summary>
		/// Gets the type of profile.
		/// </summary>
		public ProfileTypes ProfileType
		{
			get
			{
				Tracer.LogEntrance();
				ProfileTypes profileType;

				WindowsImpersonationContext impersonation = null;
				try
				{
					// Impersonate if the user account is supplied.
					if (_userAccount != null)
					{
						if (Tracer.Enabled)
							Tracer.Log("Impersonating the user to retreive the profile type.");

						// GetProfileType reports on the calling thread's user, so the given
						// account is impersonated for the call and reverted in finally, even on
						// failure.
						impersonation = _userAccount.Impersonate();
					}

					var result = NativeMethods.GetProfileType(out profileType);
					if (result == 0)
					{
						var lastError = Marshal.GetLastWin32Error();

						if (Tracer.Enabled)
							Tracer.Log("An error occurred when retrieving the profile type, error code is '{0}'", lastError);

						throw new Win32Exception(lastError);
					}

					if (Tracer.Enabled)
						Tracer.Log("The type of profile is '{0}'", profileType.ToString());
				}

				finally
				{
					if (impersonation != null)
					{
						impersonation.Undo();

						if (Tracer.Enabled)
							Tracer.Log("Impersonification revoked.");
					}
				}

				Tracer.LogExit();

				return profileType;
			}
		}
		#endregion

		#region Destructor
		/// <summary>
		/// Releases unmanaged resources and performs other cleanup operations before the <see cref="Profile"/> is reclaimed by garbage collection.
		/// </summary>
		~Profile()
		{
			// Any exception is swallowed, because an exception thrown from a finalizer terminates
			// the process.
			try
			{
				if (_hProfile != IntPtr.Zero)
				{
					// The cached key is closed before the hive behind it is unloaded.
					if (_hkcuRegistryKey != null)
						_hkcuRegistryKey.Close();

					Unload();
				}
			}
			catch
			{
				// Intended
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Loads the user profile. In the Registry this will load the HKEY_USERS\xxxxx-xxxxx-xxxxx-xxxxx to HKEY_CURRENT_USER.
		/// </summary>
		public void Load()
		{
			Tracer.LogEntrance();

			var profileInfo = new NativeMethods.ProfileInfo();

			// LoadUserProfile requires dwSize to hold the marshalled size of PROFILEINFO.
			profileInfo.dwSize = Marshal.SizeOf(profileInfo);
			profileInfo.lpUserName = GetShortUserName();

			if (Tracer.Enabled)
				Tracer.Log("User name to load profile for is '{0}'", profileInfo.lpUserName);

			// Only an exact Roaming value sets a profile path. Combined flag values and local
			// profiles leave lpProfilePath null.
			if (ProfileType == ProfileTypes.Roaming)
			{
				if (Tracer.Enabled)
					Tracer.Log("This is a roaming profile.");

				profileInfo.lpProfilePath = GetUserRoamingProfilePath();

				if (Tracer.Enabled)
					Tracer.Log("The path to the profile is '{0}'", profileInfo.lpProfilePath);
			}

			var result = NativeMethods.LoadUserProfile(GetUserToken(), ref profileInfo);
			if (Tracer.Enabled)
				Tracer.Log("Return code from LoadUserProfile is '{0}'", result);

			// The parameterless Win32Exception takes its code from the last Win32 error that the
			// call captured.
			if (result == 0)
			{
				//Returns 0 on error
				throw new Win32Exception();
			}

			if (Tracer.Enabled)
				Tracer.Log("User Profile loaded.");

			// hProfile is readonly in managed code, but LoadUserProfile writes it through the ref
			// argument.
			_hProfile = profileInfo.hProfile;

			if (Tracer.Enabled)
				Tracer.Log("Handle for the user is '{0}'", _hProfile);

			Tracer.LogExit();
		}

		/// <summary>
		/// Unloads the user profile. In the Registry this will unload the HKEY_USERS\xxxxx-xxxxx-xxxxx to HKEY_CURRENT_USER.
		/// </summary>
		public void Unload()
		{
			Tracer.LogEntrance();

			if (_hProfile != IntPtr.Zero)
			{
				if (_hkcuRegistryKey != null)
				{
					_hkcuRegistryKey.Close();
					_hkcuRegistryKey = null;
				}

				var result = NativeMethods.UnloadUserProfile(GetUserToken(), _hProfile);
				if (result == 0)
				{
					var lastError = Marshal.GetLastWin32Error();

					if (Tracer.Enabled)
						Tracer.Log("An error occurred when unloading the user profile, error code is '{0}'.", lastError);

					throw new Win32Exception(lastError);
				}

			}
			else
			{
				if (Tracer.Enabled)
					Tracer.Log("The Profile is not loaded so no unload action will take place.");
			}

			// Reached only after a successful unload or when nothing was loaded. A failed unload
			// throws first and leaves the handle set, so the finalizer attempts it again.
			_hProfile = IntPtr.Zero;

			Tracer.LogExit();
		}
		#endregion

		#region Utility methods
		/// <summary>
		/// Gets the user token.
		/// </summary>
		/// <returns></returns>
		private IntPtr GetUserToken()
		{
			Tracer.LogEntrance();
			// WindowsIdentity.GetCurrent reflects any impersonation active on the calling thread.
			var token = _userAccount == null ? WindowsIdentity.GetCurrent().Token : _userAccount.Token;

			if (Tracer.Enabled)
				Tracer.Log("User token is '{0}'.", token.ToString());

			Tracer.LogExit();
			return token;
		}

		/// <summary>
		/// Gets the identity of the user.
		/// </summary>
		private WindowsIdentity GetUserIdentity()
		{
			Tracer.LogEntrance();
			var identity = _userAccount ?? WindowsIdentity.GetCurrent();

			Tracer.LogExit();
			return identity;
		}

		/// <summary>
		/// Gets the roaming profile path.
		/// </summary>
		/// <returns></returns>
		private string GetUserRoamingProfilePath()
		{
			Tracer.LogEntrance();

			// Retrieve LDAP path to user object and append it to "LDAP://"
			var size = 512;
			var path = new StringBuilder(size);

			bool error;
			WindowsImpersonationContext impersonation = null;
			// Impersonating makes GetUserNameEx return the distinguished name of the given account
			// instead of that of the caller.
			if (_userAccount != null)
			{
				impersonation = _userAccount.Impersonate();
			}

			try
			{
				error = NativeMethods.GetUserNameEx(NativeMethods.ExtendedNameFormat.NameFullyQualifiedDN, path, ref size) != 0;
			}
			finally
			{
				if (impersonation != null)
				{
					impersonation.Undo();
					// Cleared so the second impersonation block below starts from a null context.
					impersonation = null;
				}
			}

			if (error == false)
			{
				var lastError = Marshal.GetLastWin32Error();

				if (Tracer.Enabled)
					Tracer.Log("An error occurred when retrieving the LDAP path to the user object in AD, error code is {0}.", lastError);

				throw new Win32Exception(lastError);
			}

			var userObjectPath = path.ToString();

			if (Tracer.Enabled)
				Tracer.Log("Path to user object is '{0}'.", userObjectPath);

			if (userObjectPath.ToUpper().StartsWith("LDAP://") == false)
			{
				if (Tracer.Enabled)
					Tracer.Log("Adding LDAP:// to path");
				userObjectPath = "LDAP://" + userObjectPath;
			}

			if (_userAccount != null)
			{
				impersonation = _userAccount.Impersonate();
			}

			string profilePath;
			try
			{
				// Get the profile property
				var user = new DirectoryEntry(userObjectPath);
				// An account with no profilePath value throws here instead of returning null.
				profilePath = user.Properties["profilePath"][0].ToString();
			}
			finally
			{
				if (impersonation != null)
				{
					impersonation.Undo();
				}
			}

			Tracer.LogExit();

			return profilePath;
		}

		/// <summary>
		/// Gets the short version of the user name removing any prefix (domain name etc.)
		/// </summary>
		/// <returns></returns>
		private string GetShortUserName()
		{
			Tracer.LogEntrance();
			var userName = GetUserIdentity().Name;

			if (Tracer.Enabled)
				Tracer.Log("User name with prefix is '{0}'.", userName);

			//Remove Prefix (Domain Name, Machine Name)
			userName = userName.Substring(userName.IndexOf('\\') + 1);

			if (Tracer.Enabled)
				Tracer.Log("User name without prefix is '{0}'.", userName);

			Tracer.LogExit();
			return userName;
		}
		#endregion

		#region Native Methods
		private static class NativeMethods
		{
			/// <summary>
			/// ProfileInfo is passed by ref and marshalled sequentially, so its fields must stay in
			/// PROFILEINFO order.
			/// </summary>
			[DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int GetProfileType([MarshalAs(UnmanagedType.U4)] out ProfileTypes pdwFlags);
			[DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern Int32 GetUserProfileDirectory(IntPtr hToken, StringBuilder lpProfileDir, ref Int32 intlpcchSize);

			[DllImport("Userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int LoadUserProfile(IntPtr hToken, ref ProfileInfo profileInfo);
			[DllImport("Userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern Int32 UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

			[DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern int GetUserNameEx(ExtendedNameFormat extendedNameFormat, StringBuilder lpNameBuffer, ref int lpnSize);

			/// <summary>
			/// Provides extended name formats for use with <see cref="GetUserNameEx"/>.
			/// </summary>
			public enum ExtendedNameFormat
			{
				/// <summary>
				/// Unknown name type.
				/// </summary>
				NameUnknown = 0,
				/// <summary>
				/// Fully qualified distinguished name.
				/// </summary>
				NameFullyQualifiedDN = 1,
				/// <summary>
				/// "Security Account Manager" (SAM) Account Name.
				/// </summary>
				NameSamCompatible = 2,
				/// <summary>
				/// Display name.
				/// </summary>
				NameDisplay = 3,
				/// <summary>
				/// GUID string that the IDsGetObject function returns (for example, {4fa050f0-f561-11cf-bdd9-dd96e6e400d}).
				/// </summary>
				NameUniqueId = 6,
				/// <summary>
				/// Complete canonical name.
				/// </summary>
				NameCanonical = 7,
				/// <summary>
				/// User principal name (for example, someone@example.com).
				/// </summary>
				NameUserPrincipal = 8,
				/// <summary>
				/// Same as <see cref="NameCanonical"/> except that rightmost "/" is replaced by "\n".
				/// </summary>
				NameCanonicalEx = 9,
				/// <summary>
				/// Generalized service principal name.
				/// </summary>
				NameServicePrincipal = 10,
				/// <summary>
				/// DNS domain name.
				/// </summary>
				NameDnsDomain = 12
			}
			/// <summary>
			/// Struct that contains profiles requested by <see cref="LoadUserProfile"/> function. 
			/// </summary>
			public struct ProfileInfo
			{
				public int dwSize; // DWORD

				public readonly int dwFlags; // DWORD. One or moreflags that control LoadUserProfile. 
				[MarshalAs(UnmanagedType.LPTStr)]
				public string lpUserName; // LPTSTR

				[MarshalAs(UnmanagedType.LPTStr)]
				public string lpProfilePath; // LPTSTR
				[MarshalAs(UnmanagedType.LPTStr)]
				public readonly string lpDefaultPath; // LPTSTR

				[MarshalAs(UnmanagedType.LPTStr)]
				public readonly string lpServerName; // LPTSTR

				[MarshalAs(UnmanagedType.LPTStr)]
				public readonly string lpPolicyPath; // LPTSTR

				/// <summary>
				/// Output only: this field is filled by LoadUserProfile and later passed to
				/// UnloadUserProfile.
				/// </summary>
				public readonly IntPtr hProfile; // HANDLE
			} // PROFILEINFO, *LPPROFILEINFO;
		}
		#endregion

		/// <summary>
		/// The types of user profile.
		/// </summary>
		[Flags]
		public enum ProfileTypes : uint
		{
			/// <summary>
			/// A local profile.
			/// </summary>
			Local = 0u,
			/// <summary>
			/// A temporary profile.
			/// </summary>
			Temporary = 1u,
			/// <summary>
			/// A roaming profile.
			/// </summary>
			Roaming = 2u,
			/// <summary>
			/// A mandatory profile.
			/// </summary>
			Mandatory = 4u
		}
	}
}
