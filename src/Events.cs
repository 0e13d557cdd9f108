/*
 * Turns native driver callbacks into typed managed events. The EventManager constructor registers
 * four managed callbacks for one connection. Each callback copies the native XdsEvent into a new
 * managed Event subclass and passes it to the handlers subscribed for that kind of event. Error
 * events carry their payload as an ANSI string through EventStringData, while message, framework
 * and user events copy raw bytes through EventByteData. An error with Id 1011 is stored instead of
 * broadcast, and it reaches subscribers only when BroadcastInvalidSheetLengthErrorForRealsThisTime
 * is called. DestroyEvents unregisters the callbacks from the driver and drops every subscriber.
 */
namespace AlraLio.XdsIII {
/// <summary>
/// This event indicates a error has occured in the software's ability to handle the commands it is being told via the event descriptors.
/// No real data will be associated with these event types, but a description will be (if possible).
/// </summary>
[System.Serializable]
public sealed class ErrorEvent : EventStringData {
  /// <summary>Initializes a new instance of the <see cref="ErrorEvent" /> class.</summary>
  public ErrorEvent() {
  }
}

/// <summary>
/// The event class is the primary communication with the callbacks and is used for all communication in the form of the
/// binary messages used to communicate with the darn hardware. The underlying construction of byte arrays used throughout
/// this API to pass data back and forth with callbacks and dll objects is in the XdsEvent which is a structure.
/// </summary>
[System.Serializable]
public class Event : System.ICloneable {
  /// <summary>
  /// This is the message version.
  /// To add a new version, go to the <see cref="M:AlraLio.XdsIII.MessageContainerBase.ConstructChecksum" /> function and follow the procedure
  /// </summary>
  protected uint m_uiVersion;

  /// <summary>This is the simple connection handle associated with the event container.</summary>
  protected long m_lConnection;

  /// <summary>
  /// Type field is not currently used but exists for extensibility and is used for both
  /// identification and bitmasking in the erorr reporting system within the DLL.
  /// </summary>
  protected uint m_uiType;

  /// <summary>
  /// The id field in the same way (currently) as the type field and exists for both extensibility
  /// but also holds part of the identification type mentioned.
  /// </summary>
  protected uint m_uiId;

  /// <summary>
  /// This is used when the data part is a struct that includes a struct subclass that can be
  /// associated with the data. This way, when you have a data struct that defines the payload for a given id, it is backwards
  /// compatible and can be mapped onto a subclass irrespective of how much you add to that total class.
  /// The goal is that this subclass does not have to have an data subclass if it is desired as the payload currently, I do
  /// not use it yet, but might in the future should I need this granularity without accidently getting confused accidently
  /// by either adding an id or causing the data structure to creep.
  /// </summary>
  protected uint m_uiSubClass;

  /// <summary>This is the time stamp of the event. Although not yet utilized. It is the time in seconds of the stamped event.</summary>
  protected uint m_uiTimeStampSec;

  /// <summary>
  /// This is the time stamp of the event. Although not yet utilized. It is the precision to the microsecond level of the event
  /// </summary>
  protected uint m_uiTimeStampMicroSec;

  /// <summary>
  /// Some Events will have a descriptor attribute that is used for log file uses on the DLL_NAME side or when acting in debug mode.
  /// </summary>
  /// <remarks>
  /// The ErrorEvent will be primarily stringified on the DLL.
  /// </remarks>
  protected string m_strDesc;

  /// <summary>This field normally contains the name of the module (dll name, executable name) to add context to the error or event itself</summary>
  protected string m_strModuleName;

  /// <summary>This field normally contains the line number in hte source code of the module indicated by the ModuleName context</summary>
  protected uint m_uiModuleLineNumber;

  /// <summary>This is a convienence function that ignores the data portion and output the          major parts of the event, to be overloaded with more information in derived classes    </summary>
  public override string ToString() {
    // Connection 7, Id 3 and SubClass 1 on an ErrorEvent give "ErrorEvent 7:3:1".
    return GetType().Name + " " + m_lConnection + ":" + m_uiId + ":" + m_uiSubClass;
  }

  /// <summary>This is the message version.   To add a new version, go to the <see cref="M:AlraLio.XdsIII.MessageContainerBase.ConstructChecksum" /> function and follow the procedure</summary>
  public uint Version {
    get { return m_uiVersion; }
    set { m_uiVersion = value; }
  }

  /// <summary>This is the simple connection handle associated with the event container.</summary>
  public long Connection {
    get { return m_lConnection; }
    set { m_lConnection = value; }
  }

  /// <summary>This is the time stamp of the event as a combination of the TimeStampMicroSec and TimeStampSec fields.</summary>
  public double TimeStampTotal {
    // The microseconds are divided as a double, so 12 seconds and 500000 microseconds give 12.5.
    // Microsecond values of 1000000 or more spill into whole seconds rather than being rejected.
    get { return m_uiTimeStampSec + m_uiTimeStampMicroSec / 1e+06; }
  }

  /// <summary>This is the time stamp of the event. Although not yet utilized. It is the time in seconds of the stamped event.</summary>
  public uint TimeStampSec {
    get { return m_uiTimeStampSec; }
    set { m_uiTimeStampSec = value; }
  }

  /// <summary>This is the time stamp of the event. Although not yet utilized. It is the precision to the microsecond level of the event</summary>
  public uint TimeStampMicroSec {
    get { return m_uiTimeStampMicroSec; }
    set { m_uiTimeStampMicroSec = value; }
  }

  /// <summary>
  /// The id field in the same way (currently) as the type field and exists for both extensibility
  /// but also holds part of the identification type mentioned.
  /// </summary>
  public uint Id {
    get { return m_uiId; }
    set { m_uiId = value; }
  }

  /// <summary>
  /// This is used when the data part is a struct that includes a struct subclass that can be associated with the data.
  /// This way, when you have a data struct that defines the payload for a given id, it is backwards compatible and can be mapped onto a subclass irrespective
  /// of how much you add to that total class. The goal is that this subclass does not have to have an data subclass if it is desired as the payload currently, I do not
  /// use it yet, but might in the future should I need this granularity without accidently getting confused accidently by either adding an id or causing the data structure
  /// to creep.
  /// </summary>
  public uint SubClass {
    get { return m_uiSubClass; }
    set { m_uiSubClass = value; }
  }

  /// <summary>
  /// Some Events will have a descriptor attribute that is used for log file uses on the DLL_NAME side or when acting in debug mode.
  /// </summary>
  /// <remarks>The ErrorEvent will be primarily stringified on the DLL.</remarks>
  public string Description {
    get { return m_strDesc; }
    set { m_strDesc = value; }
  }

  /// <summary>This field normally contains the name of the module (dll name, executable name) to add context to the error or event itself</summary>
  public string ModuleName {
    get { return m_strModuleName; }
    set { m_strModuleName = value; }
  }

  /// <summary>This field normally contains the line number in hte source code of the module indicated by the ModuleName context</summary>
  public uint ModuleLineNumber {
    get { return m_uiModuleLineNumber; }
    set { m_uiModuleLineNumber = value; }
  }

  /// <summary>Clone (shadow copy) just the pod members of this object into a new version of the same type - underlying attributes will NOT be deep copied (use for copying primitives only)</summary>
  public object Clone() {
    // MemberwiseClone copies field values only, so a clone of an EventByteData shares the same
    // Data array with the original. Writing into one array's bytes changes both objects, while
    // strings, being immutable, are safe to share.
    return MemberwiseClone();
  }
}

/// <summary>
/// This event class is a specialization of the employment of event object and is used to send any byte arrays back to the customer.
/// </summary>
[System.Serializable]
public class EventByteData : Event {
  /// <summary>
  /// This byte data holds either the information to be sent to the DLL_NAME, or it is the information returned from the dll to be returned back to the user
  /// through one of the listener callbacks.
  /// </summary>
  private byte[] m_byData;

  /// <summary>
  /// This byte data holds either the information to be sent to the DLL_NAME, or it is the information returned from the dll to be returned back to the user
  /// through one of the listener callbacks.
  /// </summary>
  public byte[] Data {
    // The setter stores the caller's array reference without copying it. The EventManager
    // callbacks always assign a freshly allocated array, so an event built there never points at
    // native memory.
    get { return m_byData; }
    set { m_byData = value; }
  }
}

/// <summary>
/// There is one manager per connection handle, and the most recently constructed one is reachable
/// statically through GetInstance. Native events arrive through the four private On* callbacks, and
/// subscribers are reached through the four multicast chains.
/// </summary>
public class EventManager {
  /// <summary>Instance of MeasureTool that other classes need to track the last instantiated instance.</summary>
  private static EventManager _instance;

  /// <summary>Name of the unmanaged DLL to reference as a P/Invoke.</summary>
  private const string s_strDllName = "XdsIII";
  /// <summary>
  /// Each of these four chains starts as null and stays null until a listener is added. The
  /// Broadcast methods check for null before invoking.
  /// </summary>
  private ErrorDelegate m_errorDelegateChain;
  private MessageReceivedDelegate m_messageReceivedDelegateChain;
  private FrameworkDelegate m_frameworkDelegateChain;
  private UserDelegate m_userDelegateChain;
  /// <summary>
  /// The connection handle is passed to the driver on every register and unregister call. It is
  /// fixed at construction.
  /// </summary>
  private long m_lConnectionHandle;
  /// <summary>
  /// This resource manager is used only to look up the message text for the NullReferenceException
  /// thrown when a null listener is given.
  /// </summary>
  private System.Resources.ResourceManager m_Resources;
  /// <summary>
  /// These four handles are returned by RegisterListener and are needed by DestroyEvents to
  /// unregister each callback.
  /// </summary>
  private uint m_uiMessageReceivedListenerHandle;
  private uint m_uiErrorListenerHandle;
  private uint m_uiFrameworkListenerHandle;
  private uint m_uiUserListenerHandle;
  /// <summary>
  /// These four delegate instances are held in fields so the garbage collector cannot collect them
  /// while the driver still holds their function pointers. A delegate passed only as a temporary
  /// could be collected, and a later native callback would then call freed code.
  /// </summary>
  private XdsListenerDelegate m_xdsUserDelegate;
  private XdsListenerDelegate m_xdsFrameworkDelegate;
  private XdsListenerDelegate m_xdsMessageReceivedDelegate;
  private XdsListenerDelegate m_xdsErrorDelegate;
  /// <summary>
  /// OnError sets these two flags to true for the whole process, across all managers; nothing in
  /// this class sets them back to false.
  /// </summary>
  public static bool InvalidSheetLengthReceived;
  public static bool MeasurementAbortedReceived;
  /// <summary>
  /// This field holds the last error with Id 1011 and is replaced by each newer one. It remains
  /// null until the first such error arrives.
  /// </summary>
  private ErrorEvent _heldInvalidSheetLengthError;

  /// <summary>We register a C++ callback that allows us to pass in a delegate that forwards the callback to C#.</summary>
  [System.Runtime.InteropServices.DllImport(s_strDllName, EntryPoint = "RegisterListener", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern uint RegisterListener(long hConnection, EventType eEventType, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] XdsListenerDelegate delListener, uint uiListenerData, bool bRegisterLast);

  /// <summary>
  /// The bool result of unregistering is ignored by DestroyEvents.
  /// </summary>
  [System.Runtime.InteropServices.DllImport(s_strDllName, EntryPoint = "UnregisterListener", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern bool UnregisterListener(long hConnection, uint uiListenerHandle);

  /// <summary>
  /// Returns the last manager whose constructor finished, or null if none has been constructed yet.
  /// </summary>
  public static EventManager GetInstance() {
    return _instance;
  }

  /// <summary>
  /// Each callback delegate is stored in its field before its function pointer is handed to the
  /// driver, and the native handle that comes back is kept for DestroyEvents. The callbacks are
  /// registered in the order error, message received, user and framework, with zero listener data
  /// and bRegisterLast set to true.
  /// </summary>
  public EventManager(long lConnectionHandle) {
    m_lConnectionHandle = lConnectionHandle;
    m_Resources = new System.Resources.ResourceManager("AlraLio.XdsIII.Strings", System.Reflection.Assembly.GetAssembly(GetType()));
    m_xdsErrorDelegate = new XdsListenerDelegate(OnError);
    m_uiErrorListenerHandle = RegisterListener(m_lConnectionHandle, EventType.XDSEVENT_ERROR, m_xdsErrorDelegate, 0, true);
    m_xdsMessageReceivedDelegate = new XdsListenerDelegate(OnMessageReceived);
    m_uiMessageReceivedListenerHandle = RegisterListener(m_lConnectionHandle, EventType.XDSEVENT_MESSAGE_RECEIVED, m_xdsMessageReceivedDelegate, 0, true);
    m_xdsUserDelegate = new XdsListenerDelegate(OnUser);
    m_uiUserListenerHandle = RegisterListener(m_lConnectionHandle, EventType.XDSEVENT_USER, m_xdsUserDelegate, 0, true);
    m_xdsFrameworkDelegate = new XdsListenerDelegate(OnFramework);
    m_uiFrameworkListenerHandle = RegisterListener(m_lConnectionHandle, EventType.XDSEVENT_FRAMEWORK, m_xdsFrameworkDelegate, 0, true);
    // _instance is set only after all four registrations, so if a DllImport call throws (for
    // example, because the native library cannot be loaded), GetInstance keeps returning the
    // previous manager.
    _instance = this;
  }

  /// <summary>Clean up the listeners when the manager is destroyed.</summary>
  public void DestroyEvents() {
    // DestroyEvents uses the same connection handle and the four handles saved by the constructor.
    // Calling it twice sends the same handles to the driver again.
    UnregisterListener(m_lConnectionHandle, m_uiErrorListenerHandle);
    UnregisterListener(m_lConnectionHandle, m_uiMessageReceivedListenerHandle);
    UnregisterListener(m_lConnectionHandle, m_uiFrameworkListenerHandle);
    UnregisterListener(m_lConnectionHandle, m_uiUserListenerHandle);
    // Clearing the chains makes any event still delivered afterwards reach nobody, because the
    // Broadcast methods return early on a null chain.
    m_errorDelegateChain = null;
    m_messageReceivedDelegateChain = null;
    m_frameworkDelegateChain = null;
    m_userDelegateChain = null;
  }

  /// <summary>Register a delegate to hear about ErrorEvents.</summary>
  public void AddErrorListener(ErrorDelegate errorDelegate) {
    // A null delegate is rejected with a NullReferenceException whose message comes from the
    // IDS_NULL_DELEGATE resource. If that resource is missing, GetString returns null and the
    // exception uses its default message.
    if (errorDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    // Adding the same delegate twice makes it run twice per event.
    m_errorDelegateChain += errorDelegate;
  }

  /// <summary>Unregister a delegate to hear about ErrorEvents.</summary>
  public void RemoveErrorListener(ErrorDelegate errorDelegate) {
    if (errorDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    // Removing a delegate takes out its last occurrence. Removing one that was never added leaves
    // the chain unchanged, and removing the only handler sets the chain back to null.
    m_errorDelegateChain -= errorDelegate;
  }

  /// <summary>Register a delegate to hear about FrameworkEvents.</summary>
  public void AddFrameworkListener(FrameworkDelegate frameworkDelegate) {
    if (frameworkDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    m_frameworkDelegateChain += frameworkDelegate;
  }

  /// <summary>Unregister a delegate to hear about FrameworkEvents.</summary>
  public void RemoveFrameworkListener(FrameworkDelegate frameworkDelegate) {
    if (frameworkDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    m_frameworkDelegateChain -= frameworkDelegate;
  }

  /// <summary>Register a delegate to hear about MessageReceivedEvents.</summary>
  public void AddMessageReceivedListener(MessageReceivedDelegate messageReceivedDelegate) {
    if (messageReceivedDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    m_messageReceivedDelegateChain += messageReceivedDelegate;
  }

  /// <summary>Unregister a delegate to hear about MessageReceivedEvent.</summary>
  public void RemoveMessageReceivedListener(MessageReceivedDelegate messageReceivedDelegate) {
    if (messageReceivedDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    m_messageReceivedDelegateChain -= messageReceivedDelegate;
  }

  /// <summary>Register a delegate to hear about UserEvents.</summary>
  public void AddUserListener(UserDelegate userDelegate) {
    if (userDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    m_userDelegateChain += userDelegate;
  }

  /// <summary>Unregister a delegate to hear about UserEvents.</summary>
  public void RemoveUserListener(UserDelegate userDelegate) {
    if (userDelegate == null) {
      string message = m_Resources.GetString("IDS_NULL_DELEGATE");
      throw new System.NullReferenceException(message);
    }
    m_userDelegateChain -= userDelegate;
  }

  /// <summary>Invokes the callbacks for all ErrorDelegates that have been registered.</summary>
  public void BroadcastErrorEvent(ErrorEvent errorEvent) {
    // Invoking a null chain would throw, so an event with no subscribers is simply dropped.
    ErrorDelegate errorDelegateChain = m_errorDelegateChain;
    if (errorDelegateChain == null) {
      return;
    }
    // Handlers run in the order they were added. If one handler throws, the remaining handlers are
    // skipped and the exception leaves this method.
    errorDelegateChain.Invoke(errorEvent);
  }

  /// <summary>Invokes the callbacks for all FrameworkDelegates that have been registered.</summary>
  public void BroadcastFrameworkEvent(FrameworkEvent frameworkEvent) {
    FrameworkDelegate frameworkDelegateChain = m_frameworkDelegateChain;
    if (frameworkDelegateChain == null) {
      return;
    }
    frameworkDelegateChain.Invoke(frameworkEvent);
  }

  /// <summary>Invokes the callbacks for all MessageReceivedDelegates that have been registered.</summary>
  public void BroadcastMessageReceivedEvent(MessageReceivedEvent messageReceivedEvent) {
    MessageReceivedDelegate messageReceivedDelegateChain = m_messageReceivedDelegateChain;
    if (messageReceivedDelegateChain == null) {
      return;
    }
    messageReceivedDelegateChain.Invoke(messageReceivedEvent);
  }

  /// <summary>Invokes the callbacks for all UserDelegates that have been registered.</summary>
  public void BroadcastUserEvent(UserEvent userEvent) {
    UserDelegate userDelegateChain = m_userDelegateChain;
    if (userDelegateChain == null) {
      return;
    }
    userDelegateChain.Invoke(userEvent);
  }

  /// <summary>
  /// The message-received callback builds a MessageReceivedEvent from the native struct and
  /// broadcasts it. It always returns true to the driver.
  /// </summary>
  private bool OnMessageReceived(ref XdsEvent xdsEvent, uint uiListenerData) {
    MessageReceivedEvent messageReceivedEvent = new MessageReceivedEvent();
    messageReceivedEvent.Connection = xdsEvent.lConnection;
    if (xdsEvent.lpwstrDesc != System.IntPtr.Zero) {
      // The description is read as a null-terminated UTF-16 string only when the pointer is
      // non-zero; otherwise Description stays null.
      messageReceivedEvent.Description = System.Runtime.InteropServices.Marshal.PtrToStringUni(xdsEvent.lpwstrDesc);
    }
    messageReceivedEvent.Id = xdsEvent.uiId;
    messageReceivedEvent.ModuleLineNumber = xdsEvent.uiModuleLineNumber;
    // The module name is built from the character buffer inside the struct rather than from a
    // pointer, so it is read unconditionally.
    messageReceivedEvent.ModuleName = new string(xdsEvent.wszModuleName);
    messageReceivedEvent.SubClass = xdsEvent.uiSubClass;
    messageReceivedEvent.TimeStampMicroSec = xdsEvent.uiTimeStampMicroSec;
    messageReceivedEvent.TimeStampSec = xdsEvent.uiTimeStampSec;
    messageReceivedEvent.Version = xdsEvent.uiVersion;
    if (xdsEvent.byData != System.IntPtr.Zero) {
      // uiDataLength bytes are copied into a new managed array, so the event keeps its payload
      // after the native buffer is gone. When byData is zero, Data stays null.
      messageReceivedEvent.Data = new byte[(int)xdsEvent.uiDataLength];
      System.Runtime.InteropServices.Marshal.Copy(xdsEvent.byData, messageReceivedEvent.Data, 0, (int)xdsEvent.uiDataLength);
    }
    BroadcastMessageReceivedEvent(messageReceivedEvent);
    return true;
  }

  /// <summary>
  /// The error callback fills an ErrorEvent the same way as the other callbacks, except that the
  /// payload becomes a string rather than a byte array.
  /// </summary>
  private bool OnError(ref XdsEvent xdsEvent, uint uiListenerData) {
    ErrorEvent errorEvent = new ErrorEvent();
    errorEvent.Connection = xdsEvent.lConnection;
    if (xdsEvent.lpwstrDesc != System.IntPtr.Zero) {
      errorEvent.Description = System.Runtime.InteropServices.Marshal.PtrToStringUni(xdsEvent.lpwstrDesc);
    }
    errorEvent.Id = xdsEvent.uiId;
    errorEvent.ModuleLineNumber = xdsEvent.uiModuleLineNumber;
    errorEvent.ModuleName = new string(xdsEvent.wszModuleName);
    errorEvent.SubClass = xdsEvent.uiSubClass;
    errorEvent.TimeStampMicroSec = xdsEvent.uiTimeStampMicroSec;
    errorEvent.TimeStampSec = xdsEvent.uiTimeStampSec;
    errorEvent.Version = xdsEvent.uiVersion;
    if (xdsEvent.byData != System.IntPtr.Zero) {
      // The payload is decoded as exactly uiDataLength bytes of ANSI text, so embedded zero bytes
      // become characters instead of ending the string.
      errorEvent.Data = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(xdsEvent.byData, (int)xdsEvent.uiDataLength);
    }
    // An error with Id 1011 is stored instead of broadcast. Any other error, whether or not its
    // Description is "8198", is broadcast immediately.
    if (errorEvent.Id == 1011) {
      _heldInvalidSheetLengthError = errorEvent;
    } else if (errorEvent.Description == "8198") {
      BroadcastErrorEvent(errorEvent);
    } else {
      BroadcastErrorEvent(errorEvent);
    }
    // The flags are set only after the broadcast, so a handler that reads
    // MeasurementAbortedReceived while handling the "8198" error still sees its earlier value.
    if (errorEvent.Id == 1011) {
      InvalidSheetLengthReceived = true;
    }
    // The match is an exact, case-sensitive string comparison, and a null Description never
    // matches.
    if (errorEvent.Description == "8198") {
      MeasurementAbortedReceived = true;
    }
    return true;
  }

  /// <summary>
  /// Broadcasts the stored 1011 error and keeps it stored, so calling this method twice delivers it
  /// twice. If no such error has arrived yet, subscribers receive null.
  /// </summary>
  public void BroadcastInvalidSheetLengthErrorForRealsThisTime() {
    BroadcastErrorEvent(_heldInvalidSheetLengthError);
  }

  /// <summary>
  /// The framework callback copies the native event into a FrameworkEvent with a byte payload, in
  /// the same way as the message-received callback.
  /// </summary>
  private bool OnFramework(ref XdsEvent xdsEvent, uint uiListenerData) {
    FrameworkEvent frameworkEvent = new FrameworkEvent();
    frameworkEvent.Connection = xdsEvent.lConnection;
    if (xdsEvent.lpwstrDesc != System.IntPtr.Zero) {
      frameworkEvent.Description = System.Runtime.InteropServices.Marshal.PtrToStringUni(xdsEvent.lpwstrDesc);
    }
    frameworkEvent.Id = xdsEvent.uiId;
    frameworkEvent.ModuleLineNumber = xdsEvent.uiModuleLineNumber;
    frameworkEvent.ModuleName = new string(xdsEvent.wszModuleName);
    frameworkEvent.SubClass = xdsEvent.uiSubClass;
    frameworkEvent.TimeStampMicroSec = xdsEvent.uiTimeStampMicroSec;
    frameworkEvent.TimeStampSec = xdsEvent.uiTimeStampSec;
    frameworkEvent.Version = xdsEvent.uiVersion;
    if (xdsEvent.byData != System.IntPtr.Zero) {
      // The payload is copied into a new array only when the native pointer is non-zero, using
      // uiDataLength as both the array size and the copy count.
      frameworkEvent.Data = new byte[(int)xdsEvent.uiDataLength];
      System.Runtime.InteropServices.Marshal.Copy(xdsEvent.byData, frameworkEvent.Data, 0, (int)xdsEvent.uiDataLength);
    }
    BroadcastFrameworkEvent(frameworkEvent);
    return true;
  }

  /// <summary>
  /// The user callback copies the native event into a UserEvent, with the same description, module
  /// name and byte-copy rules as the other callbacks.
  /// </summary>
  private bool OnUser(ref XdsEvent xdsEvent, uint uiListenerData) {
    UserEvent userEvent = new UserEvent();
    userEvent.Connection = xdsEvent.lConnection;
    if (xdsEvent.lpwstrDesc != System.IntPtr.Zero) {
      userEvent.Description = System.Runtime.InteropServices.Marshal.PtrToStringUni(xdsEvent.lpwstrDesc);
    }
    userEvent.Id = xdsEvent.uiId;
    userEvent.ModuleLineNumber = xdsEvent.uiModuleLineNumber;
    userEvent.ModuleName = new string(xdsEvent.wszModuleName);
    userEvent.SubClass = xdsEvent.uiSubClass;
    userEvent.TimeStampMicroSec = xdsEvent.uiTimeStampMicroSec;
    userEvent.TimeStampSec = xdsEvent.uiTimeStampSec;
    userEvent.Version = xdsEvent.uiVersion;
    if (xdsEvent.byData != System.IntPtr.Zero) {
      userEvent.Data = new byte[(int)xdsEvent.uiDataLength];
      System.Runtime.InteropServices.Marshal.Copy(xdsEvent.byData, userEvent.Data, 0, (int)xdsEvent.uiDataLength);
    }
    // The broadcast runs on whatever thread the driver uses to invoke the callback, so handlers
    // execute on that thread.
    BroadcastUserEvent(userEvent);
    return true;
  }
}

/// <summary>This is a specialization of the event data type and at its essence is a string dependent event type</summary>
[System.Serializable]
public class EventStringData : Event {
  /// <summary>This member, used in lieu of the EventByteData, mandates a string return value from all listeners, useful for reducing serialization of complex events from the dll to csharp</summary>
  private string m_strData;

  /// <summary>This member, used in lieu of the EventByteData, mandates a string return value from all listeners, useful for reducing serialization of complex events from the dll to csharp</summary>
  public string Data {
    // For an ErrorEvent built by EventManager, this is the ANSI text decoded from the native data
    // buffer, or null when the driver sent no data.
    get { return m_strData; }
    set { m_strData = value; }
  }
}

/// <summary>This event indicates an event originated by the framework and not the instrument itself. Simply, it is an event by the translator layer.</summary>
public sealed class FrameworkEvent : EventByteData {
  /// <summary>This specified the framework event id for raw send translations that are sent from the DLL and include the description on how to activate the frame</summary>
  public const int ID_FRAMEWORK_RAW_SEND = 12;

  /// <summary>This specified the framework event id for raw receive translations that are broadcast back through the callback containers and is a raw data version of all data moving through the sockets</summary>
  public const int ID_FRAMEWORK_RAW_RECEIVE = 13;
}

/// <summary>This event carries the bytes of a message received from the instrument.</summary>
public sealed class MessageReceivedEvent : EventByteData {
}

/// <summary>This event carries a user event raised through the driver, with its bytes.</summary>
public sealed class UserEvent : EventByteData {
}
}
