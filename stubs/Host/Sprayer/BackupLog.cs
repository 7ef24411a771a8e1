// Stands in for the host's backup log (ELBELIA.Alta.Logging.IBackupLogManager): every cycle and plot total a device
// saves to the map is also written as a text line (time, displayed plot, id 2, data source = value ...) to
// BackupLog.txt under the application data folder.
using System.Globalization;
using System.IO;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;

namespace ELBELIA.Alta.Logging
{
    public interface IBackupLogManager
    {
        BackupLogger Logger { get; }
    }

    public class BackupLogManager : IBackupLogManager
    {
        public BackupLogManager(string logFile) => Logger = new BackupLogger(logFile);

        public BackupLogger Logger { get; }
    }

    public class BackupLogger
    {
        private readonly object _gate = new();

        public BackupLogger(string logFile) => LogFile = logFile;

        public string LogFile { get; }

        public void LogCycle(DateTime time, CycleData cycleData, int cycle, PlotPosition plot, PhysicalToDisplayConverter converter, string? id2) =>
            Write(time, plot, converter, id2, cycle.ToString(CultureInfo.InvariantCulture),
                cycleData.AdditionalData.Select(d => d.Capture));

        public void LogPlotTotal(DateTime time, PlotData plotData, PlotPosition plot, PhysicalToDisplayConverter converter, string? id2) =>
            Write(time, plot, converter, id2, "T", plotData.AdditionalData.Select(d => d.Capture));

        private void Write(DateTime time, PlotPosition plot, PhysicalToDisplayConverter converter, string? id2, string cycle,
            IEnumerable<ELBELIA.Devices.DeviceProperties.DevicePropertyValueCapture> values)
        {
            var position = converter?.CalculateDisplayStringPosition(plot) ?? $"{plot.Range}.{plot.Row}";
            var line = string.Join("\t", new[]
            {
                time.ToString("O", CultureInfo.InvariantCulture), position, id2 ?? string.Empty, cycle,
            }.Concat(values.Select(v => $"{v.Property?.Name}={Convert.ToString(v.Value, CultureInfo.InvariantCulture)}")));
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LogFile))!);
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
