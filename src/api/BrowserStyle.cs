namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Specifies the different browser styles.
  /// </summary>
  public enum BrowserStyle {
    /// <summary>
    /// Default sets no bits. InProcess (0x03) equals NewProcess | TryReUseProcess, so a single-bit
    /// test cannot single it out; compare whole values.
    /// </summary>
    Default = 0x00,
    /// <summary>
    ///   Flag for using a new process for each new browser.
    /// </summary>
    NewProcess = 0x01,
    /// <summary>
    ///   Flag for trying to re use the same process.
    /// </summary>
    TryReUseProcess = 0x02,
    /// <summary>
    ///   Flag for using the internal MSHTML engine to create a internal browser.
    /// </summary>
    InProcess = 0x03
  }
}
