using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Interface for IE event wrapper class.
  /// </summary>
  public interface IBrowserEvent {
    /// <summary>
    ///   Evaluate name of event.
    /// </summary>
    /// <returns>Event name.</returns>
    string GetEventName();

    /// <summary>
    ///   Identifier assigned by the main process.
    /// </summary>
    string BrowserID { get; set; }

    /// <summary>
    ///   Evaluate response data.
    /// </summary>
    /// <param name="value">Reference to HRESULT.T value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetHR(out HRESULT.T value);

    /// <summary>
    ///   Evaluate response data.
    /// </summary>
    /// <param name="value">Reference to ErrorDescription value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetErrorDescription(out string value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to string value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out string value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to integer value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out int value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to integer value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out long value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to unsigned integer value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out uint value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to boolean value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out bool value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to double value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out double value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to pointer value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out IntPtr value);

    /// <summary>
    ///   Evaluate parameter data.
    /// </summary>
    /// <param name="strParamName">Name of the parameter.</param>
    /// <param name="value">Reference to object value type, if available.</param>
    /// <returns>True if successfully retrieved; false otherwise.</returns>
    bool GetValue(string strParamName, out object value);

    /// <summary>
    ///   Parameter iterator.
    /// </summary>
    Dictionary<string, string>.Enumerator GetParamEnumerator();
  }
}
