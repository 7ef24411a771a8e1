/*
 * Reads digital input readings that one CAN node sends as transmit-PDO 2 frames and stores each
 * one as a double property for one of eight ports. ProcessReply runs on the receiving side. It
 * filters frames by packet type, sender and index, queues the ones that pass on an unbounded
 * channel and marks them handled. ProcessDigitalInputReading consumes the channel: it first offers
 * each frame to PreviewDigitalInputCanData subscribers, then decodes the value into the property
 * selected by the frame's Index. Dispose stops further queuing and disposes the channel.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Properties;
using JS.Common;
using JS.Common.Units;
using JS.Common.ValueParsers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Device.Actuators.Commands
{
    public sealed class DigitalInputDataTpdoCommand : TpdoCommand
    {
        #region Private Members                                                                         
        private readonly IVCGModule _device;
        private readonly DataChannel<CanData> _sensorDataChannel;
        private bool _isDisposed;
        /// <summary>
        /// Scratch buffer reused for every decoded frame, so its contents belong to the frame
        /// currently being processed.
        /// </summary>
        private readonly byte[] _sensorValueBuffer = new byte[4];
        #endregion

        #region Constructors                                                                            
        public DigitalInputDataTpdoCommand(IVCGModule device, byte senderNodeId) :
            base(CustomCommandsHelper.GetTpdo2CommandKey(senderNodeId), device, senderNodeId)
        {
            _device = device;
            // Maps the node id to a one-based module number: node 64 gives module 1, node 66 gives
            // module 3.
            var moduleId = senderNodeId - 64 + 1;

            var readingFlowProperties = new List<DeviceProperty<double>>();

            // Runs for ports 0 through 7 and builds eight properties; list position equals the
            // DigitalInputPort value and the frame Index used when storing readings.
            for (var i = 0; i <= (int)DigitalInputPort.DigitalInputPort8; ++i)
            {
                // The key uses i + 1 (port 0 of node 64 becomes "DigitalInput1.1Reading"), while
                // the caption below is formatted with i unchanged.
                var key = $"DigitalInput{moduleId}.{i + 1}Reading";
                var caption = string.Format(Resources.DigitalInputReadingDataSourceName, moduleId, i);

                var property = new DeviceProperty<double>(key, caption, formatter: new DecimalValueFormatter(4),
                    units: new DevicePropertyUnits(Unit.Hertz, Unit.Hertz, Unit.Hertz), value: 0);

                readingFlowProperties.Add(property);

            }

            DigitalInputReadingProperties = readingFlowProperties;

            // Created after the properties exist, so the consumer can never see an empty list.
            _sensorDataChannel = DataChannel.CreateUnbounded<CanData>(ProcessDigitalInputReading);
        }
        #endregion

        #region Properties                                                                              
        public IReadOnlyList<DeviceProperty<double>> DigitalInputReadingProperties { get; }
        #endregion

        public override void Dispose()
        {
            // Repeated calls return here, so the channel is disposed only once.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            _sensorDataChannel.Dispose();
        }

        #region Methods                                                                                 
        private Task ProcessDigitalInputReading(CanData data, CancellationToken token)
        {
            // Event args are built only when there is a subscriber; a subscriber that sets Handled
            // skips the decode and the property update.
            if (PreviewDigitalInputCanData is not null)
            {
                var eventArgs = new DigitalInputCanDataReceivedEventArgs(data);

                PreviewDigitalInputCanData?.Invoke(this, eventArgs);

                if (eventArgs.Handled)
                {
                    return Task.CompletedTask;
                }
            }

            // The reading sits in payload bytes 1 to 4, and byte 0 is skipped; Slice throws if the
            // payload has fewer than five bytes.
            var registerValueBytes = data.Data.AsSpan().Slice(1, 4);

            registerValueBytes.CopyTo(_sensorValueBuffer);

            var digitalInputReading = EndianAwareBitConverter.ToSingle(_sensorValueBuffer, 0);

            // Index was checked to be at most 7 in ProcessReply, so it always selects one of the
            // eight properties.
            DigitalInputReadingProperties[(int)data.Index].TrySetValue(digitalInputReading);

            return Task.CompletedTask;
        }

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
            if (_isDisposed)
            {
                return;
            }

            if (args.Data.PacketType != PacketType.TransmitPDO2)
            {
                return;
            }

            // ReceiverNodeId holds the sender node given to the constructor, so only that node's
            // frames pass.
            if (args.Data.Sender != ReceiverNodeId)
            {
                return;
            }

            // Indexes above 7 are left unhandled for other commands to take.
            if (args.Data.Index > (int)DigitalInputPort.DigitalInputPort8)
            {
                return;
            }

            _sensorDataChannel.Write(args.Data);

            // Handled is set once the frame is queued, so the property value changes later, when
            // the channel processes it.
            args.Handled = true;
        }
        #endregion

        #region Events                                                                                  
        public event EventHandler<DigitalInputCanDataReceivedEventArgs> PreviewDigitalInputCanData;
        #endregion
    }
}
