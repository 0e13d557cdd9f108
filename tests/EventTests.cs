/*
 * xunit tests of the event types and the XDS III error bundle: lookups by key, including the throw
 * for an unknown key, the ToString format, how the time stamp is combined, and how Clone copies.
 */
using System.Collections.Generic;
using AlraLio.XdsIII;
using Xunit;

public class EventTests
{
    [Fact]
    public void ErrorBundleLooksUpDescriptionsAndThrowsForUnknownKey()
    {
        var bundle = ResourceBundleXDSIIIErrors.GetResourceBundleXDSIIIErrors();
        Assert.Contains("sheet length", bundle.GetString("1011"));
        Assert.Contains("aborted", bundle.GetString("8198"));
        // The throw, not a null result, is expected, and its message must name the missing key.
        var ex = Assert.Throws<KeyNotFoundException>(() => bundle.GetString("4242"));
        Assert.Contains("4242", ex.Message);
    }

    [Fact]
    public void ToStringJoinsTypeConnectionIdAndSubClass()
    {
        var errorEvent = new ErrorEvent { Connection = 7, Id = 3, SubClass = 1 };
        Assert.Equal("ErrorEvent 7:3:1", errorEvent.ToString());
    }

    [Fact]
    public void TimeStampTotalAddsMicrosecondsAsFraction()
    {
        var userEvent = new UserEvent { TimeStampSec = 12, TimeStampMicroSec = 500000 };
        // 12 + 500000 / 1000000 = 12.5, so the microseconds are a fraction of a second.
        Assert.Equal(12.5, userEvent.TimeStampTotal);
    }

    [Fact]
    public void CloneCopiesFieldsAndSharesData()
    {
        var original = new MessageReceivedEvent { Connection = 5, Id = 9, Description = "d", Data = new byte[] { 1, 2 } };
        var copy = (MessageReceivedEvent)original.Clone();
        Assert.NotSame(original, copy);
        Assert.Equal(5, copy.Connection);
        Assert.Equal(9u, copy.Id);
        Assert.Equal("d", copy.Description);
        // Clone is shallow: the copy holds the same array, so writing to copy.Data also changes
        // original.Data.
        Assert.Same(original.Data, copy.Data);
    }
}
