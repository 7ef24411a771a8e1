// Stand-in for the host program's settings-screen pieces a plugin uses (ELBELIA.Alta: settings content providers,
// the file picker and its filters; ELBELIA.Alta.Setup: ordered settings pages), the icon hooks of the maker's WPF
// library (DorneBex.Wpf.Converters: custom button icons; DorneBex.Wpf.Views: the host's icon view) and its
// list sort comparers (DorneBex.Mvvm). Called members only. The file picker answers from a path set by the host
// (the start or a test); no dialog is shown.
using System.Collections.Immutable;
using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.Views;

namespace ELBELIA.Alta
{
    /// <summary>Content the settings screen shows for a named setting (an icon, for example).</summary>
    public interface ISettingsContentProvider
    {
        object? GetContent(string settingName);
    }

    /// <summary>A settings content provider whose content is composed once, on first use.</summary>
    public abstract class SettingsContentProviderBase : ISettingsContentProvider
    {
        private ImmutableDictionary<string, object>? _content;

        protected SettingsContentProviderBase(IAsyncDispatcher dispatcher) => Dispatcher = dispatcher;

        protected IAsyncDispatcher Dispatcher { get; }

        public object? GetContent(string settingName)
        {
            _content ??= ComposeSettingsContent(ImmutableDictionary.CreateBuilder<string, object>()).ToImmutable();
            return _content.TryGetValue(settingName, out var content) ? content : null;
        }

        protected virtual ImmutableDictionary<string, object>.Builder ComposeSettingsContent(ImmutableDictionary<string, object>.Builder builder) =>
            builder;

        /// <summary>An icon of the host's icon set, as the settings screen shows it.</summary>
        protected object GetAppIconView(AppIcon icon) => new AppIconView { Icon = icon };
    }

    /// <summary>The kinds of file a file picker offers.</summary>
    public sealed class FilePickerFilter
    {
        public static readonly IReadOnlyList<(string Extension, string MimeType)> Json = new[] { (".json", "application/json") };

        public FilePickerFilter(string description, string extensions, string mimeTypes)
        {
            Description = description;
            Extensions = extensions;
            MimeTypes = mimeTypes;
        }

        public string Description { get; }

        /// <summary>Semicolon-separated patterns, e.g. "*.json".</summary>
        public string Extensions { get; }

        public string MimeTypes { get; }

        public static string CombineExtensions(params IReadOnlyList<(string Extension, string MimeType)>[] types) =>
            string.Join(";", types.SelectMany(t => t).Select(t => "*" + t.Extension).Distinct());

        public static string CombineMimeTypes(params IReadOnlyList<(string Extension, string MimeType)>[] types) =>
            string.Join(";", types.SelectMany(t => t).Select(t => t.MimeType).Distinct());
    }

    /// <summary>Asks the user for a file to read or to write.</summary>
    public interface IFilePickerService
    {
        /// <summary>A file to write; null when the user cancels.</summary>
        Task<FilePath?> SelectOutputFile(string title, FilePickerFilter filter);

        /// <summary>An existing file to read; null when the user cancels.</summary>
        Task<FilePath?> PickFile(string title, FilePickerFilter filter);
    }

    /// <summary>A file picker without a dialog: it answers with the path the host set (null: cancelled).</summary>
    public class FilePickerService : IFilePickerService
    {
        /// <summary>What the next pick answers.</summary>
        public string? NextPath { get; set; }

        public Task<FilePath?> SelectOutputFile(string title, FilePickerFilter filter) =>
            Task.FromResult(NextPath is null ? null : new FilePath(NextPath));

        public Task<FilePath?> PickFile(string title, FilePickerFilter filter) =>
            Task.FromResult(NextPath is null || !System.IO.File.Exists(NextPath) ? null : new FilePath(NextPath));
    }
}

namespace ELBELIA.Alta.Setup
{
    /// <summary>A settings page with its place among the pages.</summary>
    public interface IOrderedSettingPanelProvider : ISettingPanelProvider
    {
        int Order { get; }
    }
}

namespace DorneBex.Wpf.Views
{
    /// <summary>An icon of the host's icon set (the host draws it).</summary>
    public class AppIconView
    {
        public ELBELIA.Alta.AppIcon Icon { get; set; }

        public double IconSize { get; set; } = 32;
    }
}

namespace DorneBex.Wpf.Converters
{
    /// <summary>A button icon a plugin may draw itself: a handler sets <see cref="IconView" />.</summary>
    public class CustomButtonIconEventArgs : EventArgs
    {
        public CustomButtonIconEventArgs(ButtonIcons icon) => Icon = icon;

        public ButtonIcons Icon { get; }

        public object? IconView { get; set; }
    }

    /// <summary>The maker's button-icon converter; plugins supply their own icons through <see cref="FindCustomIcon" />.</summary>
    public static class ButtonIconConverter
    {
        public static event EventHandler<CustomButtonIconEventArgs>? FindCustomIcon;
    }
}

namespace DorneBex.Mvvm
{
    /// <summary>Compares list items by a chain of keys, each with its own comparer.</summary>
    public sealed class CustomSortExpressionComparer<T> : IComparer<T>
    {
        private readonly IReadOnlyList<Comparison<T>> _comparisons;

        private CustomSortExpressionComparer(IReadOnlyList<Comparison<T>> comparisons) => _comparisons = comparisons;

        public static CustomSortExpressionComparer<T> Ascending<TKey>(Func<T, TKey> key, IComparer<TKey>? comparer = null) =>
            new(new[] { Comparison(key, comparer) });

        public CustomSortExpressionComparer<T> ThenByAscending<TKey>(Func<T, TKey> key, IComparer<TKey>? comparer = null) =>
            new(_comparisons.Append(Comparison(key, comparer)).ToList());

        public int Compare(T? x, T? y)
        {
            foreach (var comparison in _comparisons)
            {
                var result = comparison(x!, y!);
                if (result != 0)
                    return result;
            }

            return 0;
        }

        private static Comparison<T> Comparison<TKey>(Func<T, TKey> key, IComparer<TKey>? comparer)
        {
            comparer ??= Comparer<TKey>.Default;
            return (x, y) => comparer.Compare(key(x), key(y));
        }
    }

    /// <summary>Natural order of the values' text: "Boom 2" before "Boom 10".</summary>
    public sealed class NaturalSortExpressionComparer<T> : IComparer<T>
    {
        public int Compare(T? x, T? y) => NaturalSort.Compare(x?.ToString(), y?.ToString());
    }
}
