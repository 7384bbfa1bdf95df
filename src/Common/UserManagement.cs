using System;
using System.DirectoryServices;

namespace MinoNex.Managed.Code.Common
{
    /// <summary>
    /// Static helpers over the local machine's WinNT directory provider. Each method opens its own
    /// directory entries and disposes them before it returns.
    /// </summary>
    internal class UserManagement
    {
        #region Public methods

        /// <summary>
        /// Determines if an account already exists.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="schemaClassName">The schema class name.</param>
        /// <returns>True if the account exists, false otherwise.</returns>
        public static bool AccountExists(string userName, string schemaClassName) {
            // Validate the parameters
            if (String.IsNullOrEmpty(userName)) {
                throw new ArgumentNullException(userName);
            }
            if (String.IsNullOrEmpty(schemaClassName)) {
                throw new ArgumentNullException(schemaClassName);
            }

            // These start as null so the finally block can skip any entry that was never created.
            DirectoryEntry entry = null;
            DirectoryEntry child = null;

            try {
                // Query the local machine for this user.
                entry = new DirectoryEntry(
                    String.Format("WinNT://{0},computer", Environment.MachineName) );
                // The lookup is limited to the schema class given, so a group and a user with the
                // same name are told apart.
                child = entry.Children.Find(userName, schemaClassName);

                // If the user exists, this value is not null.
                return (child != null);
            }
            catch (System.Runtime.InteropServices.COMException) {
                // Find throws for a name that the directory does not hold.
                return false;
            }
            finally {
                if (child != null) {
                    child.Dispose();
                }
                if (entry != null) {
                    entry.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates an account.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <param name="fullName">FUll name of account.</param>
        /// <param name="description">Description of account.</param>
        /// <param name="groupName">Group the account is added to.</param>
        public static void CreateAccount(string userName, string password,
            string fullName, string description, string groupName) {
            // Validate the parameters
            if (String.IsNullOrEmpty(userName)) {
                throw new ArgumentNullException(userName);
            }
            if (String.IsNullOrEmpty(password)) {
                throw new ArgumentNullException(password);
            }
            if (String.IsNullOrEmpty(groupName)) {
                throw new ArgumentNullException(groupName);
            }

            DirectoryEntry host = null;
            DirectoryEntry user = null;
            DirectoryEntry group = null;

            // The flags value 66112 is 0x10240, which is 0x200 (normal account), 0x40 (password
            // can't change) and 0x10000 (password never expires).
            try {
                // Get a reference to the current machine
                host = new DirectoryEntry(
                    String.Format("WinNT://{0},computer", Environment.MachineName) );

                // Add the account
                user = host.Children.Add(userName, "user");
                // Normal account, password can't change, password never expires
                user.Properties["userFlags"].Add(66112);
                if (!String.IsNullOrEmpty(fullName)) {
                    user.Properties["fullname"].Add(fullName);
                }
                if (!String.IsNullOrEmpty(description)) {
                    user.Properties["description"].Add(description);
                }
                // The password is set before CommitChanges so the account is created with it
                // already in place. Password policy checks apply at creation time.
                user.Invoke("SetPassword", new object[] {password});
                // The account has to exist in the directory before it can be added to a group, so
                // it is committed first.
                user.CommitChanges();

                // Add this account to the group
                group = host.Children.Find(groupName, "group");
                // The group is given the new account's WinNT path, not its bare name.
                group.Invoke("Add", new object[] {user.Path});
            }
            finally {
                // Entries are disposed in the reverse order of their creation, and this also runs
                // when a step throws.
                if (group != null) {
                    group.Dispose();
                }
                if (user != null) {
                    user.Dispose();
                }
                if (host != null) {
                    host.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets the profile path of an existing local user account and saves the change right away.
        /// </summary>
        public static void SetProfilePath(string userName, string profilePath)
        {
            // Validate the parameters
            if (String.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException(userName);
            }
            if (String.IsNullOrEmpty(profilePath))
            {
                throw new ArgumentNullException(profilePath);
            }

            DirectoryEntry host = null;
            DirectoryEntry user = null;

            try
            {
                host = new DirectoryEntry(
                    String.Format("WinNT://{0},computer", Environment.MachineName));

                user = host.Children.Find(userName, "user");
                // Assigning Value replaces any profile path already stored, where Add would append
                // to it.
                user.Properties["profile"].Value = profilePath;
                user.CommitChanges();

            }
            finally
            {
                if (user != null)
                {
                    user.Dispose();
                }
                if (host != null)
                {
                    host.Dispose();
                }
            }
        }

        #endregion
    }
}
