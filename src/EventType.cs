namespace AlraLio.XdsIII
{
    public enum EventType
    {
        /// <summary>
        /// Numbering starts at 1, so a zero type does not match any member; MAX_XDSEVENT is a count
        /// marker, not a real event.
        /// </summary>
        XDSEVENT_ERROR = 1,             // Error Event
        XDSEVENT_MESSAGE_RECEIVED,        // Data Received Event
        XDSEVENT_FRAMEWORK,             // Framework State Event 
        XDSEVENT_USER,                  // User Event
        XDSEVENT_RESERVED1,             // Reserved Event 
        MAX_XDSEVENT                    // Maximum Number Of Event Types
    }
}
