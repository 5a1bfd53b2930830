/*
 * Delegate types for reporting an exception or a reply status, each paired with a caller name.
 */
using System;
using RFID.Notifications;
using RFID.RFIDEngineeringReader;
using RFID.Reader;

namespace AsyncRFIDReader
{
    public delegate void SetValueExceptionHandler(System.Exception ex, String callerName);
    public delegate void SetValueReplyHandler(RFIDStatus status, String callerName);
}
