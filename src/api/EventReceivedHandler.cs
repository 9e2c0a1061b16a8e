using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Delegate for pipe event handling.
  /// </summary>
  /// <param name="msg">The browser event.</param>
  /// <param name="answer">The answer which is send back to the main future.</param>
  /// <seealso cref="EventAnsweredHandler" />
  public delegate void EventReceivedHandler(IBrowserEvent msg, ref PipeAnswer answer);
}
