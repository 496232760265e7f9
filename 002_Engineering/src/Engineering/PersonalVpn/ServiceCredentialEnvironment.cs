/*
 * Stores a service credential in the EngineeringPersonalVPN service's registry Environment value
 * and removes it again. Before writing, it restricts that service key to SYSTEM and
 * Administrators.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
namespace Engineering.PersonalVpn { internal static class ServiceCredentialEnvironment {
 /// <summary>
 /// The credential must decode from Base64 to exactly 32 bytes, and invalid Base64 makes Convert
 /// throw FormatException. Inherited rules are dropped rather than copied, so only LocalSystem
 /// (S-1-5-18) and Administrators (S-1-5-32-544) keep full control before the value is written.
 /// </summary>
 internal static void Write(string credential) { if (Convert.FromBase64String(credential).Length != 32) throw new VpnError("CREDENTIAL_INVALID"); using (RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EngineeringPersonalVPN",RegistryKeyPermissionCheck.ReadWriteSubTree,RegistryRights.FullControl)) { if (key==null) throw new VpnError("SERVICE_NOT_INSTALLED"); RegistrySecurity security=new RegistrySecurity(); security.SetAccessRuleProtection(true,false); foreach (string sid in new[]{"S-1-5-18","S-1-5-32-544"}) security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sid),RegistryRights.FullControl,InheritanceFlags.ContainerInherit,PropagationFlags.None,AccessControlType.Allow)); key.SetAccessControl(security); key.SetValue("Environment",new[]{"ET_CREDENTIAL="+credential},RegistryValueKind.MultiString); } }
 /// <summary>
 /// A missing key or missing value is ignored, so clearing twice does no harm.
 /// </summary>
 internal static void Clear() { using (RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EngineeringPersonalVPN",true)) if (key!=null) key.DeleteValue("Environment",false); }
}}
