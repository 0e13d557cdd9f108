namespace AlraLio.XdsIII
{
    public sealed class FrameworkEvent : EventByteData
    {

       
        /// <summary>
        /// Event IDs for raw traffic seen on the link, one for sending and one for receiving.
        /// </summary>
        public const int ID_FRAMEWORK_RAW_SEND = 0x0C;
        public const int ID_FRAMEWORK_RAW_RECEIVE = 0x0D;

        public FrameworkEvent()
            :base(){}
	}
}
