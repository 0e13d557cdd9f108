/*
 * xunit tests driving InstrumentConnection through create, reconnect, connect, send, listener and
 * teardown, checking return values, ref outputs and the events that reach listeners. Connected
 * gives most tests a USB ICP link that is already connected. The tests expect each sent message to
 * come back as a MessageReceivedEvent carrying the sent bytes, with one raw-send and one
 * raw-receive FrameworkEvent. Messages of the form "ERROR id text" or "USER id text" are expected
 * to become ErrorEvents or UserEvents. Tests declared with using var dispose at method end; the
 * teardown test disposes by hand.
 */
using System.Collections.Generic;
using System.Text;
using AlraLio.XdsIII;
using Xunit;

// EventManager's flags and instance are static: every test of the driver stays in this one class,
// which xunit runs as one collection, one test at a time.
public class InstrumentConnectionTests
{
    /// <summary>
    /// Both steps are asserted, so a test built on this helper fails at setup rather than later
    /// with a confusing send failure.
    /// </summary>
    private static InstrumentConnection Connected()
    {
        var conn = new InstrumentConnection();
        Assert.True(conn.CreateXdsUSBConnection(1, "SN-1", EProtocol.PROTOCOL_ICP));
        Assert.True(conn.Connect());
        return conn;
    }

    [Fact]
    public void CreateEachKindOnceAndRefuseEmptyTarget()
    {
        // Starting at -1 makes the Equal(0) below prove that the call wrote the code.
        int iReturnCode = -1;
        using var usb = new InstrumentConnection();
        Assert.True(usb.CreateXdsUSBConnection(1, "SN-1", EProtocol.PROTOCOL_ICP));
        // A second create on the same instance is refused even with a different serial number: one
        // handle per instance.
        Assert.False(usb.CreateXdsUSBConnection(1, "SN-2", EProtocol.PROTOCOL_ICP));
        using var serial = new InstrumentConnection();
        Assert.True(serial.CreateXdsSerialConnection("COM1", 9600, EParity.NO_PARITY, 8, EStopBits.ONE_STOPBIT, false, EProtocol.PROTOCOL_RCI));
        Assert.NotEqual(usb.GetConnectionHandle(), serial.GetConnectionHandle());
        using var usbEx = new InstrumentConnection();
        Assert.True(usbEx.CreateXdsUSBConnectionEx(1, "SN-1", EProtocol.PROTOCOL_ICP, "", ref iReturnCode));
        Assert.Equal(0, iReturnCode);
        using var serialEx = new InstrumentConnection();
        Assert.True(serialEx.CreateXdsSerialConnectionEx("COM2", 9600, EParity.NO_PARITY, 8, EStopBits.ONE_STOPBIT, true, EProtocol.PROTOCOL_RCI, "", ref iReturnCode));
        using var ethernetEx = new InstrumentConnection();
        Assert.True(ethernetEx.CreateXdsEthernetConnectionEx("localhost", 5000, EProtocol.PROTOCOL_BCP, "", ref iReturnCode));
        using var empty = new InstrumentConnection();
        // An empty port name is refused, and the handle stays 0, the value used throughout these
        // tests for "no handle".
        Assert.False(empty.CreateXdsSerialConnection("", 9600, EParity.NO_PARITY, 8, EStopBits.ONE_STOPBIT, false, EProtocol.PROTOCOL_RCI));
        Assert.Equal(0L, empty.GetConnectionHandle());
    }

    [Fact]
    public void RefusedExCreateReturnsFalseWithReturnCode()
    {
        // Starting at 0 makes NotEqual prove that the refusal wrote a nonzero code.
        int iReturnCode = 0;
        using var conn = new InstrumentConnection();
        Assert.False(conn.CreateXdsUSBConnectionEx(1, "", EProtocol.PROTOCOL_ICP, "", ref iReturnCode));
        Assert.NotEqual(0, iReturnCode);
        Assert.Equal(0L, conn.GetConnectionHandle());
        // A refused create leaves the instance usable; the later success resets the code to 0.
        Assert.True(conn.CreateXdsUSBConnectionEx(1, "SN-1", EProtocol.PROTOCOL_ICP, "", ref iReturnCode));
        Assert.Equal(0, iReturnCode);
    }

    [Fact]
    public void ReconnectNeedsACreatedHandle()
    {
        using var conn = new InstrumentConnection();
        // Reconnecting with no created handle fails.
        Assert.False(conn.ReconnectUSB(1, "SN-1", EProtocol.PROTOCOL_ICP));
        Assert.True(conn.CreateXdsUSBConnection(1, "SN-1", EProtocol.PROTOCOL_ICP));
        Assert.True(conn.ReconnectUSB(1, "SN-1", EProtocol.PROTOCOL_ICP));
        // One handle created over USB is expected to reconnect as serial and then as Ethernet.
        Assert.True(conn.ReconnectSerial("COM1", 9600, EParity.NO_PARITY, 8, EStopBits.ONE_STOPBIT, false, EProtocol.PROTOCOL_RCI));
        Assert.True(conn.ReconnectEthernet("localhost", 5000, EProtocol.PROTOCOL_BCP));
        Assert.False(conn.ReconnectEthernet("", 5000, EProtocol.PROTOCOL_BCP));
    }

    [Fact]
    public void SendWithoutConnectFailsWithErrorEvent()
    {
        using var conn = new InstrumentConnection();
        // Connect before any create fails.
        Assert.False(conn.Connect());
        Assert.True(conn.CreateXdsUSBConnection(1, "SN-1", EProtocol.PROTOCOL_ICP));
        var errors = new List<ErrorEvent>();
        conn.AddErrorListener(errors.Add);
        // Created but not connected: the send fails and raises exactly one ErrorEvent.
        Assert.False(conn.SendAsync("HELLO"));
        Assert.Single(errors);
        Assert.True(conn.Connect());
        Assert.True(conn.SendAsync("HELLO"));
        Assert.True(conn.Disconnect());
        // After Disconnect the send fails again, bringing the error count to 2.
        Assert.False(conn.SendAsync("HELLO"));
        Assert.Equal(2, errors.Count);
    }

    [Fact]
    public void SendAsyncReachesMessageAndFrameworkListeners()
    {
        using var conn = Connected();
        var messages = new List<MessageReceivedEvent>();
        var frames = new List<FrameworkEvent>();
        conn.AddMessageReceivedListener(messages.Add);
        conn.AddFrameworkListener(frames.Add);
        Assert.True(conn.SendAsync("PING +1"));
        Assert.True(conn.SendAsync(new byte[] { 0x41, 0x42 }, 0, EIcpMessageType.XDS_DATA));
        Assert.Equal(2, messages.Count);
        Assert.Equal("PING +1", Encoding.ASCII.GetString(messages[0].Data));
        Assert.Equal(new byte[] { 0x41, 0x42 }, messages[1].Data);
        Assert.Equal(conn.GetConnectionHandle(), messages[0].Connection);
        // ModuleName may carry trailing NUL characters, so they are trimmed before comparing.
        Assert.Equal("XdsIII", messages[0].ModuleName.TrimEnd('\0'));
        // Each send yields a send event followed by a receive event, so two sends give this fixed
        // order of four.
        Assert.Equal(new uint[] { FrameworkEvent.ID_FRAMEWORK_RAW_SEND, FrameworkEvent.ID_FRAMEWORK_RAW_RECEIVE, FrameworkEvent.ID_FRAMEWORK_RAW_SEND, FrameworkEvent.ID_FRAMEWORK_RAW_RECEIVE }, frames.ConvertAll(e => e.Id));
        // frames[1] is the receive for the first send and carries the same text that was sent.
        Assert.Equal("PING +1", Encoding.ASCII.GetString(frames[1].Data));
    }

    [Fact]
    public void SendAndReceiveFillsBufferUpToItsLength()
    {
        using var conn = Connected();
        var frames = new List<FrameworkEvent>();
        conn.AddFrameworkListener(frames.Add);
        byte[] byReply = new byte[3];
        // uiStatus starts at 9 so the later 0 proves it was written.
        uint uiReceived = 0, uiStatus = 9;
        Assert.True(conn.SendAndReceive("Q+ERY", byReply, 100, ref uiReceived, ref uiStatus));
        // Five characters go out but only 3 fit the reply buffer: received is 3, the text is
        // "Q+E", and nothing is written past the buffer.
        Assert.Equal(3u, uiReceived);
        Assert.Equal(0u, uiStatus);
        Assert.Equal("Q+E", Encoding.ASCII.GetString(byReply));
        // A synchronous exchange still raises one send and one receive framework event.
        Assert.Equal(2, frames.Count);
    }

    [Fact]
    public void ListenersAreAddedRemovedAndNullIsRejected()
    {
        using var conn = Connected();
        int iCalls = 0;
        ErrorDelegate onError = e => iCalls++;
        MessageReceivedDelegate onMessage = e => iCalls++;
        FrameworkDelegate onFramework = e => iCalls++;
        UserDelegate onUser = e => iCalls++;
        conn.AddErrorListener(onError);
        conn.AddMessageReceivedListener(onMessage);
        conn.AddFrameworkListener(onFramework);
        conn.AddUserListener(onUser);
        conn.BroadcastErrorEvent(new ErrorEvent());
        conn.BroadcastMessageReceivedEvent(new MessageReceivedEvent());
        conn.BroadcastFrameworkEvent(new FrameworkEvent());
        conn.BroadcastUserEvent(new UserEvent());
        // Each direct broadcast reaches its one listener once: four calls.
        Assert.Equal(4, iCalls);
        conn.RemoveErrorListener(onError);
        conn.RemoveMessageReceivedListener(onMessage);
        conn.RemoveFrameworkListener(onFramework);
        conn.RemoveUserListener(onUser);
        conn.SendAsync("ERROR 5 x");
        conn.SendAsync("USER 5 x");
        conn.SendAsync("PING");
        // After removal, sends that would raise error, user, message and framework events leave
        // the count unchanged.
        Assert.Equal(4, iCalls);

        // The expected text is read from the library's own resources, and NotNull keeps the test
        // from passing with two nulls.
        string strExpected = new System.Resources.ResourceManager("AlraLio.XdsIII.Strings", typeof(EventManager).Assembly).GetString("IDS_NULL_DELEGATE");
        Assert.NotNull(strExpected);
        // A null delegate throws NullReferenceException carrying that text, both on add and on
        // remove.
        Assert.Equal(strExpected, Assert.Throws<System.NullReferenceException>(() => conn.AddUserListener(null)).Message);
        Assert.Equal(strExpected, Assert.Throws<System.NullReferenceException>(() => conn.RemoveErrorListener(null)).Message);
    }

    [Fact]
    public void ErrorAndUserMessagesBecomeEventsAndLastError()
    {
        using var conn = Connected();
        // uiSubClass starts at 7 so the final 0 proves GetLastError wrote it.
        uint uiId = 0, uiSubClass = 7;
        // Returns false while no error has been seen.
        Assert.False(conn.GetLastError(ref uiId, ref uiSubClass));
        var errors = new List<ErrorEvent>();
        var users = new List<UserEvent>();
        conn.AddErrorListener(errors.Add);
        conn.AddUserListener(users.Add);
        Assert.True(conn.SendAsync("ERROR 42 motor stalled"));
        Assert.True(conn.SendAsync("USER 3 lid open"));
        ErrorEvent error = Assert.Single(errors);
        Assert.Equal(42u, error.Id);
        Assert.Equal("motor stalled", error.Description);
        // The words after the id become both Description and Data, here a string.
        Assert.Equal("motor stalled", error.Data);
        UserEvent user = Assert.Single(users);
        Assert.Equal(3u, user.Id);
        // UserEvent Data is bytes, so it is decoded before comparing.
        Assert.Equal("lid open", Encoding.ASCII.GetString(user.Data));
        Assert.True(conn.GetLastError(ref uiId, ref uiSubClass));
        Assert.Equal(42u, uiId);
        Assert.Equal(0u, uiSubClass);
    }

    [Fact]
    public void InvalidSheetLengthIsHeldAndMeasurementAbortedFlagged()
    {
        using var conn = Connected();
        // The flags are static and may be left set by earlier tests in this class, so they are
        // cleared first.
        EventManager.InvalidSheetLengthReceived = false;
        EventManager.MeasurementAbortedReceived = false;
        var errors = new List<ErrorEvent>();
        conn.AddErrorListener(errors.Add);
        conn.SendAsync("ERROR 1011 sheet too short");
        // Error 1011 is held rather than broadcast; only the flag records it.
        Assert.Empty(errors);
        Assert.True(EventManager.InvalidSheetLengthReceived);
        Assert.False(EventManager.MeasurementAbortedReceived);
        // The explicit broadcast delivers the held 1011 error to the listener.
        EventManager.GetInstance().BroadcastInvalidSheetLengthErrorForRealsThisTime();
        Assert.Equal(1011u, Assert.Single(errors).Id);
        conn.SendAsync("ERROR 5 8198");
        Assert.Equal(2, errors.Count);
        // An error with id 5 and text 8198 is broadcast normally, making the count 2, and sets the
        // aborted flag.
        Assert.True(EventManager.MeasurementAbortedReceived);
    }

    [Fact]
    public void TimeoutAndTerminatorReturnPreviousValues()
    {
        using var conn = Connected();
        // SetMsgTimeout returns the previous value: the first call gives the default, and
        // restoring it returns 250.
        int iFirst = conn.SetMsgTimeout(250);
        Assert.Equal(250, conn.SetMsgTimeout(iFirst));
        // The default terminator is STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR; each call returns
        // the one it replaces.
        Assert.Equal(EMessageTerminator.STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR, conn.SetMsgTerminator(EMessageTerminator.CRLF_TERMINATOR));
        Assert.Equal(EMessageTerminator.CRLF_TERMINATOR, conn.SetMsgTerminator(EMessageTerminator.CR_TERMINATOR));
        using var none = new InstrumentConnection();
        // With no handle, the setters report -1 and INVALID_TERMINATOR.
        Assert.Equal(-1, none.SetMsgTimeout(250));
        Assert.Equal(EMessageTerminator.INVALID_TERMINATOR, none.SetMsgTerminator(EMessageTerminator.CR_TERMINATOR));
    }

    [Fact]
    public void DestroyAndDisposeDropHandleAndEvents()
    {
        var conn = Connected();
        var messages = new List<MessageReceivedEvent>();
        conn.AddMessageReceivedListener(messages.Add);
        // Destroy zeroes the handle, so the next send fails.
        conn.DestroyConnection();
        Assert.Equal(0L, conn.GetConnectionHandle());
        Assert.False(conn.SendAsync("PING"));
        Assert.True(conn.CreateXdsUSBConnection(1, "SN-1", EProtocol.PROTOCOL_ICP));
        Assert.True(conn.Connect());
        Assert.True(conn.SendAsync("PING"));
        // The listener added before Destroy receives nothing after re-creating, so Destroy dropped
        // the registered listeners.
        Assert.Empty(messages);
        conn.Dispose();
        Assert.Equal(0L, conn.GetConnectionHandle());
        // A second Dispose must not throw.
        conn.Dispose();
    }
}
