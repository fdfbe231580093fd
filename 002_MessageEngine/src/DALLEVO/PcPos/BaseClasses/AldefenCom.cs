using log4net;
using log4net.Config;
using log4net.Repository; 
using MessageEngine;
using DALLEVO.PcPos.Infrastructure;
using System;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// Serial transport. The port name and baud rate are the only settings that decide whether the
    /// channel must be rebuilt.
    /// </summary>
    internal class AldefenCom : PcPos
    {
        internal string PortName;

        internal int BaudRate;

        public AldefenCom(string comPort, int baudRate)
            : base()
        {
            this.BaudRate = baudRate;
            this.PortName = comPort;
            this.ReInitialization = true;
            this.ALDEFENMediaType = MediaType.Com;
            this.Creation();
        }

        /// <summary>
        /// Sets ReInitialization only when the port or baud rate changes; passing the current
        /// values clears it.
        /// </summary>
        public void SetComPort(string comPort, int baudRate)
        {
            if ((this.BaudRate != baudRate) || (this.PortName != comPort))
            {
                this.BaudRate = baudRate;
                this.PortName = comPort;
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
            // The channel is built once, on the first Initialization after creation or Dispose,
            // and it takes the ReInitialization value at that moment.
            if (Channel == null)
            {
                Channel = new SerialChannel(ReInitialization, PortName, BaudRate, Pack, this.SepTimer);
                Channel.ALDEFENSerialDataReceived += new BaseChannel.ALDEFENSerialDataReceivedDelegate(ALDEFENSerialResultReceived);
            }
        }

        /// <summary>
        /// Runs base.Dispose first, then sends the dispose message and disconnects. The disconnect
        /// runs even when the send fails; any exception from sending or disconnecting is
        /// swallowed, so this part never throws.
        /// </summary>
        internal override void Dispose()
        {
            base.Dispose();
            PcPosMsg PcPosMsgDispose = CreateDisposePcPosMsg(Pack);

            try
            {
                if (Channel != null)//چک کردن غیر نال بودن چنل
                {
                    try { Channel.send(PcPosMsgDispose); } catch (Exception) { }
                    Channel.disconnect();//قطع کردن ارتباط با دستگاه پوز
                    // Clearing the channel lets the next Initialization build a fresh one.
                    Channel = null;
                    BaudRate = 0;
                    PortName = string.Empty;
                }
            }
            catch (Exception) { }   
        }
    }
}
