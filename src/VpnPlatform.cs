/*
 * Wraps the Windows Service Control Manager and folder security for per-user tunnel services. A
 * user's SID is hashed into a ten-character tag that names both the tunnel and its folder under
 * the common application data root. Service maps a tunnel name to its service name and rejects
 * anything outside that pattern. InstallManual creates or rewrites the service, then
 * ConfigureOwner grants that SID start and stop rights, so Start, Stop, IsRunning and IsManual
 * work for that user later. Native failures surface through Check as Win32Exception.
 */
using System;
using System.Linq;

namespace LordeLio;

public static class VpnPlatform
{
	/// <summary>
	/// Closes service manager and service handles with CloseServiceHandle on dispose; a zero or -1
	/// value from an open call marks failure and shows as IsInvalid.
	/// </summary>
	private sealed class ServiceHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
	{
		private ServiceHandle() : base(true) { }
		protected override bool ReleaseHandle() => CloseServiceHandle(handle);
	}

	[System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern ServiceHandle OpenSCManagerW(string? machine, string? database, uint access);
	[System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern ServiceHandle OpenServiceW(ServiceHandle manager, string name, uint access);
	[System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern ServiceHandle CreateServiceW(ServiceHandle manager, string name, string display, uint access,
		uint type, uint start, uint error, string path, string? group, nint tag, string? dependencies, string? account, string? password);
	[System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern bool ChangeServiceConfig2W(ServiceHandle service, int level, ref uint value);
	[System.Runtime.InteropServices.DllImport("advapi32", SetLastError = true)]
	private static extern bool CloseServiceHandle(nint handle);
	[System.Runtime.InteropServices.DllImport("advapi32", SetLastError = true)]
	private static extern bool StartServiceW(ServiceHandle service, uint count, nint args);
	[System.Runtime.InteropServices.DllImport("advapi32", SetLastError = true)]
	private static extern bool ControlService(ServiceHandle service, uint control, out Status status);
	[System.Runtime.InteropServices.DllImport("advapi32", SetLastError = true)]
	private static extern bool QueryServiceStatusEx(ServiceHandle service, int level, out Status status, int size, out int needed);
	[System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern bool QueryServiceConfigW(ServiceHandle service, nint buffer, uint size, out uint needed);
	[System.Runtime.InteropServices.DllImport("advapi32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern bool ChangeServiceConfigW(ServiceHandle service, uint type,
		uint start, uint error, string? path, string? group, nint tag, string? dependencies,
		string? account, string? password, string? display);
	[System.Runtime.InteropServices.DllImport("advapi32", SetLastError = true)]
	private static extern bool QueryServiceObjectSecurity(ServiceHandle service, uint information, byte[]? data, uint size, out uint needed);
	[System.Runtime.InteropServices.DllImport("advapi32", SetLastError = true)]
	private static extern bool SetServiceObjectSecurity(ServiceHandle service, uint information, byte[] data);
	[System.Runtime.InteropServices.DllImport("iphlpapi")]
	private static extern uint GetBestInterfaceEx(byte[] address, out uint index);
	public static string OwnerSid => System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;

	public static string Tag(string sid)
	{
		var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sid));
		// Convert.ToHexString yields upper-case hex, so the tag is ten characters of [0-9A-F],
		// exactly what Service's pattern expects.
		return System.Convert.ToHexString(bytes)[..10];
	}

	/// <summary>
	/// For example, variant 2 gives "TorvaroWarp", then the ten-character tag, then "2", 22
	/// characters in all.
	/// </summary>
	public static string Name(string sid, int variant) => "TorvaroWarp" + Tag(sid) + variant;
	public static string Root => System.IO.Path.Combine(
		System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "LordeLioVpn");
	public static string UserRoot(string sid) => System.IO.Path.Combine(Root, Tag(sid));
	public static string Service(string name)
	{
		// Only variants 0 to 2 pass; any other name throws before it can reach the service
		// manager.
		if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"\ATorvaroWarp[0-9A-F]{10}[0-2]\z"))
			throw new System.IO.InvalidDataException("Неизвестный туннель Torvaro.");
		return "AmneziaWGTunnel$" + name;
	}

	public static void RejectLinks(string path)
	{
		// Walks from the path up through every ancestor and throws if any existing one is a
		// reparse point such as a symlink or junction.
		for (var item = new System.IO.DirectoryInfo(path); item is not null; item = item.Parent)
			if (item.Exists && item.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
				throw new System.IO.IOException("Папка VPN не должна быть ссылкой.");
	}

	public static void SecureDirectory(string path, string sid, bool userWrites)
	{
		RejectLinks(path);
		var info = new System.IO.DirectoryInfo(path);
		var security = new System.Security.AccessControl.DirectorySecurity();
		// Disables inheritance and drops inherited rules, so the rules added below make up the
		// directory's whole DACL.
		security.SetAccessRuleProtection(true, false);
		if (userWrites)
			security.SetOwner(new System.Security.Principal.SecurityIdentifier(sid));
		if (!userWrites)
		{
			var administrators = new System.Security.Principal.SecurityIdentifier(
				System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
			// For an admin-only folder that already exists, the current owner must be
			// Administrators or SYSTEM; otherwise it throws before changing anything.
			if (info.Exists)
			{
				var owner = info.GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
				if (!owner!.Equals(administrators) &&
					!owner.Equals(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null)))
					throw new System.IO.IOException("Папка VPN принадлежит другому владельцу.");
			}
			security.SetOwner(administrators);
		}
		var inheritance = System.Security.AccessControl.InheritanceFlags.ContainerInherit |
			System.Security.AccessControl.InheritanceFlags.ObjectInherit;
		foreach (var authority in new[] {
			new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
			new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null)
		})
			security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
				authority, System.Security.AccessControl.FileSystemRights.FullControl,
				inheritance, System.Security.AccessControl.PropagationFlags.None,
				System.Security.AccessControl.AccessControlType.Allow));
		// The user gets full control when userWrites is set, otherwise only read and execute;
		// every rule is inherited by subfolders and files.
		security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
			new System.Security.Principal.SecurityIdentifier(sid),
			userWrites
				? System.Security.AccessControl.FileSystemRights.FullControl
				: System.Security.AccessControl.FileSystemRights.Read | System.Security.AccessControl.FileSystemRights.ExecuteFile,
			inheritance, System.Security.AccessControl.PropagationFlags.None,
			System.Security.AccessControl.AccessControlType.Allow));
		// A new folder is created with this security in one step; an existing one has its ACL
		// replaced.
		if (!info.Exists)
			info.Create(security);
		else
			info.SetAccessControl(security);
	}

	public static async System.Threading.Tasks.Task<string> RunAsync(string executable, string[] arguments,
		string? input, System.Threading.CancellationToken cancellation)
	{
		var info = new System.Diagnostics.ProcessStartInfo(executable) {
			UseShellExecute = false, CreateNoWindow = true,
			RedirectStandardOutput = true, RedirectStandardError = true,
			RedirectStandardInput = input is not null
		};
		foreach (var argument in arguments)
			info.ArgumentList.Add(argument);
		using var process = System.Diagnostics.Process.Start(info)
			?? throw new System.IO.IOException("Не удалось запустить компонент VPN.");
		System.Threading.Tasks.Task<string> output;
		System.Threading.Tasks.Task<string> error;
		try
		{
			// Both output streams start draining before input is written and before waiting for
			// exit, so a child that fills a pipe cannot block.
			output = process.StandardOutput.ReadToEndAsync(cancellation);
			error = process.StandardError.ReadToEndAsync(cancellation);
			if (input is not null)
			{
				await process.StandardInput.WriteAsync(input.AsMemory(), cancellation);
				process.StandardInput.Close();
			}
			await process.WaitForExitAsync(cancellation);
			// Standard error is drained but not returned; a nonzero exit code throws, and only
			// standard output is the result.
			await error;
			if (process.ExitCode != 0)
				throw new System.IO.IOException("Компонент VPN завершился с кодом " + process.ExitCode + ".");
			return await output;
		}
		catch
		{
			// On any failure, including cancellation, a still-running child is killed before the
			// exception is rethrown.
			if (!process.HasExited) process.Kill();
			throw;
		}
	}

	public static bool IsRunning(string name)
	{
		// Failure to open either the manager or the service reads as not running.
		using var manager = OpenSCManagerW(null, null, 0x1);
		if (manager.IsInvalid) return false;
		using var service = OpenServiceW(manager, Service(name), 0x4);
		if (service.IsInvalid) return false;
		// Level 0 fills a SERVICE_STATUS_PROCESS; state 4 is SERVICE_RUNNING.
		return QueryServiceStatusEx(service, 0, out Status status, System.Runtime.InteropServices.Marshal.SizeOf<Status>(), out _)
			&& status.State == 0x4;
	}

	public static bool Exists(string name)
	{
		using var manager = OpenSCManagerW(null, null, 0x1);
		if (manager.IsInvalid) return false;
		using var service = OpenServiceW(manager, Service(name), 0x4);
		// Any failure to open the service, whether it is missing or access is denied, reports
		// false.
		return !service.IsInvalid;
	}

	public static bool IsManual(string name)
	{
		using var manager = OpenSCManagerW(null, null, 0x1);
		if (manager.IsInvalid) return false;
		using var service = OpenServiceW(manager, Service(name), 0x1);
		if (service.IsInvalid) return false;
		// The first call with no buffer only reports the size needed; sizes of 0 or over 64 KB are
		// treated as not manual.
		QueryServiceConfigW(service, System.IntPtr.Zero, 0, out uint needed);
		if (needed == 0 || needed > 65536) return false;
		var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)needed);
		try
		{
			// In QUERY_SERVICE_CONFIG the start type follows the 4-byte service type, so offset 4
			// is read; 3 is SERVICE_DEMAND_START.
			return QueryServiceConfigW(service, buffer, needed, out _) &&
				System.Runtime.InteropServices.Marshal.ReadInt32(buffer, 4) == 3;
		}
		finally
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
		}
	}

	public static void Start(string name)
	{
		using var manager = OpenSCManagerW(null, null, 0x1);
		Check(!manager.IsInvalid);
		using var service = OpenServiceW(manager, Service(name), 0x14);
		Check(!service.IsInvalid);
		// Error 1056 (service already running) counts as success; any other failure throws through
		// Check.
		if (!StartServiceW(service, 0, System.IntPtr.Zero) &&
			System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 1056)
			Check(false);
	}

	public static void Stop(string name)
	{
		using var manager = OpenSCManagerW(null, null, 0x1);
		if (manager.IsInvalid) return;
		using var service = OpenServiceW(manager, Service(name), 0x24);
		if (service.IsInvalid) return;
		// Sends the stop control up to 30 times, 100 ms apart, about three seconds, while the
		// service returns 0x425 (cannot accept controls yet); 0x426 means it is not running and
		// ends quietly.
		for (var attempt = 0; attempt < 30; attempt++)
		{
			if (ControlService(service, 0x1, out _)) return;
			var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
			if (error == 0x426) return;
			if (error != 0x425) Check(false);
			System.Threading.Thread.Sleep(100);
		}
		throw new System.IO.IOException("VPN-служба ещё запускается. Повторите отключение через несколько секунд.");
	}

	public static void ConfigureOwner(string name, string sid)
	{
		using var manager = OpenSCManagerW(null, null, 0x1);
		Check(!manager.IsInvalid);
		// Change-config, read-control and write-DAC rights are needed for the start-type change
		// and the DACL rewrite below.
		using var service = OpenServiceW(manager, Service(name), 0x60002);
		Check(!service.IsInvalid);
		// 0xffffffff is SERVICE_NO_CHANGE, so only the start type is set, to 3 (demand start).
		Check(ChangeServiceConfigW(service, 0xffffffff, 0x3, 0xffffffff, null, null, System.IntPtr.Zero, null, null, null, null));
		// The first call only reports the size of the DACL (information 4); the second reads it
		// into a buffer of that size.
		QueryServiceObjectSecurity(service, 0x4, null, 0, out uint size);
		var data = new byte[size];
		Check(QueryServiceObjectSecurity(service, 0x4, data, size, out _));
		var security = new System.Security.AccessControl.RawSecurityDescriptor(data, 0);
		// Appends an allow entry for the user's SID at the end of the DACL with mask 0x20035: read
		// control plus query config, query status, start and stop.
		security.DiscretionaryAcl.InsertAce(security.DiscretionaryAcl.Count,
			new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None,
				System.Security.AccessControl.AceQualifier.AccessAllowed, 0x20035,
				new System.Security.Principal.SecurityIdentifier(sid), false, null));
		data = new byte[security.BinaryLength];
		security.GetBinaryForm(data, 0);
		Check(SetServiceObjectSecurity(service, 0x4, data));
	}

	public static void InstallManual(string name, string executable, string config, string sid)
	{
		using var manager = OpenSCManagerW(null, null, 0x3);
		Check(!manager.IsInvalid);
		using var service = OpenServiceW(manager, Service(name), 0xf01ff);
		var path = "\"" + executable + "\" /tunnelservice \"" + config + "\"";
		if (service.IsInvalid)
		{
			// Only 0x424 (service does not exist) leads to creation; any other open failure
			// throws.
			if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 0x424) Check(false);
			using var created = CreateServiceW(manager, Service(name), "Torvaro VPN: " + name,
				0xf01ff, 0x10, 0x3, 0x1, path, null, System.IntPtr.Zero, "Nsi\0TcpIp\0\0", null, null);
			Check(!created.IsInvalid);
			uint delayed = 1;
			// Level 5 sets the service SID info, and 1 selects an unrestricted service SID.
			Check(ChangeServiceConfig2W(created, 5, ref delayed));
		}
		else
			Check(ChangeServiceConfigW(service, 0x10, 0x3, 0x1, path, null, System.IntPtr.Zero,
				"Nsi\0TcpIp\0\0", "LocalSystem", null, "Torvaro VPN: " + name));
		ConfigureOwner(name, sid);
	}

	public static bool RouteUsesTunnel(string name, string address)
	{
		var adapter = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
			.FirstOrDefault(n => n.Name == name && n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
		// Only an adapter with this exact name that is up, and an IPv4 destination, can give true.
		if (adapter is null || !System.Net.IPAddress.TryParse(address, out var destination) ||
			destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
			return false;
		// Builds a 16-byte sockaddr_in: family 2 (AF_INET) in the first two bytes, port left zero,
		// and the four address bytes from offset 4.
		var native = new byte[16];
		System.BitConverter.GetBytes((ushort)2).CopyTo(native, 0);
		destination.GetAddressBytes().CopyTo(native, 4);
		// True only when Windows' best interface for the destination is this adapter's IPv4
		// interface index.
		return GetBestInterfaceEx(native, out uint index) == 0 &&
			index == adapter.GetIPProperties().GetIPv4Properties()?.Index;
	}

	private static void Check(bool ok)
	{
		// Must run straight after the failing native call so the captured last error still belongs
		// to it.
		if (!ok) throw new System.ComponentModel.Win32Exception(
			System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Windows не смогла настроить VPN.");
	}

	/// <summary>
	/// Mirrors the nine 32-bit fields of SERVICE_STATUS_PROCESS in order, so its marshalled size is
	/// the buffer size passed to QueryServiceStatusEx.
	/// </summary>
	private struct Status
	{
		public uint Type, State, Controls, Win32Exit, ServiceExit, CheckPoint, WaitHint, Pid, Flags;
	}
}

public sealed record VpnIdentity(string PrivateKey, string PeerKey, string Address4, string Address6);
