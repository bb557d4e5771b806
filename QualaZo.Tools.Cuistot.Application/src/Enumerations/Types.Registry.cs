namespace QualaZo.Tools.Cuistot.Application.Enumerations
{
    /// <summary>Specifies a registry hive.</summary>
    public enum Hive : int
    {
        /// <summary>Classes root hive (HKEY_CLASSES_ROOT)</summary>
        ClassesRoot,
        /// <summary>Current user hive (HKEY_CURRENT_USER)</summary>
        CurrentUser,
        /// <summary>Local computer hive (HKEY_LOCAL_MACHINE)</summary>
        LocalMachine,
        /// <summary>User's config hive (HKEY_USERS)</summary>
        Users,
        /// <summary>Performance data hive (HKEY_PERFORMANCE_DATA)</summary>
		PerformanceData,
        /// <summary>Configuration data hive (HKEY_CURRENT_CONFIG)</summary>
		CurrentConfig
    }

    /// <summary>Specifies how data is stored in a value of the registry.</summary>
    public enum ValueKind : int
    {
        /// <summary>Not retrieved from the registry.</summary>
        None = -1,
        /// <summary>Unknown type value.</summary>
        Unknown = 0,
        /// <summary>Null-terminated '\0' string value.</summary>
        String = 1, // REG_SZ
        /// <summary>Null-terminated '\0' string value with embeded environment variables to be expanded. Expansion is usually done with <see cref="System.Environment.ExpandEnvironmentVariables"/>.</summary>
        ExpandString = 2, // REG_EXPAND_SZ
        /// <summary>Binary value (array of bytes)</summary>
        Binary = 3, // REG_BINARY
        /// <summary>32-bit number</summary>
        DWord = 4,  // REG_DWORD 
        /// <summary>List of null-terminated '\0' string values</summary>
        MultiString = 7, // REG_MULTI_SZ
        /// <summary>64-bit number</summary>
        QWord = 11  // REG_QWORD 
    }
}
