using System;
using System.Collections.Generic;
using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// The Configuration interface provides mechanisms for getting properties from
    /// a given source.  The underlying source may be different XML schematics, flat
    /// files, or databases.  Any source that can deliver the requested properties works.
    /// Classes implementing the Configuration interface must follow the specifics of
    /// the DTD for the SQLConfiguration package.
    /// </summary>
    public interface Configuration
    {


        /// <summary> Get a configuration attribute's value from an underlying source</summary>
        /// <param name="propertyName">- the name of the property to look for within the
        /// underlying source.  If the property is not found an empty string is returned.
        /// if more than one property, seperate with a ".".
        /// </param>
        /// <returns> <code>String</code> - the value of the selected property.  If the
        /// property is not found in the underlying source, an empty string is
        /// returned.
        /// </returns>
        string get(string propertyName);

        /// <summary> Get all configuration elements from a source matching a criteria.  The
        /// property name should be as detailed possible with "."'s (if required) to
        /// seperate the elements that is neccessary to build the property, based on the
        /// propertyLookup string.  The attribute name is not pecified.
        /// </summary>
        /// <param name="propertyName">- the name of the property to look for within the
        /// underlying source.  If the property is not found an empty string is returned.
        /// if more than one property, seperate with a ".".
        /// </param>
        /// <returns> <code>String[]</code> containing all the
        /// configuration attribute values for the given propertyLookup.
        /// If there are no configuration elements the
        /// array will be empty.
        /// </returns>
        string[] getAll(string propertyName);

        /// <summary> Get all configuration elements from a source matching a criteria.  The
        /// property name should be as detailed possible with "."'s (if required) to
        /// seperate the elements that is neccessary to build the property, based on the
        /// propertyLookup string.  The attribute name is not specified.
        /// </summary>
        /// <param name="propertyName">- property name pattern for fetching
        /// configuration elements.  See above.
        /// </param>
        /// <returns> <code>int[]</code> containing arrays of all the
        /// configuration values for the given propertyLookup.
        /// If there are no configuration elements the arrays will be empty.
        /// </returns>
        int[] getInts(string propertyName);

        /// <summary>
        /// Same lookup as getInts, yielding longs.
        /// </summary>
        long[] getLongs(string propertyName);

        /// <summary> Get all configuration elements from a source matching a criteria.  The
        /// property name should be as detailed possible with "."'s (if required) to
        /// seperate the elements that is neccessary to build the property, based on the
        /// propertyLookup string.  The attribute name is not specified.
        /// </summary>
        /// <param name="propertyName">- property name pattern for fetching configuration elements.  
        /// See above.</param>
        /// <returns> <code>double[]</code> containing arrays of all the
        /// configuration values for the given propertyLookup.
        /// If there are no configuration elements the arrays will be empty.
        /// </returns>
        double[] getDoubles(string propertyName);

        /// <summary>
        /// Same lookup as getInts, yielding booleans.
        /// </summary>
        bool[] getBooleans(string propertyName);

        /// <summary> Get a configuration attribute's value from an underlying source</summary>
        /// <param name="propertyName">- the name of the property to look for within the
        /// underlying source.  If the property is not found an empty string is returned.
        /// if more than one property, seperate with a ".".
        /// </param>
        /// <param name="defaultValue">a String object containing the default for this 
        /// configuration item</param>
        /// <returns> <code>String</code> - the value of the selected property.  If the
        /// property is not found in the underlying source, an empty string is
        /// returned.
        /// </returns>
        string get(string propertyName, string defaultValue);

        /// <summary> Get a configuration attribute's value from an underlying source</summary>
        /// <param name="propertyName">- the name of the property to look for within the
        /// underlying source.  If the property is not found an empty string is returned.
        /// if more than one property, seperate with a ".".
        /// </param>
        /// <param name="defaultValue">a int value for the return default
        /// </param>
        /// <returns> <code>int</code> - the value of the selected property.  If the
        /// property is not found in the underlying source, the defaultValue is returned.
        /// </returns>
        int? getInt(string propertyName);
        /// <summary>
        /// The defaultValue described above belongs to this overload and is returned when the
        /// property is not found. The nullable form before it takes only the name.
        /// </summary>
        int getInt(string propertyName, int defaultValue);

        /// <summary>
        /// The long, double and boolean accessors below repeat the getInt pair: a nullable form
        /// that takes only the name, and a form that takes a default.
        /// </summary>
        long? getLong(string propertyName);
        long getLong(string propertyName, long defaultValue);

        double? getDouble(string propertyName);
        double getDouble(string propertyName, double defaultValue);

        bool? getBoolean(string propertyName);
        bool getBoolean(string propertyName, bool defaultValue);

        /// <summary>
        /// Returns nested configurations, one for each element with the given name.
        /// </summary>
        Configuration[] getElement(String ElementName);

        /// <summary>
        /// Stores value under name.
        /// </summary>
        void put(String name, object value);

        String getProperty(String name);
        /// <summary>
        /// All properties as name/value pairs.
        /// </summary>
        KeyValuePair<string, string>[] getProperties();
    }
}
