namespace InstallDBHelper
{
    /// <summary>
    /// Registry hives by their Windows handle values, which equal those of RegistryHive.
    /// </summary>
    public enum RegHive
    {
        HKEY_LOCAL_MACHINE = unchecked((int)0x80000002)
    };
}
