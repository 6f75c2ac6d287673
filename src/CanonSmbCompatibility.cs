namespace PrinterSetup
{
    /// <summary>The compatibility models' check, run before anything on the PC changes.</summary>
    static class CanonSmbCompatibility
    {
        /// <summary>
        /// Reads the one-touch list and the SMB form the registration will use and checks every value
        /// against it without saving, so a model whose form differs stops here. The password is
        /// checked when it is saved.
        /// </summary>
        public static void Prepare(CanonAddressBook.Client client, string name, string host, string share, string user)
        {
            CanonAddressBook.Register(client, name, host, share, user, null, delegate { }, true);
        }
    }
}
