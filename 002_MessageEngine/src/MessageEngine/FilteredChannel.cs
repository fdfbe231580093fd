using System.Collections.Generic;
using System.Linq;

namespace MessageEngine
{
    /**
 * takes incoming and outgoing messages through a chain of filters.
 * <br>
 * Nowadays most ISOChannels implements this interface, so if
 * you need to filter messages you can configure ISOChannels as well.
 * <br>
 * You can plug your own filters, either using setConfiguration() on a
 * filter enabled ISOChannel or by using methods addIncomingFilter and
 * addOutgoingFilter. Managing the order of filters is important.
 *
 * @see Configurable
 * @see ISOFilter
 */
    public interface FilteredChannel : ISOChannel, ISOSource
    {
        /**
        * adds a filter to the incoming filter chain
        * @param filter the filter to add
        * @since 1.3.3
        */
        void addIncomingFilter(ISOFilter filter);
        /**
        * adds a filter to the outgoing filter chain
        * @param filer the filter to add
        * @since 1.3.3
        */
        void addOutgoingFilter(ISOFilter filter);
        /**
        * adds a filter to both incoming/outgoing filter chains
        * @param filter the filter to add
        * @since 1.3.3
        */
        void addFilter(ISOFilter filter);
        /**
        * removes a filter from both incoming/outgoing filter chains
        * @param the filter to remove
        * @since 1.6
        */
        void removeFilter(ISOFilter filter);
        /**
        * removes a filter from the incoming chain
        * @param filter the filter to remove
        * @since 1.6
        */
        void removeIncomingFilter(ISOFilter filter);
        /**
        * removes a filter from the outgoing chain
        * @param filter the filter to remove
        * @since 1.6
        */
        void removeOutgoingFilter(ISOFilter filter);
        /**
        * @return ArrayList of incoming filters
        * @since 1.3.3
        */
        System.Collections.ArrayList getIncomingFilters();
        /**
        * @return ArrayList of outgoing filters
        * @since 1.3.3
        */
        System.Collections.ArrayList getOutgoingFilters();
        /**
        * @param filters list of incoming filters
        * @since 1.6
        */
        void setIncomingFilters(System.Collections.ICollection filters);
        /**
        * @param filters list of outgoing filters
        * @since 1.6
        */
        void setOutgoingFilters(System.Collections.ICollection filters);
    }
}
