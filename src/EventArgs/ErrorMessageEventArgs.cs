/*
 * Event data carrying one error message, which starts empty rather than null.
 */
using System;

namespace BriveRa.EventArgs;
public class ErrorMessageEventArgs : System.EventArgs
{
    public string Message { get; internal set; } = string.Empty;
}
