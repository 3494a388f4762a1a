/*
 * Makes the current Windows user the owner of a directory, returning true on success and false if
 * reading or writing its access control throws.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telmetra.Lib
{
	public class PrivilegeManager
	{
		public static bool CheckAndFixPermissions(string path)
		{
			try
			{
				using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
				{
					DirectorySecurity acl = Directory.GetAccessControl(path);

					acl.SetOwner(currentIdentity.User);
					
					Directory.SetAccessControl(path, acl);
					return true;
				}
			}
			catch (Exception)
			{ }
			return false;
		}
	}
}
