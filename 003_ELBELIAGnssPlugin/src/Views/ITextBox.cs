/*
 * View contract for a text box supporting appending, clearing, trimming to a line count and
 * scrolling to the end.
 */
using DorneBex.Mvvm;

namespace ELBELIA.Gnss.Plugin.Views
{
    public interface ITextBox : IView
    {
        bool AcceptsReturn { get; set; }

        bool IsReadOnly { get; set; }

        int LineCount { get; }

        void AppendText(string text);

        void AppendText(string text, string color);

        /// <summary>
        /// The color may be passed as a string or as a brush object.
        /// </summary>
        void AppendText(string text, object brush);

        void Clear();

        /// <summary>
        /// The count defaults to 1 when omitted.
        /// </summary>
        void ReduceTo(int count = 1);

        void ScrollToEnd();
    }
}
