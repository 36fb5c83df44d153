/*
 * Types for talking to the Background Intelligent Transfer Service: job enums, progress structs
 * laid out for native marshalling, and the COM file interface whose GetProgress fills
 * FileProgress.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalnovik.Net.Bits
{
	public enum BitsAuthenticationScheme
	{
		Basic = 1,
		Digest = 2,
		Ntlm = 3,
		Negotiate = 4,
		Passport = 5
	}

	public enum BitsAuthenticationTarget
	{
		Server = 1,
		Proxy = 2
	}

	public enum BitsErrorContext
	{
		None,
		Unknown,
		GeneralQueueManager,
		QueueManagerNotification,
		LocalFile,
		RemoteFile,
		General
	}

	public struct BitsJobFilePair
	{
		public string RemoteFile;
		public string LocalFile;
	}

	/// <summary>
	/// Values are powers of two so notifications combine with bitwise OR; JobTransferred | JobError
	/// is 3.
	/// </summary>
	[Flags]
	public enum BitsJobNotificationType : uint
	{
		JobTransferred = 1,
		JobError = 2,
		JobDisable = 4,
		JobModification = 8
	}

	public enum BitsJobPriority
	{
		Foreground,
		High,
		Normal,
		Low
	}

	/// <summary>
	/// Sequential layout with 8-byte packing keeps the two 64-bit byte counters aligned ahead of
	/// the two 32-bit file counts.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	public struct BitsJobProgress
	{
		[MarshalAs(UnmanagedType.U8)]
		public ulong BytesTotal;

		[MarshalAs(UnmanagedType.U8)]
		public ulong BytesTransferred;

		[MarshalAs(UnmanagedType.U4)]
		public uint FilesTotal;

		[MarshalAs(UnmanagedType.U4)]
		public uint FilesTransferred;
	}

	public enum BitsJobProxyUsage
	{
		Preconfig,
		NoProxy,
		Override
	}

	public enum BitsJobState
	{
		Queued,
		Connecting,
		Transferring,
		Suspended,
		Error,
		TransientError,
		Transferred,
		Acknowledged,
		Cancelled
	}

	public enum BitsJobType
	{
		Download,
		Upload,
		UploadAndReply
	}

	public enum BitsVersions
	{
		None,
		Version10Or12,
		Version15,
		Version20
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct FileProgress
	{
		public ulong BytesTotal;
		public ulong BytesTransferred;
		/// <summary>
		/// Four-byte field read as a flag: nonzero means the file has finished transferring.
		/// </summary>
		public int Completed;
	}

	[ComImport]
	[Guid("01B7BD23-FB88-4A77-8490-5891D3E4653A")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IBackgroundCopyFile
	{
		/// <summary>
		/// Methods are declared in native vtable order; reordering or inserting members here would
		/// send calls to the wrong slot.
		/// </summary>
		void GetRemoteName([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
		void GetLocalName([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
		void GetProgress(out FileProgress fileProgress);
	}
}
