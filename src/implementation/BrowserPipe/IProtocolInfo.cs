namespace com.sap.nw.nwbc.browser_com.implementation.BrowserPipe {
  /// <summary>
  /// There is no access modifier, so this is internal to the assembly. Both versions are read-only
  /// ints and compare numerically.
  /// </summary>
  interface IProtocolInfo {
    /// <summary>
    /// Current version of this ITS transaction dll.
    /// </summary>
    /// <remarks>
    /// Not every new browser version is guaranteed to increase this value. But for every changed version,
    /// where PipeProductVersion is not the same as the last installed client, the browser component will 
    /// force an update even if it is considered as a downgrade.
    /// </remarks>
    int PipeProtocolVersion { get; }
    /// <summary>
    /// Product / Technical Version of the computer where the Browsers are installed.
    /// </summary>
    int PipeProductVersion { get; }
  }
}
