using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Resources;
using System.Reflection;


using AlraLio.Localization;

namespace AlraLio.XdsIII
{
    // Parity
    public enum EParity
    {
        NO_PARITY,
        ODD_PARITY,
        EVEN_PARITY,
        MARK_PARITY,
        SPACE_PARITY,
        MAX_PARITY
    }


    // Stop Bits
    public enum EStopBits
    {
        ONE_STOPBIT,
        ONE5_STOPBITS,
        TWO_STOPBITS,
        MAX_STOPBITS
    }

    // Message Terminator
    public enum EMessageTerminator
    {
        STATUS_CODE_TERMINATOR = 1,                         // Status Code Terminator
        STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR,         // Status Code With 1 Whitespace Terminator (" ")
        STATUS_CODE_WITH_TWO_WHITESPACES_TERMINATOR,        // Status Code With 2 Whitespaces Terminator (" " " ")
        CR_TERMINATOR,                                      // <Carriage Return> Terminator
        LF_TERMINATOR,                                      // <Line Feed> Terminator
        CRLF_TERMINATOR,                                    // <Carriage Return><Line Feed> Terminator
        NONE_TERMINATOR,                                    // No Message Terminator (Packages Messages)
        ACK_TERMINATOR,                                     // <Acknowledge> Terminator
        TIMEOUT_TERMINATOR,                                 // <Response Timeout> Terminator
        ASTERISK_TERMINATOR,                                // <Asterisk(*)Character> Terminator
        INVALID_TERMINATOR                                  // Not A Valid Message Terminator
    }

    // When creating through a USB connection, this is the protocol that will be
    // used to communicate commands and data through that USB connection.  If
    // COM1 is being used, for example, the application will need to re-open the
    // port, at which point the new protocol takes effect.
    public enum EProtocol
    {
        PROTOCOL_NONE,
        PROTOCOL_RCI,	    // RCI Protocol
        PROTOCOL_ICP,       // ICP Protocol
        PROTOCOL_BCP,	    // BCP Protocol
        MAX_PROTOCOL
    }

    // ICP Messaging
    public enum EIcpMessageType
    {
        XDS_COMMAND = 1,    // An ICP Command Message (ICPM)
        XDS_DATA            // An ICP Data Message (ICPM)
    }

    public delegate void ErrorDelegate(ErrorEvent errorEvent);
    public delegate void FrameworkDelegate(FrameworkEvent frameworkEvent);
    public delegate void MessageReceivedDelegate(MessageReceivedEvent messageReceivedEvent);
    public delegate void UserDelegate(UserEvent userEvent);

    /// <summary>
    /// Pack = 1 and the field order must match the native event layout exactly, because listeners
    /// receive this struct by reference from unmanaged code; reordering or resizing a field shifts
    /// every later one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    internal struct XdsEvent
    {

        public uint uiVersion;
        /// <summary>
        /// The native handle is 64-bit here on every process architecture, and zero always means no
        /// connection; every wrapper method tests it before calling into the library.
        /// </summary>
        public long lConnection;
        public int uiListenerHandle;
        public uint uiType;
        public uint uiId;
        public uint uiSubClass;
        public uint uiTimeStampSec;
        public uint uiTimeStampMicroSec;
        public IntPtr byData;
        public uint uiDataLength;
        public IntPtr lpwstrDesc;
        /// <summary>
        /// Fixed at 128 UTF-16 characters inline in the struct, so the native side must reserve the
        /// same space; changing SizeConst changes the struct size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] wszModuleName;
        public uint uiModuleLineNumber;
        public IntPtr pData;
    }




    /// <summary>
    /// Internal shape of the native listener callback; the event arrives by reference and
    /// uiListenerData is passed back unchanged as registered.
    /// </summary>
    internal delegate bool XdsListenerDelegate(ref XdsEvent xdsEvent, uint uiListenerData);




    /// <summary>
    /// This class is the primary class that users of the XdsIII dll will be calling
    /// in to.  This class encapsulates all of the P/Invokes so that the user won't
    /// need to know about them.  The methods in this class mimic the same methods
    /// in the CPP library with a few modifications in the parameters because of
    /// some differences between CPP and C#.
    /// 
    /// A new connection handle is needed for each instrument.
    /// </summary>
    public class InstrumentConnection : IDisposable
    {



        private const string s_strDllName = "XdsIII";
        private long m_lConnection;
        private System.Resources.ResourceManager m_Resources;
        private EventManager m_EventManager;


        /// <summary>
        /// All entry points use StdCall and ExactSpelling, so the exported names must match these
        /// method names exactly with no A/W suffix lookup.
        /// </summary>
        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern long CreateUSBConnection(uint uiDeviceId, string strSerialNumber, EProtocol eProtocol);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern long CreateSerialConnection(string strPort, uint uiBaudRate, EParity eParity, uint uiBits, EStopBits eStopBits, bool bUseCTS, EProtocol eProtocol);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern long CreateUSBConnectionEx(uint uiDeviceId, string strSerialNumber, EProtocol eProtocol, string strPluginName, ref int iReturnCode);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern long CreateSerialConnectionEx(string strPort, uint uiBaudRate, EParity eParity, uint uiBits, EStopBits eStopBits, bool bUseCTS, EProtocol eProtocol, string strPluginName, ref int iReturnCode);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern long CreateEthernetConnectionEx(string strIPAddress, uint uiPort, EProtocol eProtocol, string strPluginName, ref int iReturnCode);


        /// <summary>
        /// The native function returns a one-byte boolean; without U1 the marshaller would read
        /// four bytes and could report true from stray upper bytes.
        /// </summary>
        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool ReconnectSerial(long lConnectionHandle, string strPort, uint uiBaudRate, EParity eParity, uint uiBits, EStopBits eStopBits, bool bUseCTS, EProtocol eProtocol);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool ReconnectUSB(long lConnectionHandle, uint uiDeviceId, string strSerialNumber, EProtocol eProtocol);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool ReconnectEthernet(long lConnectionHandle, string strIPAddress, uint uiPort, EProtocol eProtocol);




        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern void DestroyConnection(long lConnectionHandle);



        /// <summary>
        /// Connect, SendAsync, SendAndReceive, Disconnect and GetLastError return a one-byte
        /// boolean as well, marshalled here as I1.
        /// </summary>
        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
            private static extern bool Connect(long lConnectionHandle);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendAsync(long lConnectionHandle, byte[] bySendBuffer, uint ulSendBufferLen, byte byDeviceID, EIcpMessageType eIcpMessageType);


        /// <summary>
        /// ptrRecevBuf is filled by the native side up to uiRecvBufLen bytes; uiNumBytesRecvd and
        /// uiStatusCode are written back through the references.
        /// </summary>
        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
            private static extern bool SendAndReceive(long lConnectionHandle, byte[] ptrSendBuffer, uint uiSendBufferLen, byte byDeviceId, EIcpMessageType  eIcpMessageType, byte[] ptrRecevBuf, uint uiRecvBufLen, uint uiTimeOut, ref uint uiNumBytesRecvd, ref uint uiStatusCode);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Disconnect(long lConnectionHandle);


        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetLastError(long lConnectionHandle, ref uint uiId, ref uint uiSubClass);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetMsgTimeout(long lConnectionHandle, int iMsgTimeOut);

        [DllImport(s_strDllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern EMessageTerminator SetMsgTerminator(long lConnectionHandle, EMessageTerminator eMessageTerminatorType);

        /// <summary>
        /// Only loads the string table; no native handle exists until one of the Create methods
        /// succeeds, so listener and broadcast calls before that dereference a null event manager.
        /// </summary>
        public InstrumentConnection()
        {

            m_Resources = new System.Resources.ResourceManager("AlraLio.XdsIII.Strings", System.Reflection.Assembly.GetAssembly(this.GetType()));
        }



        /// <summary>
        /// Dispose of the handle.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); 
        }

        /// <summary>
        /// Disconnect runs before DestroyConnection so the link is closed while the handle is still
        /// valid; the handle is zeroed afterwards so a second Dispose does nothing.
        /// </summary>
        protected void Dispose(bool bDisposing)
        {
            if (m_lConnection != 0L)
            {
                Disconnect();
                DestroyConnection();
                m_lConnection = 0L;
            }
        }

        /// <summary>
        /// Retrieve the actual handle.  Note that this is not recommended unless
        /// it absolutely needs to be done.
        /// </summary>
        /// <returns></returns>
        public Int64 GetConnectionHandle()
        {
            return m_lConnection;
        }


        /// <summary>
        /// Creates and initializes the XDS structures required to perform their operation.
        /// This method should be called before using any other XDS function.By default, all XDS messages
        /// are terminated by the STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR terminator.
        /// </summary>
        /// <param name="uiDeviceId">USB Device Identification</param>
        /// <param name="strSerialNumber">The serial or dongle key number</param>
        /// <param name="eProtocol">Communication Protocols supported</param>
        /// <returns></returns>
        public virtual bool CreateXdsUSBConnection(uint uiDeviceId, string strSerialNumber, EProtocol eProtocol)
        {
            // Creating twice on one instance returns false and keeps the first handle; call
            // DestroyConnection first to switch instruments.
            if (m_lConnection == 0L)
            {
                m_lConnection = CreateUSBConnection(uiDeviceId, strSerialNumber, eProtocol);
                if (m_lConnection != 0L)
                {
                    // The event manager is bound to this handle and must be created only once the
                    // handle is non-zero.
                    m_EventManager = new EventManager(m_lConnection);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates and initializes the XDS structures required to perform their operation.
        /// This method should be called before using any other XDS function.By default, all XDS messages
        /// are terminated by the STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR terminator.
        /// </summary>
        /// <param name="strPort">The port to use in the form of "COM1"</param>
        /// <param name="uiBaudRate">The baud rate to use</param>
        /// <param name="eParity">The parity to use</param>
        /// <param name="uiBits">The number of bits to use</param>
        /// <param name="eStopBits">The number of stop bits to use</param>
        /// <param name="bUseCTS">Whether to use the hardware CTS line or not</param>
        /// <param name="eProtocol">The communication protocol</param>
        /// <returns></returns>
        public virtual bool CreateXdsSerialConnection(string strPort, uint uiBaudRate, EParity eParity, uint uiBits, EStopBits eStopBits, bool bUseCTS, EProtocol eProtocol)
        {
            if (m_lConnection == 0L)
            {
                m_lConnection = CreateSerialConnection(strPort, uiBaudRate, eParity, uiBits, eStopBits, bUseCTS, eProtocol);

                if (m_lConnection != 0L)
                {
                    m_EventManager = new EventManager(m_lConnection);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates and initializes the XDS structures required to perform their operation.
        /// This method should be called before using any other XDS function.By default, all XDS messages
        /// are terminated by the STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR terminator.
        /// </summary>
        /// <param name="uiDeviceId">USB Device Identification</param>
        /// <param name="strSerialNumber">The serial or dongle key number</param>
        /// <param name="eProtocol">Communication Protocols supported</param>
        /// <param name="strPluginName">The strpluginName parameter is an optional ANSI string of the specific plugin you want to load. You may specify a plugin name such as DirectUSB.dll to ensure the correct plugin to use. If you want the XDS libraries to try to switch to another plugin if a desired one is not found, then set strPluginName to an empty string.</param>
        /// <param name="iReturnCode">The passed in integer is only given a value if the the connection handle is not valid, indicating an DirectUSB error returned by DirectUSB.dll. Otherwise a parameter of "0" will be returned.</param>
        /// <returns>Returns TRUE upon success and FALSE if there were no referenced XDS resources to be initialized.</returns>
        public virtual bool CreateXdsUSBConnectionEx(uint uiDeviceId, string strSerialNumber, EProtocol eProtocol, string strPluginName, ref int iReturnCode)
        {
            if (m_lConnection == 0L)
            {
                /*----------------------------------------------------*/
                /* NOTE: StrPluginName is an optional parameter, So,  */
                /* when it is not added to the function signature it  */
                /* will be ignored.                                   */
                /*----------------------------------------------------*/
                m_lConnection = CreateUSBConnectionEx(uiDeviceId, strSerialNumber, eProtocol, strPluginName, ref iReturnCode);
                // A zero handle is a failure; the driver's reason reaches the caller in iReturnCode.
                if (m_lConnection == 0L)
                {
                    return false;
                }

                m_EventManager = new EventManager(m_lConnection);
                return true;
            }
            return false;
        }

        public virtual bool CreateXdsEthernetConnectionEx(string strIPAddress, uint uiTCPPort, EProtocol eProtocol, string strPluginName, ref int iReturnCode)
        {
            if (m_lConnection == 0L)
            {
                /*----------------------------------------------------*/
                /* NOTE: StrPluginName is an optional parameter, So,  */
                /* when it is not added to the function signature it  */
                /* will be ignored.                                   */
                /*----------------------------------------------------*/
                m_lConnection = CreateEthernetConnectionEx(strIPAddress, uiTCPPort, eProtocol, strPluginName, ref iReturnCode);
                // Same success rule as the USB variant: a zero handle is a failure.
                if (m_lConnection == 0L)
                {
                    return false;
                }

                m_EventManager = new EventManager(m_lConnection);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Creates and initializes the XDS structures required to perform their operation.
        /// This method should be called before using any other XDS function.By default, all XDS messages
        /// are terminated by the STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR terminator.
        /// </summary>
        /// <param name="strPort">The port to use in the form of "COM1"</param>
        /// <param name="uiBaudRate">The baud rate to use</param>
        /// <param name="eParity">The parity to use</param>
        /// <param name="uiBits">The number of bits to use</param>
        /// <param name="eStopBits">The number of stop bits to use</param>
        /// <param name="bUseCTS">Whether to use the hardware CTS line or not</param>
        /// <param name="eProtocol">The communication protocol</param>
        /// <param name="strPluginName">The strpluginName parameter is an optional ANSI string of the specific plugin you want to load. You may specify a plugin name such as SerialCommPort.dll to ensure the correct plugin to use. If you want the XDS libraries to try to switch to another plugin if a desired one is not found, then set strPluginName to an empty string.</param>
        /// <param name="iReturnCode">The passed in integer is only given a value if the the connection handle is not valid.  In which case, it will contain the XDSServer error code.</param>
        /// <returns>Returns TRUE upon success and FALSE if there were no referenced XDS resources to be initialized.</returns>
        public virtual bool CreateXdsSerialConnectionEx(string strPort, uint uiBaudRate, EParity eParity, uint uiBits, EStopBits eStopBits, bool bUseCTS, EProtocol eProtocol, string strPluginName, ref int iReturnCode)
        {
            if (m_lConnection == 0L)
            {
                /*----------------------------------------------------*/
                /* NOTE: StrPluginName is an optional parameter, So,  */
                /* when it is not added to the function signature it  */
                /* will be ignored.                                   */
                /*----------------------------------------------------*/
                m_lConnection = CreateSerialConnectionEx(strPort, uiBaudRate, eParity, uiBits, eStopBits, bUseCTS, eProtocol, strPluginName, ref iReturnCode);
                // Same success rule as the USB variant: a zero handle is a failure.
                if (m_lConnection == 0L)
                {
                    return false;
                }

                m_EventManager = new EventManager(m_lConnection);
                return true;
            }
            return false;
        }

        /// <summary>
        /// ReconnectSerial - Attempts to reconnect using a serial port.  Useful when
        /// dealing with instruments that have been powered down or cycled.
        /// </summary>
        /// <param name="strPort">The port to use in the form of "COM1"</param>
        /// <param name="uiBaudRate">The baud rate to use</param>
        /// <param name="eParity">The parity to use</param>
        /// <param name="uiBits">The number of bits to use</param>
        /// <param name="eStopBits">The number of stop bits to use</param>
        /// <param name="bUseCTS">Whether to use the hardware CTS line or not</param>
        /// <param name="eProtocol">The communication protocol</param>
        /// <returns></returns>
        public virtual bool ReconnectSerial(string strPort, uint uiBaudRate, EParity eParity, uint uiBits, EStopBits eStopBits, bool bUseCTS, EProtocol eProtocol)
        {
            // Reconnect reuses the existing handle, so it only works after a successful Create and
            // does not replace the event manager or its listeners.
            if (m_lConnection != 0L)
            {
                return ReconnectSerial(m_lConnection, strPort, uiBaudRate, eParity, uiBits, eStopBits, bUseCTS, eProtocol);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// ReconnectUSB - Attempts to reconnect using a USB connection. Useful when
        /// dealing with instruments that have been powered down or cycled.
        /// </summary>
        /// <param name="iDeviceId">The identification number of the device</param>
        /// <param name="serialNumber">The string containing the serial number for the instrument.  This is not the same as the dongle number used by XRDServer.</param>
        /// <param name="eProtocol">Communication protocol</param>
        /// <returns></returns>
        public virtual bool ReconnectUSB(uint iDeviceId, string serialNumber, EProtocol eProtocol)
        {
            if (m_lConnection != 0L)
            {
                return ReconnectUSB(m_lConnection, iDeviceId, serialNumber, eProtocol);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to reconnect using an ethernet connection. Useful when dealing
        /// with instruments that have been powered down or cycled.
        /// </summary>
        /// <param name="strIPAddress">The IP Address of the instrument.</param>
        /// <param name="uiPort">The port number being used.</param>
        /// <param name="eProtocol">The communication protocol</param>
        /// <returns></returns>
        public virtual bool ReconnectEthernet(string strIPAddress, uint uiPort, EProtocol eProtocol)
        {
            if (m_lConnection != 0L)
            {
                return ReconnectEthernet(m_lConnection, strIPAddress, uiPort, eProtocol);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Listeners are torn down before the native handle is destroyed so no callback arrives for
        /// a handle that no longer exists.
        /// </summary>
        public virtual void DestroyConnection()
        {
            if (m_lConnection != 0L)
            {
                m_EventManager.DestroyEvents();
                m_EventManager = null;
                DestroyConnection(m_lConnection);
                m_lConnection = 0L;
            }
        }

        /// <summary>
        /// Connect to the target system specified in Create Connection
        /// </summary>
        /// <returns></returns>
        public virtual bool Connect()
        {
            // Not guarded against a zero handle; the value is passed to the native library as is.
            return Connect(m_lConnection);
        }

        /// <summary>
        /// Send an asynchronous XDS message to the target XDS system
        /// </summary>
        /// <param name="strSendBuffer">Buffer containing the data to send.</param>
        /// <param name="byDeviceID">Recipient's address.  Most of the time, will be 0x00</param>
        /// <param name="eIcpMessageType">Message type must be one of two: XDS_COMMAND or XDS_DATA</param>
        /// <returns></returns>
        public virtual bool SendAsync(string strSendBuffer, byte byDeviceID, EIcpMessageType eIcpMessageType)
        {
            if (m_lConnection != 0L)
            {
                // Strings are encoded as ASCII before sending, one byte per character, so a '+'
                // reaches the instrument as it was written.
                byte[] bSendBuffer = System.Text.Encoding.ASCII.GetBytes(strSendBuffer);
                return SendAsync(m_lConnection, bSendBuffer, (uint)bSendBuffer.Length, byDeviceID, eIcpMessageType);
            }

            return false;      
        }

        /// <summary>
        /// Send an asynchronous XDS message to the target XDS system. Overloaded method
        /// that defaults to XDS_COMMAND and a device id of 0x00
        /// </summary>
        /// <param name="strSendBuffer">String containing the data to send</param>
        /// <returns></returns>
        public virtual bool SendAsync(String strSendBuffer)
        {
            if (m_lConnection != 0L)
            {
                byte[] bSendBuffer = System.Text.Encoding.ASCII.GetBytes(strSendBuffer);
                return SendAsync(m_lConnection, bSendBuffer, (uint)bSendBuffer.Length, 0x00, EIcpMessageType.XDS_COMMAND);
            }

            return false;
        }

        /// <summary>
        /// Send an asynchronous XDS message to the target XDS system
        /// </summary>
        /// <param name="bysendBuffer"></param>
        /// <param name="byDeviceID"></param>
        /// <param name="eIcpMessageType"></param>
        /// <returns></returns>
        public virtual bool SendAsync(byte[] bysendBuffer, byte byDeviceID, EIcpMessageType eIcpMessageType)
        {
            // The short-circuit keeps a zero handle from reaching the native call; a null buffer
            // still throws when its Length is read.
            return ((m_lConnection != 0L) && SendAsync(m_lConnection, bysendBuffer, (uint)bysendBuffer.Length, byDeviceID, eIcpMessageType));
        }

        /// <summary>
        /// Send an asynchronous XDS message to the target XDS system. Overloaded method
        /// that defaults to XDS_COMMAND and a device id of 0x00
        /// </summary>
        /// <param name="bysendBuffer"></param>
        /// <returns></returns>
        public virtual bool SendAsync(byte[] bysendBuffer)
        {
            return ((m_lConnection != 0L) && SendAsync(m_lConnection, bysendBuffer, (uint)bysendBuffer.Length, 0x00, EIcpMessageType.XDS_COMMAND));
        }


        /// <summary>
        /// Send a synchronous XDS command to an external XDS-compatible system and wait
        /// for a respond.
        /// </summary>
        /// <param name="strSendBuffer">String containing the data to send</param>
        /// <param name="byDeviceID">Recipient's address</param>
        /// <param name="eIcpMessageType">Message type must be one of two: XDS_COMMAND or XDS_DATA</param>
        /// <param name="ptrRcvBuffer">
        /// </param>
        /// <returns></returns>
        public virtual bool SendAndReceive(string strSendBuffer, byte byDeviceID, EIcpMessageType eIcpMessageType, byte[] ptrRcvBuffer, uint uiTimeout, ref uint uiNumBytesReceived, ref uint uiStatusCode)
        {
            if (m_lConnection != 0L)
            {
                byte[] bSendBuffer = System.Text.Encoding.ASCII.GetBytes(strSendBuffer);
                // The whole receive buffer length is offered to the native side; the actual reply
                // size comes back in uiNumBytesReceived, not the array length.
                return SendAndReceive(m_lConnection, bSendBuffer, (uint)bSendBuffer.Length, byDeviceID, eIcpMessageType, ptrRcvBuffer, (uint)ptrRcvBuffer.Length, uiTimeout, ref uiNumBytesReceived, ref uiStatusCode);
            }
            
            return false;
        }

        /// <summary>
        /// Send a synchronous XDS command to an external XDS-compatible system and wait
        /// for a respond.  This is the overloaded function defaulting to the XDS_COMMAND
        /// for the eIcpMessageType and a device address of 0x00.
        /// </summary>
        /// <param name="strSendBuffer"></param>
        /// <param name="ptrRcvBuffer"></param>
        /// <param name="uiTimeout"></param>
        /// <param name="uiNumBytesReceived"></param>
        /// <param name="uiStatusCode"></param>
        /// <returns></returns>
        public virtual bool SendAndReceive(string strSendBuffer, byte[] ptrRcvBuffer, uint uiTimeout, ref uint uiNumBytesReceived, ref uint uiStatusCode)
        {
            if (m_lConnection != 0L)
            {
                byte[] bSendBuffer = System.Text.Encoding.ASCII.GetBytes(strSendBuffer);
                // Delegates to the byte-array overload with device 0x00 and XDS_COMMAND, so the
                // handle check is repeated there.
                return SendAndReceive(bSendBuffer, 0x00, EIcpMessageType.XDS_COMMAND, ptrRcvBuffer, uiTimeout, ref uiNumBytesReceived, ref uiStatusCode);
            }

            return false;
        }

        private Byte[] ReformatByteArrayLength(byte[] ptrBuffer, uint iLength)
        {
            byte[] result = new byte[iLength];

            for (int index = 0; index < iLength; index++)
            {
                result = ptrBuffer;
            }
            return result;
        }

        /// <summary>
        /// Send a synchronous XDS command to an external XDS-compatible system and wait
        /// for a respond.
        /// </summary>
        /// <param name="bySendBuffer">Buffer containing the data to send</param>
        /// <param name="byDeviceID">Recipient's address</param>
        /// <param name="eIcpMessageType">Message type must be one of two: XDS_COMMAND or XDS_DATA</param>
        /// <param name="ptrRcvBuffer">Pointer to the buffer readied to read the response</param>
        /// <param name="uiTimeout">Timeout, in milliseconds</param>
        /// <param name="uiNumBytesReceived">Number of bytes received</param>
        /// <param name="uiStatusCode">Status code</param>
        /// <returns></returns>
        public virtual bool SendAndReceive(byte[] bySendBuffer, byte byDeviceID, EIcpMessageType eIcpMessageType, byte[] ptrRcvBuffer, uint uiTimeout, ref uint uiNumBytesReceived, ref uint uiStatusCode)
        {
            if (m_lConnection != 0L)
            {
                return SendAndReceive(m_lConnection, bySendBuffer, (uint)bySendBuffer.Length,
                    byDeviceID, eIcpMessageType, ptrRcvBuffer, (uint)ptrRcvBuffer.Length,
                    uiTimeout, ref uiNumBytesReceived, ref uiStatusCode);
            }

            return false;
        }


        /// <summary>
        /// Send a synchronous XDS command to an external XDS-compatible system and wait
        /// for a respond.
        /// This is the overloaded function defaulting to the XDS_COMMAND
        /// for the eIcpMessageType and a device address of 0x00.
        /// </summary>
        /// <param name="bySendBuffer"></param>
        /// <param name="ptrRcvBuffer"></param>
        /// <param name="uiTimeout"></param>
        /// <param name="uiNumBytesReceived"></param>
        /// <param name="uiStatusCode"></param>
        /// <returns></returns>
        public virtual bool SendAndReceive(byte[] bySendBuffer, byte[] ptrRcvBuffer, uint uiTimeout, ref uint uiNumBytesReceived, ref uint uiStatusCode)
        {
            if (m_lConnection != 0L)
            {
                return SendAndReceive(bySendBuffer, 0x00, EIcpMessageType.XDS_COMMAND,
                    ptrRcvBuffer, uiTimeout, ref uiNumBytesReceived, ref uiStatusCode);
            }
            return false;
        }

        public virtual bool Disconnect()
        {
            return ((m_lConnection != 0L) && Disconnect(m_lConnection));
        }




        public virtual void AddErrorListener(ErrorDelegate errorDelegate)
        {
            m_EventManager.AddErrorListener(errorDelegate);
        }

        public virtual void AddFrameworkListener(FrameworkDelegate frameworkDelegate)
        {
            m_EventManager.AddFrameworkListener(frameworkDelegate);
        }

        public virtual void AddMessageReceivedListener(MessageReceivedDelegate messageReceivedDelegate)
        {
            m_EventManager.AddMessageReceivedListener(messageReceivedDelegate);
        }

        public virtual void AddUserListener(UserDelegate userDelegate)
        {
            m_EventManager.AddUserListener(userDelegate);
        }

        public virtual void RemoveErrorListener(ErrorDelegate errorDelegate)
        {
            m_EventManager.RemoveErrorListener(errorDelegate);
        }

        public virtual void RemoveFrameworkListener(FrameworkDelegate frameworkDelegate)
        {
            m_EventManager.RemoveFrameworkListener(frameworkDelegate);
        }

        public virtual void RemoveMessageReceivedListener(MessageReceivedDelegate messageReceivedDelegate)
        {
            m_EventManager.RemoveMessageReceivedListener(messageReceivedDelegate);
        }

        public virtual void RemoveUserListener(UserDelegate userDelegate)
        {
            m_EventManager.RemoveUserListener(userDelegate);
        }

        public virtual void BroadcastErrorEvent(ErrorEvent errorEvent)
        {
            m_EventManager.BroadcastErrorEvent(errorEvent);
        }

        public virtual void BroadcastFrameworkEvent(FrameworkEvent frameworkEvent)
        {
            m_EventManager.BroadcastFrameworkEvent(frameworkEvent);
        }

        public virtual void BroadcastMessageReceivedEvent(MessageReceivedEvent messageReceivedEvent)
        {
            m_EventManager.BroadcastMessageReceivedEvent(messageReceivedEvent);
        }

        public virtual void BroadcastUserEvent(UserEvent userEvent)
        {
            m_EventManager.BroadcastUserEvent(userEvent);
        }

        /// <summary>
        /// Passes the handle through unchecked and returns the native result unchanged.
        /// </summary>
        public virtual int SetMsgTimeout(int iMsgTimeout)
        {
            return SetMsgTimeout(m_lConnection, iMsgTimeout);
        }

        /// <summary>
        /// Returns whatever terminator value the native library reports for this call.
        /// </summary>
        public virtual EMessageTerminator SetMsgTerminator(EMessageTerminator eTerminator)
        {
            return SetMsgTerminator(m_lConnection, eTerminator);
        }

        /// <summary>
        /// Retrieves the error id and subclass information
        /// </summary>
        /// <param name="iId"></param>
        /// <param name="iSubClass"></param>
        /// <returns></returns>
        public virtual bool GetLastError(ref uint iId, ref uint iSubClass)
        {
            // Both values are written back through the references by the native call.
            return GetLastError(m_lConnection, ref iId, ref iSubClass);
        }
    }
}
