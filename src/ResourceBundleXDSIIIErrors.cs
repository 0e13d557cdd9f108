using AlraLio.Localization;
using System.Resources;

namespace AlraLio.XdsIII
{
    /// <summary>
    /// ResourceBundle for XdsIII Errors and their respective descriptions.
    /// </summary>
    public class ResourceBundleXDSIIIErrors : ResourceBundle
    {
		/// <summary>
		/// Manifest name of the embedded error-description resource this bundle reads.
		/// </summary>
		private const string RESX_LOCATION = "AlraLio.XdsIII.XDSIII_ErrorIDStrings" ;
        private static ResourceBundleXDSIIIErrors m_resourceBundle = null;

        /// <summary>
		/// Default constructor.  Private per Singleton pattern.
		/// </summary>
        private ResourceBundleXDSIIIErrors() : base() { }

        /// <summary>
        /// Solely class method used to invoke the construction of XDSIIIErrors ResourceBundle
        /// </summary>
        /// <returns></returns>
        public static ResourceBundle GetResourceBundleXDSIIIErrors()
        {
            // Lazy singleton without locking; two threads calling first at the same time could
            // each build an instance.
            if (m_resourceBundle == null)
            {
                m_resourceBundle = new ResourceBundleXDSIIIErrors();
            }
            return m_resourceBundle;
        }

        /// <summary>
        /// Provide definition for XDSIIIErrors resource bundle by overriding the abstract method
        /// from the base class 
        /// </summary>
        /// <returns></returns>
        protected override string GetResXStringLocation()
        {
            return RESX_LOCATION;
        }

        /// <summary>
        /// Defines if the class should throw an exception if the key is not found.  This is configurable
        /// in the event the resource bundle will not be defined all the time.
        /// </summary>
        /// <returns></returns>
        protected override bool ShouldThrowIfKeyNotFound()
        {
            // A missing error key throws rather than returning a fallback, so every error ID
            // looked up must exist in the resource.
            return true;
        }
    }
}
