/*
 * Registers the VPN core executable as a Windows service through the advapi32 service control
 * manager calls declared here. Install opens the manager, creates the service with the command
 * line from ImagePath, and closes the handles in a finally block. A zero handle from either call
 * becomes a VpnError with code SERVICE_INSTALL_FAILED.
 */
using System;
using System.Runtime.InteropServices;
namespace Engineering.PersonalVpn{static class NativeServiceInstaller{[DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr OpenSCManager(string machine,string database,uint access);
[DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr CreateService(IntPtr manager,string name,string display,uint access,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password);
/// <summary>
/// ImagePath quotes both paths so spaces survive, e.g. core C:\a b\core.exe and config C:\c.toml
/// give "C:\a b\core.exe" -c "C:\c.toml" followed by the fixed flags. The service handle starts at
/// zero, so finally closes it only if it was created, and always closes the manager.
/// </summary>
[DllImport("advapi32.dll")]static extern bool CloseServiceHandle(IntPtr handle);internal static string ImagePath(string core,string config){return "\""+core+"\" -c \""+config+"\" -r 127.0.0.1:15891 --bind-device false";}internal static void Install(string core,string config){var scm=OpenSCManager(null,null,2U);if(scm==IntPtr.Zero)throw new VpnError("SERVICE_INSTALL_FAILED",null);var service=IntPtr.Zero;try{service=CreateService(scm,PrivilegedTunnel.Service,"工程协同个人 VPN",983551U,16U,3U,1U,ImagePath(core,config),null,IntPtr.Zero,null,null,null);if(service==IntPtr.Zero)throw new VpnError("SERVICE_INSTALL_FAILED",null);}finally{if(service!=IntPtr.Zero)CloseServiceHandle(service);CloseServiceHandle(scm);}}}}
