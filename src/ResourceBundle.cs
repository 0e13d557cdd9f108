using System.Collections.Generic;
using System.Resources;

namespace AlraLio.Localization
{
    /// <summary>
    /// Base class of a bundle of strings read from an embedded resource of the subclass's assembly.
    /// </summary>
    public abstract class ResourceBundle
    {
        private ResourceManager m_Resources;

        /// <summary>
        /// Default constructor.  Binds the bundle to the resource named by the subclass.
        /// </summary>
        protected ResourceBundle()
        {
            m_Resources = new ResourceManager(GetResXStringLocation(), GetType().Assembly);
        }

        /// <summary>
        /// Looks up the string stored under the key.
        /// </summary>
        /// <param name="key">The key of the string</param>
        /// <returns>The string, or null when the key is not there and the bundle does not throw</returns>
        public string GetString(string key)
        {
            string strValue = m_Resources.GetString(key);
            if (strValue == null && ShouldThrowIfKeyNotFound())
            {
                throw new KeyNotFoundException("Key not found in " + GetResXStringLocation() + ": " + key);
            }
            return strValue;
        }

        /// <summary>
        /// Manifest name of the embedded resource, without its .resources ending.
        /// </summary>
        /// <returns></returns>
        protected abstract string GetResXStringLocation();

        /// <summary>
        /// Whether GetString throws for a key that is not found.
        /// </summary>
        /// <returns></returns>
        protected abstract bool ShouldThrowIfKeyNotFound();
    }
}
