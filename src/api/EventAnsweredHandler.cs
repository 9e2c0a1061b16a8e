using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Delegate for received browser aktion answers.
  /// </summary>
  /// <param name="msg">Browser event.</param>
  /// <param name="encodedParamMap">Parameter map which wher send with the answer.</param>
  /// <seealso cref="EventReceivedHandler" />
  public delegate void EventAnsweredHandler(IBrowserEvent msg, ref EncodedParameterMap encodedParamMap);
}
