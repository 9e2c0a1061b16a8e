namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Specifies whether a property is read or written.
  /// </summary>
  public enum PropertyMode {
    /// <summary>
    /// Get is 0, so a default PropertyMode value means Get.
    /// </summary>
    Get = 0,
    Set = 1
  }
}
