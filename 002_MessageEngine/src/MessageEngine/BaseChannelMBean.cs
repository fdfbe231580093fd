/*
 * Lets a channel's host, port and connection state be read, set and controlled.
 */
using System;

namespace MessageEngine
{
    public interface BaseChannelMBean
    {
        string getHost();
        void setHost(String host);
        int getPort();
        void setPort(int port);
        bool isConnected();
        bool connect();
        void disconnect();
        void reconnect();
    }
}
