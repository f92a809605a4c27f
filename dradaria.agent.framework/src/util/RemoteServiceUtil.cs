/*
 * Static helpers that check and control a Windows service on the local machine or on a named
 * remote machine. Starting the service and reading its status go through a fresh ServiceController
 * on each call. Reading and changing the start type go through P/Invoke to QueryServiceConfigW and
 * ChangeServiceConfigW in advapi32, using that controller's ServiceHandle. Win32 failures are
 * raised as Win32Exception with the last error code.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.util
{
	public class RemoteServiceUtil
	{
		#region DLL Calls for Enabling and Disabling a Service

		/// <summary>
		/// Mirrors the native QUERY_SERVICE_CONFIGW layout field for field in sequential order, so
		/// PtrToStructure can read the buffer. The string fields are native wide-string pointers
		/// that marshalling copies into managed strings.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct QUERY_SERVICE_CONFIG
		{
			[MarshalAs(UnmanagedType.U4)]
			internal ServiceType dwServiceType;
			[MarshalAs(UnmanagedType.U4)]
			internal ServiceStartMode dwStartType;
			internal Int32 dwErrorControl;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string lpBinaryPathName;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string lpLoadOrderGroup;
			internal Int32 dwTagId;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string lpDependencies;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string lpServiceStartName;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal string lpDisplayName;
		}

		/// <summary>
		/// Passed for a numeric field that ChangeServiceConfig should leave as it is.
		/// </summary>
		const uint SERVICE_NO_CHANGE = 0xffffffff;
		const uint SERVICE_QUERY_CONFIG = 0x00000001;
		const uint SERVICE_CHANGE_CONFIG = 0x00000002;
		const uint SERVICE_QUERY_STATUS = 0x00000004;
		const uint SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
		const uint SERVICE_START = 0x00000010;
		const uint SERVICE_STOP = 0x00000020;
		const uint SERVICE_PAUSE_CONTINUE = 0x00000040;
		const uint SERVICE_INTERROGATE = 0x00000080;
		const uint SERVICE_USER_DEFINED_CONTROL = 0x00000100;
		const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
		const uint SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL);
		const uint SERVICE_DISABLED = 0x00000004;
		const uint SERVICE_AUTO_START = 0x00000002;
		/// <summary>
		/// The error QueryServiceConfig reports when the buffer is too small; the size query relies
		/// on it.
		/// </summary>
		const uint ERROR_INSUFFICIENT_BUFFER = 122;

		/// <summary>
		/// The native API leaves unchanged any string parameter passed as null.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
		static extern bool ChangeServiceConfig(
			SafeHandle hService,
			[MarshalAs(UnmanagedType.U4)]
			ServiceType dwServiceType,
			[MarshalAs(UnmanagedType.U4)]
			ServiceStartMode dwStartType,
			uint dwErrorControl,
			[In][MarshalAs(UnmanagedType.LPWStr)]
			string lpBinaryPathName,
			[In][MarshalAs(UnmanagedType.LPWStr)]
			string lpLoadOrderGroup,
			Int32 lpdwTagId,
			[In][MarshalAs(UnmanagedType.LPWStr)]
			string lpDependencies,
			[In][MarshalAs(UnmanagedType.LPWStr)]
			string lpServiceStartName,
			[In][MarshalAs(UnmanagedType.LPWStr)]
			string lpPassWord,
			[In][MarshalAs(UnmanagedType.LPWStr)]
			string lpDisplayName);

		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]

		static extern bool QueryServiceConfig(
			SafeHandle hService,
			IntPtr lpServiceConfig,
			Int32 cbBufSize,
			out Int32 pcbBytesNeeded);



		#endregion


		/// <summary>
		/// Starts the service only from the Stopped state; any other state, pending ones included,
		/// gets no Start call. When waitForStop is true, the method then blocks until Running, and
		/// WaitForStatus throws a TimeoutException once the timeout passes.
		/// </summary>
		public static void StartService(string serviceName, string remoteDevice, bool waitForStop, TimeSpan timeout)
		{
			ServiceController controller = new ServiceController(serviceName, remoteDevice);

			if (controller.Status == ServiceControllerStatus.Stopped)
			{
				controller.Start();
			}

			if (waitForStop)
				controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
		}

		public static bool IsRunning(string serviceName, string remoteDevice)
		{
			ServiceController controller = new ServiceController(serviceName, remoteDevice);
			// Pending states such as StartPending count as not running.
			return controller.Status == ServiceControllerStatus.Running;
		}

		public static bool IsDisabled(string serviceName, string remoteDevice)
		{
			ServiceController controller = new ServiceController(serviceName, remoteDevice);
			return ServiceStartMode.Disabled == GetServiceStartMode(controller);			
		}

		/// <summary>
		/// Automatic
		/// </summary>
		public static void EnableService(string serviceName, string remoteDevice)
		{
			// Changes only the start type; a stopped service is not started.
			ServiceController controller = new ServiceController(serviceName, remoteDevice);
			SetServiceStartupMode(controller, ServiceStartMode.Automatic);
		}

		/// <summary>
		/// Disabled
		/// </summary>
		public static void DisableService(string serviceName, string remoteDevice)
		{
			// Changes only the start type; a running service is not stopped.
			ServiceController controller = new ServiceController(serviceName, remoteDevice);
			SetServiceStartupMode(controller, ServiceStartMode.Disabled);
		}

		public static ServiceStartMode QueryServiceStartMode(string serviceName, string remoteDevice)
		{
			ServiceController controller = new ServiceController(serviceName, remoteDevice);
			return GetServiceStartMode(controller);
		}

		public static bool QueryServiceExists(string serviceName, string remoteDevice)
		{
			ServiceController controller = new ServiceController(serviceName, remoteDevice);
			// Existence is tested by reading Status, which throws InvalidOperationException for an
			// unknown service; when the read succeeds the method returns true.
			ServiceControllerStatus status = controller.Status;
			return true;
		}

		/// <summary>
		/// Uses the two-call pattern. The first call passes no buffer to learn the required size,
		/// and the second call fills a buffer of exactly that size.
		/// </summary>
		internal static ServiceStartMode GetServiceStartMode(ServiceController controller)
		{
			if (controller == null)
			{
				throw new ArgumentNullException("controller parameter null");
			}

			bool success;
			int bytesNeeded = 0;

			success = QueryServiceConfig(controller.ServiceHandle, IntPtr.Zero, 0, out bytesNeeded);
			// Read straight after the call, before any other call can overwrite the thread's last
			// error. Any error other than an insufficient buffer ends in the else branch.
			int errorCode = Marshal.GetLastWin32Error();
			if (errorCode == ERROR_INSUFFICIENT_BUFFER)
			{
				IntPtr ptrInfo = IntPtr.Zero;
				try
				{
					// The unmanaged buffer is freed in finally, whether the second call succeeds,
					// fails or PtrToStructure throws.
					ptrInfo = Marshal.AllocCoTaskMem(bytesNeeded);
					success = QueryServiceConfig(controller.ServiceHandle, ptrInfo, bytesNeeded, out bytesNeeded);
					if (success)
					{
						// The strings are copied into managed memory here, so the structure stays
						// valid after the buffer is freed.
						QUERY_SERVICE_CONFIG config = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(ptrInfo, typeof(QUERY_SERVICE_CONFIG));
						return config.dwStartType;
					}
					else
					{
						errorCode = Marshal.GetLastWin32Error();
						throw new Win32Exception(errorCode, "QueryServiceConfig failed");
					}
				}
				finally
				{
					Marshal.FreeCoTaskMem(ptrInfo);
				}
			}
			else
			{
				throw new Win32Exception(errorCode, "QueryServiceConfig failed");
			}
		}

		/// <summary>
		/// Changes only the start type. The service type is passed as SERVICE_NO_CHANGE, so every
		/// service given to this method keeps its existing type.
		/// </summary>
		internal static void SetServiceStartupMode(ServiceController controller, ServiceStartMode mode)
		{
			if (controller == null)
			{
				throw new ArgumentNullException("controller parameter null");
			}

			bool success;

			// Error control also uses the no-change value. A tag of 0 is passed as a null pointer,
			// so no tag is requested. The null strings keep the path, group, dependencies,
			// account, password and display name as they are.
			success = ChangeServiceConfig(controller.ServiceHandle,
										  unchecked((ServiceType)RemoteServiceUtil.SERVICE_NO_CHANGE),
										  mode,
										  RemoteServiceUtil.SERVICE_NO_CHANGE,
										  null,
										  null,
										  0,
										  null,
										  null,
										  null,
										  null);
			if (success == false)
			{
				// Any failure, for example a handle without change-config access, surfaces as the
				// last Win32 error.
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}
}
