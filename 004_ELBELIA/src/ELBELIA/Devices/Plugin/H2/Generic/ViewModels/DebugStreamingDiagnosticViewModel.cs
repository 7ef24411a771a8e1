using System.Text;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Devices.Plugin.H2.Generic.ViewModels;

/// <summary>
/// Shows the debug text the gauge node streams on its TPDO4 module (the debug diagnostic screen). Each piece of
/// text received is appended to <see cref="DebugText" />; the oldest text is dropped beyond
/// <see cref="MaximumLength" /> characters so the text box stays responsive.
/// </summary>
public class DebugStreamingDiagnosticViewModel : ViewModelBase
{
    public const int MaximumLength = 64 * 1024;

    private readonly Tpdo4Command _module;
    private readonly StringBuilder _text = new();
    private string _debugText = string.Empty;

    public DebugStreamingDiagnosticViewModel(Tpdo4Command module)
    {
        _module = module ?? throw new ArgumentNullException(nameof(module));
        _module.DebugDataReceived += OnDebugDataReceived;
    }

    /// <summary>The streamed text, newest at the end.</summary>
    public string DebugText
    {
        get => _debugText;
        private set => SetProperty(ref _debugText, value);
    }

    private void OnDebugDataReceived(object? sender, string text)
    {
        lock (_text)
        {
            _text.Append(text);
            if (_text.Length > MaximumLength)
            {
                _text.Remove(0, _text.Length - MaximumLength);
            }

            DebugText = _text.ToString();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _module.DebugDataReceived -= OnDebugDataReceived;
        }

        base.Dispose(disposing);
    }
}
