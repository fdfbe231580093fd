using log4net;
using log4net.Config;
using log4net.Repository;
using MessageEngine;
using DALLEVO.PcPos.Infrastructure;
using System;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// Network transport. Only the IP address is configurable; the port is always Common.AldeFenPort.
    /// </summary>
    internal class AldefenNetwork : PcPos
    {
        internal string Ip;

        internal int Port;

        internal int AldefenDisposePermission;

        public AldefenNetwork(string ip)
            : base()
        {
            this.Port = Common.AldeFenPort;
            this.Ip = ip;
            this.AldefenDisposePermission = 0;
            this.ALDEFENMediaType = MediaType.Network;
            this.Creation();
        }

        public void SetIpPort(string ip)
        {
            if (ip != this.Ip)
            {
                Ip = ip;
                Port = Common.AldeFenPort;
                this.ReInitialization = true;
            }
            else
            {
                this.ReInitialization = false;
            }
        }

        public override void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            base.Initialization(language, timeout, asyncType);
            if (Channel == null)
            {
                Channel = new NetworkChannel(ReInitialization, Ip, Port, Pack, this.SepTimer);
                Channel.ALDEFENSerialDataReceived += new BaseChannel.ALDEFENSerialDataReceivedDelegate(this.ALDEFENSerialResultReceived);
            }
        }

        /// <summary>
        /// Connects first if needed so the dispose message can be sent. The result of connect is
        /// ignored and the send is attempted regardless; the disconnect runs even when the send
        /// fails. Exceptions are swallowed, and unlike
        /// AldefenCom, base.Dispose runs last, after the channel is gone.
        /// </summary>
        internal override void Dispose()
        {
            PcPosMsg PcPosMsgDispose = CreateDisposePcPosMsg(Pack);
             
            try
            {
                if (Channel != null)
                {
                    if (!Channel.isConnected())
                        if(Channel.connect()){}
                    try { Channel.send(PcPosMsgDispose); } catch (Exception) { }
                    Channel.disconnect();
                    Channel = null;
                    Port = 0;
                    Ip = string.Empty;
                }
            }
            catch (Exception) { }
            base.Dispose();
        } 
    }
}
