/*
 * Reads values out of JSHOW responses, which are grouped per JshowType: enabled receiver modes,
 * the mask angle and this port's name. The dictionary overloads only read data that is already
 * parsed. The command overloads work from command.Response. GetEnabledModes sends the command
 * first when no response exists yet, while GetThisPortName returns null in that case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Devices.Hemisphere;

namespace GARRINIX.Devices.Hemisphere
{
    public static class JshowCommandExtensions
    {
        /// <summary>
        /// Returns null when there is no Modes entry. Otherwise each reply string maps to the JMode
        /// whose uppercased name equals it, e.g. "GPSONLY" maps to GpsOnly. Unknown strings are
        /// dropped and reply order is kept.
        /// </summary>
        public static IList<JMode> GetEnabledModes(this IReadOnlyDictionary<JshowCommand.JshowType,List<JshowResponse>> response)
        {
            var modeResponse = GetModes(response);
            if (modeResponse == null)
            {
                return null;
            }

            // allModes and allStringModes are built in the same order, so an index found in one
            // selects the matching value in the other.
            var allModes = Enum.GetValues(typeof (JMode)).Cast<JMode>().ToList();
            var allStringModes = allModes.Select(mode => mode.ToString().ToUpperInvariant()).ToList();
            var enabledModes = modeResponse.Data.Select(mode => allStringModes.IndexOf(mode)).Where(enabledModeIndex => enabledModeIndex >= 0).Select(enabledModeIndex => allModes[enabledModeIndex]).ToList();

            return enabledModes;
        }

        public static IList<JMode> GetEnabledModes(this JshowCommand command, IGnssReceiver receiver)
        {
            // The command is sent only when no response is cached. A result carrying an exception
            // is logged and yields null.
            if (command.Response == null)
            {
                var result = receiver.SendCommand(command, true);
                if (result.Exception != null)
                {
                    receiver.Logger.Error("Failed to get receiver modes because command failed", result.Exception);
                    return null;
                }
            }

            var modeResponse = GetModes(command.Response);
            if (modeResponse == null)
            {
                return null;
            }
            
            var allModes = Enum.GetValues(typeof (JMode)).Cast<JMode>().ToList();
            var allStringModes = allModes.Select(mode => mode.ToString().ToUpperInvariant()).ToList();
            var enabledModes = modeResponse.Data.Select(mode => allStringModes.IndexOf(mode)).Where(enabledModeIndex => enabledModeIndex >= 0).Select(enabledModeIndex => allModes[enabledModeIndex]).ToList();
            
            // HEM 506 firmware version 2.27 says that enabling Glo Off disables GPS Only, 
            // but doesn't actually do so..  
            if (enabledModes.Contains(JMode.GloOff) && !enabledModes.Contains(JMode.GpsOnly))
            {
                // Either mode being reported forces the other into the list, so [GloOff] becomes
                // [GloOff, GpsOnly] and the reverse works the same way.
                enabledModes.Add(JMode.GpsOnly);
            }
            if (enabledModes.Contains(JMode.GpsOnly) && !enabledModes.Contains(JMode.GloOff))
            {
                enabledModes.Add(JMode.GloOff);
            }

            return enabledModes;
        }

        /// <summary>
        /// Reads integer field 0 of the first Mask response; returns null when the dictionary has
        /// no Mask entry.
        /// </summary>
        public static int? GetMask(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response.ContainsKey(JshowCommand.JshowType.Mask))
            {
                var maskResponse = response[JshowCommand.JshowType.Mask].FirstOrDefault();
                return maskResponse.GetInt(0);
            }
            return null;
        }

        public static JshowResponse GetModes(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            if (response == null)
            {
                return null;
            }
            if (!response.ContainsKey(JshowCommand.JshowType.Modes))
            {
                return null;
            }

            // Only the first Modes response is used, and an empty list yields null.
            return response[JshowCommand.JshowType.Modes].FirstOrDefault();
        }

        /// <summary>
        /// Returns an empty string when ThisPort is absent; otherwise it returns the first data
        /// field of the first ThisPort response.
        /// </summary>
        public static string GetThisPortName(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> configurationData)
        {
            var portName = String.Empty;
            if (configurationData.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                portName = configurationData[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            return portName;
        }

        /// <summary>
        /// Unlike the dictionary overload, this returns null rather than an empty string when
        /// nothing has been received.
        /// </summary>
        public static string GetThisPortName(this JshowCommand command)
        {
            if (command.Response == null)
            {
                return null;
            }

            return GetThisPortName(command.Response);
        }
    }
}
