namespace InstallDBHelper
{
    /// <summary>
    /// REGSAM defines the securable access rights for registry keys. 
    /// </summary>
    public enum RegSAM
    {
        /// <summary>
        /// Access-mask bits, combined with bitwise OR; the Read, Write and AllAccess values already
        /// include the standard rights in the high word.
        /// </summary>
        QueryValue = 0x0001,
        SetValue = 0x0002,
        CreateSubKey = 0x0004,
        EnumerateSubKeys = 0x0008,
        Notify = 0x0010,
        CreateLink = 0x0020,
        /// <summary>
        ///  On 64-bit operating systems, the 32-bit application uses the WOW6432 key
        /// </summary>
        WOW6432Key = 0x0200,
        /// <summary>
        /// the 32-bit or 64-bit application uses registry key 
        /// </summary>
        WOW6464Key = 0x0100,
        /// <summary>
        /// The WOW64_32KEY and WOW64_64KEY flags select the desired registry key view (32-bit or 64-bit) for the
        /// underlying call to CreateKeyEx. See MSDN http://msdn.microsoft.com/en-us/library/ms724284%28VS.85%29.aspx
        /// </summary>
        WOW64Res = WOW6432Key | WOW6464Key,
        /// <summary>
        /// Read and Execute share the same value, so Enum.ToString may give either name.
        /// </summary>
        Read = 0x00020019,
        Write = 0x00020006,
        Execute = 0x00020019,
        AllAccess = 0x000f003f
    };
}
