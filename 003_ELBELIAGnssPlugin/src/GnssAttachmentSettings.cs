/*
 * XML-serializable snapshot of a GNSS attachment's settings, including its module settings.
 * GetSettingsFromDevice copies values out of a live device, and Serialize and Deserialize write
 * and read that snapshot as a file. LoadAllSettings pushes the values back into a device. The type
 * is marked obsolete.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace ELBELIA.Gnss.Plugin
{
    [Obsolete("GNSS plugin is using the DeviceSettings class instead which is more dynamic") ]
    [Serializable]
    [XmlRoot(ElementName = "GNSSSettings", Namespace = "urn:velviza:plugin:gnssattachmentsettings", IsNullable = false)]
    public class GnssAttachmentSettings
    {
        /// <summary>
        /// Lazily built on first access to Defaults, then shared by all callers.
        /// </summary>
        private static GnssAttachmentSettings _defaults;

        public int BaudRate { get; set; }
        public GnssCollectionType CollectionType { get; set; }
        public int CommunicationDelay { get; set; }

        public static GnssAttachmentSettings Defaults
        {
            get
            {
                // The same instance is returned on every call, so a caller that mutates it changes
                // the defaults every later caller sees. PortName is not set here and stays null.
                _defaults = _defaults ?? new GnssAttachmentSettings
                {
                    LengthOffset = 0,
                    WidthOffset = 0,
                    CollectionType = GnssCollectionType.PlotEvents,
                    GnssModuleSettings = GnssModuleSettings.Defaults,
                    BaudRate = 115200,
                    CommunicationDelay = 50
                };

                return _defaults;
            }
        }

        public GnssModuleSettings GnssModuleSettings { get; set; }

        public double LengthOffset { get; set; }
        public string PortName { get; set; }
        public bool PPSEnabled { get; set; }
        public ReceiverType ReceiverType { get; set; }
        public double WidthOffset { get; set; }

        public static GnssAttachmentSettings Deserialize(string filePath)
        {
            // FileMode.Open throws if the file does not exist. FileShare.Read lets other readers
            // open the file at the same time.
            using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read))
            {
                var xmlSerializer = new XmlSerializer(typeof(GnssAttachmentSettings));
                var settings = (GnssAttachmentSettings)xmlSerializer.Deserialize(stream);
                return settings;
            }
        }

        public static GnssAttachmentSettings GetSettingsFromDevice(GnssAttachment device)
        {
            var settings = new GnssAttachmentSettings
            {
                LengthOffset = device.LengthOffset,
                WidthOffset = device.WidthOffset,
                CollectionType = device.CollectionType,
                GnssModuleSettings = GnssModuleSettings.GetSettingsFromModule(device.GnssModule),
                BaudRate = device.BaudRate,
                PortName = device.PortName,
                CommunicationDelay = device.CommunicationDelay,
                PPSEnabled = device.PPSEnabled,
                ReceiverType = device.ReceiverType,
            };

            return settings;
        }

        public static void Serialize(string filePath, GnssAttachmentSettings settings)
        {
            // An empty path is rejected the same way as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            // FileMode.Create overwrites any existing file at this path.
            using (Stream stream = new FileStream(filePath, FileMode.Create))
            {
                // Mapping the empty prefix to the root namespace writes it as the default xmlns,
                // so elements carry no prefix.
                var ns = new XmlSerializerNamespaces();
                ns.Add("", "urn:velviza:plugin:gnssattachmentsettings");
                var xmlSerializer = new XmlSerializer(typeof(GnssAttachmentSettings));
                xmlSerializer.Serialize(stream, settings, ns);
            }
        }

        /// <summary>
        /// Offsets and the communication delay go through the device's manager with
        /// TrySetPropertyValue. Collection type and PPS go through SetSetting. Port, baud rate and
        /// receiver type are assigned directly. Module settings are skipped when null.
        /// </summary>
        public void LoadAllSettings(GnssAttachment device)
        {
            device.Manager.TrySetPropertyValue(device.Manager.LengthOffsetPropertyName, LengthOffset, true);
            device.Manager.TrySetPropertyValue(device.Manager.WidthOffsetPropertyName, WidthOffset, true);

            device.SetSetting(device.CollectionTypePropertyName, CollectionType, true);

            device.PortName = PortName;
            device.BaudRate = BaudRate;
            device.ReceiverType = ReceiverType;

            device.Manager.TrySetPropertyValue(GnssPluginManager.CommunicationDelayPropertyName, CommunicationDelay, true);

            // The property name comes from the lambda expression, so renaming PPSEnabled keeps
            // this key in step.
            device.SetSetting(ExpressionExtensions.GetPropertyName(() => device.PPSEnabled), PPSEnabled, true);

			GnssModuleSettings?.LoadAllSettings(device.GnssModule);
        }
    }
}
