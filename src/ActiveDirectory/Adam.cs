/*
 * Adds a Windows account to an LDAP group during installation. It resolves the account to its SID
 * and appends a "<SID=...>" reference to the group's member attribute. Every failure reaches the
 * caller as an InstallException whose message names the stage that failed.
 */
using System;
using System.ServiceProcess;
using System.DirectoryServices;
using System.Security.Principal;

namespace MinoNex.Managed.Code.ActiveDirectory
{
	class Adam
	{
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
		internal static void AddMember(string groupDn, string accountName, string hostName, string ldapPort)
		{
            try
            {
                NTAccount account = new NTAccount(accountName);
                // Translate throws if the name cannot be mapped to a SID, and the outer handler
                // reports that as a DN failure.
                IdentityReference sid = account.Translate(typeof(SecurityIdentifier));
                string accountNameDn = string.Format("<SID={0}>", sid.Value);

                DirectoryEntry entry = null;
                
                try
                {
                    entry = new DirectoryEntry("LDAP://" + hostName + ":" + ldapPort + "/" + groupDn);
                    entry.Properties["member"].Add(accountNameDn);
                    // The new member value is written to the directory only when CommitChanges
                    // runs.
                    entry.CommitChanges();
                }
                catch (Exception e)
                {
                    throw new System.Configuration.Install.InstallException("Adding member entry failed: " + e.Message);
                }
                finally
                {
                    if (entry != null)
                    {
                        entry.Dispose();
                    }
                }
            }
            catch (System.Configuration.Install.InstallException)
            {
                // The inner wrapper is rethrown unchanged, so it is not wrapped again with the
                // account-name message below.
                throw;
            }
            catch (Exception ex)
            {
                throw new System.Configuration.Install.InstallException("Creating account name DN failed: " + ex.Message);
            }
		}
	}
}
