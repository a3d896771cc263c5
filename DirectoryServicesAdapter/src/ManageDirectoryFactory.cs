namespace DirectoryServicesAdapter
{
    /// <summary>
    /// Entry point that picks an implementation for a directory type.
    /// </summary>
    public static class ManageDirectoryFactory
    {
        public static IManageDirectory Create(DirectoryService directoryServices)
        {
            // The argument is ignored; every value yields the Active Directory implementation.
            return new ManageActiveDirectory(); // For now, only AD
        }
    }

    /// <summary>
    /// Only one value exists, matching the single implementation the factory returns.
    /// </summary>
    public enum DirectoryService
    {
        ActiveDirectory
    }
}
