using System;

namespace MessageEngine
{
    /// <summary>
    /// Allow objects to set their attributes via a Configuration Object
    /// </summary>
    public interface Configurable
    {
        /// <summary>
        /// Receives the settings the object reads its attributes from.
        /// </summary>
        void setConfiguration(Configuration cfg);
    }
}
