namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Gets notified when the pipes of a browser process are shut down.
  /// </summary>
  public interface IPipeListener {
    /// <summary>
    /// processId names the browser process whose pipes closed, and comment carries a free-text
    /// reason.
    /// </summary>
    void OnPipesShutdown(int processId, string comment);
  }
}
