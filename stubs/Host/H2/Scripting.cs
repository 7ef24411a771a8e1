// Stands in for the host's device scripting (ELBELIA.Devices.Scripting): the scripting service that makes a
// script runner per device, the runner that keeps the script files a device loads, the script helper that finds a
// script in the configuration folder or the shipped default folder, and the validation types the devices report.
// There is no script engine: a loaded script runs only where a test or the start gives its body
// (ScriptingService.SetScript(file name, body)); a loaded script without a body fails with ScriptException.
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.Scripting
{
    public enum DeviceScriptType
    {
        Initialization,
        CollectionSetup,
        Tare,
        Calibration,
        CalibrationSample,
        StartGlean,
        StopGlean,
        GleanStart = StartGlean,
        GleanStop = StopGlean,
        DiagnosticsEnter,
        DiagnosticsExit,
    }

    /// <summary>A value handed to a script by name.</summary>
    public sealed record ScriptVariable(string Name, object? Value);

    public class ScriptException : Exception
    {
        public ScriptException(string message) : base(message)
        {
        }

        public ScriptException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>What a running script sees: its variables.</summary>
    public sealed class ScriptContext
    {
        public ScriptContext(IReadOnlyDictionary<string, object?> variables) => Variables = variables;

        public IReadOnlyDictionary<string, object?> Variables { get; }
    }

    public interface IScriptingService
    {
        IDeviceScriptRunner CreateScriptRunner();
    }

    /// <summary>Runs the scripts a device loaded from its script folders.</summary>
    public interface IDeviceScriptRunner : ICycleScriptRunner
    {
        IList<string> Header { get; }

        void LoadAssembly(Assembly assembly);

        void LoadCycleScriptFromFile(CycleScriptType scriptType, int observer, string? path);

        void LoadDeviceScriptFromFile(DeviceScriptType scriptType, string? path);

        bool HasDeviceScript(DeviceScriptType scriptType);

        bool HasCycleScript(CycleScriptType scriptType, int observer);

        Task RunDeviceScript(object device, DeviceScriptType scriptType, params ScriptVariable[] variables);

        Task RunCycleScript(object device, CycleScriptType scriptType, int observer);
    }

    /// <summary>
    /// The host's scripting service. Script bodies are given by file name (the name the device loads, e.g. "Tare.py");
    /// every runner made here runs the body given for the file it loaded.
    /// </summary>
    public class ScriptingService : IScriptingService
    {
        private readonly ConcurrentDictionary<string, Func<ScriptContext, Task>> _bodies = new(StringComparer.OrdinalIgnoreCase);
        private readonly ILoggerFactory _loggerFactory;

        public ScriptingService(ILoggerFactory? loggerFactory = null) => _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;

        public void SetScript(string fileName, Func<ScriptContext, Task> body) => _bodies[fileName] = body;

        internal Func<ScriptContext, Task>? FindBody(string path) => _bodies.GetValueOrDefault(Path.GetFileName(path));

        public IDeviceScriptRunner CreateScriptRunner() => new DeviceScriptRunner(this, _loggerFactory.CreateLogger<DeviceScriptRunner>());
    }

    public sealed class DeviceScriptRunner : IDeviceScriptRunner
    {
        private readonly ScriptingService _service;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<DeviceScriptType, string> _deviceScripts = new();
        private readonly ConcurrentDictionary<(CycleScriptType, int), string> _cycleScripts = new();
        private readonly ConcurrentDictionary<(CycleScriptType, int), int> _running = new();

        internal DeviceScriptRunner(ScriptingService service, ILogger logger)
        {
            _service = service;
            _logger = logger;
        }

        public IList<string> Header { get; } = new List<string>();

        public IList<Assembly> Assemblies { get; } = new List<Assembly>();

        public void LoadAssembly(Assembly assembly)
        {
            if (!Assemblies.Contains(assembly))
            {
                Assemblies.Add(assembly);
            }
        }

        public void LoadCycleScriptFromFile(CycleScriptType scriptType, int observer, string? path)
        {
            if (path is { Length: > 0 } && File.Exists(path))
            {
                _cycleScripts[(scriptType, observer)] = path;
            }
            else
            {
                _cycleScripts.TryRemove((scriptType, observer), out _);
            }
        }

        public void LoadDeviceScriptFromFile(DeviceScriptType scriptType, string? path)
        {
            if (path is { Length: > 0 } && File.Exists(path))
            {
                _deviceScripts[scriptType] = path;
            }
            else
            {
                _deviceScripts.TryRemove(scriptType, out _);
            }
        }

        public bool HasDeviceScript(DeviceScriptType scriptType) => _deviceScripts.ContainsKey(scriptType);

        public bool HasCycleScript(CycleScriptType scriptType, int observer) => _cycleScripts.ContainsKey((scriptType, observer));

        public bool HasRunningOrQueuedCycleScript(CycleScriptType scriptType, int observer) =>
            _running.TryGetValue((scriptType, observer), out var count) && count > 0;

        public Task RunDeviceScript(object device, DeviceScriptType scriptType, params ScriptVariable[] variables)
        {
            if (!_deviceScripts.TryGetValue(scriptType, out var path))
            {
                throw new ScriptException($"No {scriptType} script is loaded.");
            }

            return Run(device, path, 0, variables);
        }

        public async Task RunCycleScript(object device, CycleScriptType scriptType, int observer)
        {
            if (!_cycleScripts.TryGetValue((scriptType, observer), out var path))
            {
                throw new ScriptException($"No {scriptType} script is loaded for observer {observer}.");
            }

            _running.AddOrUpdate((scriptType, observer), 1, (_, c) => c + 1);
            try
            {
                await Run(device, path, observer, []).ConfigureAwait(false);
            }
            finally
            {
                _running.AddOrUpdate((scriptType, observer), 0, (_, c) => c - 1);
            }
        }

        private async Task Run(object device, string path, int observer, ScriptVariable[] variables)
        {
            var body = _service.FindBody(path) ??
                       throw new ScriptException($"{Path.GetFileName(path)} cannot run: no script engine here and no body was given for it.");
            _logger.LogInformation("Running script {Script}", Path.GetFileName(path));
            await body(new ScriptContext(variables.ToDictionary(v => v.Name, v => v.Value))).ConfigureAwait(false);
        }
    }

    /// <summary>A queued run of a cycle script.</summary>
    public sealed class QueuedScriptExecution
    {
        public QueuedScriptExecution(Task execution) => Execution = execution;

        public Task Execution { get; }

        public static Task WhenAll(params QueuedScriptExecution[] executions) =>
            Task.WhenAll(executions.Where(e => e != null).Select(e => e.Execution));
    }

    /// <summary>The outcome of looking up one script file. None and Success are the same value: the script is fine.</summary>
    public enum ScriptValidationResult
    {
        Success = 0,
        None = Success,
        FileNotFound,
        InvalidExtension,
        EmptyFile,
        NotInFileList,
    }

    /// <summary>One script that did not validate, where it was looked for and why.</summary>
    public sealed record ScriptValidationItem(string ScriptName, string ScriptPath, ScriptValidationResult Result);

    /// <summary>A script file the validator accepts by name (and, when given, by size).</summary>
    public sealed record ScriptFileInfo(string FileName, long? Length = null);

    /// <summary>Checks a script file: it must exist, be a .py file, not be empty and (with a file list) be listed.</summary>
    public class ScriptFilesValidator
    {
        private readonly List<ScriptFileInfo>? _files;

        public ScriptFilesValidator(List<ScriptFileInfo>? files = null) => _files = files;

        public ScriptValidationResult Validate(string path)
        {
            if (!File.Exists(path))
            {
                return ScriptValidationResult.FileNotFound;
            }

            if (!string.Equals(Path.GetExtension(path), ".py", StringComparison.OrdinalIgnoreCase))
            {
                return ScriptValidationResult.InvalidExtension;
            }

            var length = new FileInfo(path).Length;
            if (length == 0)
            {
                return ScriptValidationResult.EmptyFile;
            }

            if (_files != null && !_files.Any(f => string.Equals(f.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase) &&
                                                  (f.Length == null || f.Length == length)))
            {
                return ScriptValidationResult.NotInFileList;
            }

            return ScriptValidationResult.Success;
        }
    }

    /// <summary>Finds a script in the configuration folder first, then in the shipped default folder.</summary>
    public class ScriptHelper
    {
        private readonly ScriptFilesValidator _validator;
        private readonly ILogger _logger;

        public ScriptHelper(ScriptFilesValidator validator, ILogger<ScriptHelper> logger)
        {
            _validator = validator;
            _logger = (ILogger?)logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// The path of the script: the configuration folder's copy if it validates, else the default folder's
        /// (copied into the configuration folder when <paramref name="copyDefault" />). Null when neither validates;
        /// <paramref name="result" /> is the configuration folder's result then.
        /// </summary>
        public string? GetScriptPath(string scriptName, string scriptsPath, string defaultScriptsPath, bool copyDefault, out ScriptValidationResult result)
        {
            var configured = Path.Combine(scriptsPath, scriptName);
            result = _validator.Validate(configured);
            if (result == ScriptValidationResult.Success)
            {
                return configured;
            }

            var shipped = Path.Combine(defaultScriptsPath, scriptName);
            var defaultResult = _validator.Validate(shipped);
            if (defaultResult != ScriptValidationResult.Success)
            {
                _logger.LogDebug("{Script} not found in {Path} ({Result}) nor in {Default} ({DefaultResult})", scriptName, scriptsPath, result,
                    defaultScriptsPath, defaultResult);
                return null;
            }

            result = ScriptValidationResult.Success;
            if (!copyDefault)
            {
                return shipped;
            }

            Directory.CreateDirectory(scriptsPath);
            File.Copy(shipped, configured, true);
            return configured;
        }
    }
}
