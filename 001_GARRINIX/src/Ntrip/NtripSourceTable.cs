/*
 * Downloads and parses an NTRIP caster's source table. Fetch opens a socket from the given
 * provider and sends a request with no mount point. It then reads chunks until the end marker
 * appears or the caster closes the connection, and passes the collected text to FromString.
 * FromString splits that text into lines and builds the stream, caster and network descriptors.
 * Results go into a static cache keyed by IPv4 address and port, so repeated fetches of one caster
 * return the same object unless skipCache is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SELVEREN.Common.Core.IO;
using SELVEREN.Common.Logging;

namespace GARRINIX.Ntrip
{
    public class NtripSourceTable
    {
        #region Fields

        private const int RecieveBufferSize = 16*1024; // 16 KB

        private const string SourceTableReplyHeader = "SOURCETABLE";
        /// <summary>
        /// Shared by every caller in the process; Fetch adds entries and overwrites them, and no
        /// shown code removes them.
        /// </summary>
        private static readonly Dictionary<string, NtripSourceTable> SourceTableCache = new Dictionary<string, NtripSourceTable>();

        #endregion

        #region Properties

        public NtripCasterDescriptor[] Casters { get; set; }
        public NtripNetworkDescriptor[] Networks { get; set; }
        public NtripStreamDescriptor[] Streams { get; set; }

        #endregion

        #region Public Methods

        public static NtripSourceTable Fetch(byte[] hostAddress, int port, ISocketProvider socketProvider, ILogger logger, bool skipCache = false)
        {
            var key = GetKey(hostAddress, port);
            logger.InfoFormatted("Fetching source table from {0}", key);

            // With skipCache set the table is fetched again, and the fresh result overwrites the
            // cached entry further down.
            if (!skipCache && SourceTableCache.ContainsKey(key))
            {
                return SourceTableCache[key];
            }

            // A null mount point produces a request for the root path, which a caster answers with
            // its source table.
            var request = NtripUtil.CreateRequest(null);
            var socket = socketProvider.CreateStream();
            try
            {
            socket.Connect(hostAddress, port);
            socket.Send(request);

            var buffer = new byte[RecieveBufferSize];
            // The first read may wait up to 10 s for the caster to answer; each later read in the
            // loop waits at most 1 s.
            socket.ReceiveTimeout = 10000;

            var bytesRead = socket.Receive(buffer);
            var response = Encoding.UTF8.GetString(buffer, 0, bytesRead);

            var fullResponse = new StringBuilder();
            fullResponse.Append(response);

            // Only a reply that contains the header is read further; any other reply goes to
            // FromString as received, which throws when its first line lacks the header.
            if (response.Contains(SourceTableReplyHeader))
            {
                // Each pass tests only the latest chunk for the end marker. A zero-byte read means
                // the caster closed the connection, and the loop ends with whatever was collected.
                while (!response.Contains("ENDSOURCETABLE"))
                {
                    socket.ReceiveTimeout = 1000;

                    bytesRead = socket.Receive(buffer);
                    if (bytesRead == 0)
                    {
                        logger.WarnFormatted("Failed to find end source table in response {0}", response);
                        break;
                    }

                    response = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    fullResponse.Append(response);
                }
            }

            // The parsed table is cached even when the loop ended without seeing the end marker.
            var result = FromString(fullResponse.ToString(), logger);
            if (SourceTableCache.ContainsKey(key))
            {
                SourceTableCache[key] = result;
            }
            else
            {
                SourceTableCache.Add(key, result);
            }

            return result;
            }
            finally
            {
                (socket as IDisposable)?.Dispose();
            }
        }

        public static NtripSourceTable FromString(string data, ILogger logger)
        {
            logger.InfoFormatted("Received NTRIP source table:\n{0}", data);

            var streams = new List<NtripStreamDescriptor>();
            var casters = new List<NtripCasterDescriptor>();
            var networks = new List<NtripNetworkDescriptor>();

            // Splitting on both CR and LF and dropping empty entries turns each CRLF line end into
            // a single line break.
            var receivedData = data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Data that does not start with the header is rejected. Data that is empty or holds
            // only line breaks gives an empty array, and the index here throws
            // IndexOutOfRangeException.
            if (!receivedData[0].StartsWith(SourceTableReplyHeader))
            {
                throw new ArgumentException("Data does not contain a valid NTRIP sourcetable.");
            }

            var index = 1;
            // Skips the status line and any header lines until the first STR, CAS or NET record.
            for (; index < receivedData.Length; index++)
            {
                if (receivedData[index].StartsWith("STR")
                    || receivedData[index].StartsWith("CAS")
                    || receivedData[index].StartsWith("NET"))
                {
                    break;
                }
            }

            while (index < receivedData.Length)
            {
                try
                {
                    // Lines with any other prefix, such as the closing ENDSOURCETABLE, match no
                    // case and are ignored.
                    switch (receivedData[index].Substring(0, 3))
                    {
                        case "STR":
                            streams.Add(NtripStreamDescriptor.FromString(receivedData[index]));
                            break;
                        case "CAS":
                            casters.Add(NtripCasterDescriptor.FromString(receivedData[index]));
                            break;
                        case "NET":
                            networks.Add(NtripNetworkDescriptor.FromString(receivedData[index]));
                            break;
                    }
                }
                catch (IndexOutOfRangeException ex)
                {
                    // Only IndexOutOfRangeException is caught, logged and the line skipped; any
                    // other exception from a record parser leaves FromString.
                    logger.WarnFormatted("Failed to parse line {0} with data {1}\n{2}", index, receivedData[index], ex);
                }

                index++;
            }

            return new NtripSourceTable
            {
                Casters = casters.ToArray(),
                Networks = networks.ToArray(),
                Streams = streams.ToArray()
            };
        }

        #endregion

        #region Private Methods

        private static string GetKey(byte[] hostAddress, int port)
        {
            // The key is the dotted form of the first four bytes, a colon and the port, so the
            // address must hold at least four bytes and any bytes after the fourth are ignored.
            return string.Format("{0}.{1}.{2}.{3}:{4}", hostAddress[0], hostAddress[1], hostAddress[2], hostAddress[3], port);
        }

        #endregion
    }
}
