/*
 * A command-line example that creates a USB connection (1, "SN-0001", ICP), adds a
 * console-printing listener for each of the four event kinds, and connects. It then sends every
 * argument, makes one synchronous "STATUS?" query into a 64-byte buffer with a 1000 timeout, and
 * prints the last error and both EventManager flags. A held sheet-length error is broadcast only
 * when its flag is set, and then the bundle's text for key 1011 is printed. A failed create
 * returns 1 before any listener is added; the using block disposes the connection before either
 * return.
 */
using System;
using System.Text;
using AlraLio.XdsIII;

namespace AlraLio.XdsIII.Example
{
    /// <summary>
    /// Connects over USB, sends each message given on the command line and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Null data becomes an empty string rather than reaching WriteLine; bytes are decoded as
        /// ASCII, one character per byte.
        /// </summary>
        private static string Text(byte[] byData)
        {
            return byData == null ? "" : Encoding.ASCII.GetString(byData);
        }

        public static int Main(string[] args)
        {
            using (InstrumentConnection connection = new InstrumentConnection())
            {
                if (!connection.CreateXdsUSBConnection(1, "SN-0001", EProtocol.PROTOCOL_ICP))
                {
                    Console.WriteLine("CreateXdsUSBConnection failed");
                    return 1;
                }
                connection.AddErrorListener(e => Console.WriteLine("error     id {0}: {1} [{2}]", e.Id, e.Description, e.Data));
                connection.AddMessageReceivedListener(e => Console.WriteLine("message   id {0}: {1}", e.Id, Text(e.Data)));
                connection.AddFrameworkListener(e => Console.WriteLine("framework id {0}: {1}", e.Id, Text(e.Data)));
                connection.AddUserListener(e => Console.WriteLine("user      id {0}: {1} [{2}]", e.Id, e.Description, Text(e.Data)));
                // A false result here does not skip the sends below, so each send prints its own
                // result.
                Console.WriteLine("Connect: {0}", connection.Connect());

                foreach (string strMessage in args)
                {
                    Console.WriteLine("SendAsync \"{0}\": {1}", strMessage, connection.SendAsync(strMessage));
                }

                byte[] byReply = new byte[64];
                uint uiReceived = 0, uiStatus = 0;
                // uiReceived starts at 0, so if nothing is written back the next line decodes zero
                // bytes and prints an empty reply.
                bool bSent = connection.SendAndReceive("STATUS?", byReply, 1000, ref uiReceived, ref uiStatus);
                // Only the first uiReceived bytes are decoded, so the unused zeros of the 64-byte
                // buffer are never printed.
                Console.WriteLine("SendAndReceive: {0}, reply \"{1}\", status {2}", bSent, Encoding.ASCII.GetString(byReply, 0, (int)uiReceived), uiStatus);

                uint uiId = 0, uiSubClass = 0;
                Console.WriteLine("GetLastError: {0}, id {1}, subclass {2}", connection.GetLastError(ref uiId, ref uiSubClass), uiId, uiSubClass);
                Console.WriteLine("InvalidSheetLengthReceived: {0}, MeasurementAbortedReceived: {1}", EventManager.InvalidSheetLengthReceived, EventManager.MeasurementAbortedReceived);
                // With no 1011 error held, the broadcast would hand the listeners null.
                if (EventManager.InvalidSheetLengthReceived)
                {
                    EventManager.GetInstance().BroadcastInvalidSheetLengthErrorForRealsThisTime();
                }
                // Per the bundle tests, this bundle throws KeyNotFoundException for an unknown key
                // instead of returning null.
                Console.WriteLine("Error 1011: {0}", ResourceBundleXDSIIIErrors.GetResourceBundleXDSIIIErrors().GetString("1011"));
            }
            return 0;
        }
    }
}
