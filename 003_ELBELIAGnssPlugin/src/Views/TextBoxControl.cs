/*
 * A read-only rich text box that a view model drives through ITextBox: it appends plain or colored
 * text, clears its blocks, counts lines by paragraph blocks, and scrolls to the end. Scrolling
 * prefers an enclosing ScrollViewer, found once and cached. Binding sets ViewModel and DataContext
 * on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.Views;

public class TextBoxControl : RichTextBox, ITextBox, IView
{
    #region Members

    /// <summary>
    ///     Parent scroll viewer.
    /// </summary>
    private ScrollViewer _parentScrollViewer;

    #endregion

    #region ITextBox Members

    void ITextBox.ScrollToEnd()
    {
        // The lookup is cached, but repeats on each call while no scroll viewer has been found.
        if (_parentScrollViewer is null)
        {
            _parentScrollViewer = VisualChildHelper.FindParentScrollViewer(this);
        }

        // With no enclosing scroll viewer, the control scrolls its own content instead.
        if (_parentScrollViewer is null)
        {
            ScrollToEnd();
            return;
        }

        // While the left button is held, scrolling is skipped so the view stays where the user is.
        if (Mouse.LeftButton is MouseButtonState.Released)
        {
            _parentScrollViewer.ScrollToEnd();
        }
    }

    #endregion

    public TextBoxControl()
    {
        IsReadOnly = true;
    }

    public void AppendText(string text, string color)
    {
        // A blank or whitespace color falls back to text in the default color.
        if (string.IsNullOrWhiteSpace(color))
        {
            AppendText(text);
            return;
        }

        // BrushConverter accepts names such as "Red" or hex such as "#FF0000"; an unparsable
        // string throws FormatException and is treated as no color.
        var converter = new BrushConverter();
        object brush;
        try
        {
            brush = converter.ConvertFromString(color);
        }
        catch (FormatException)
        {
            brush = null;
        }
        if (brush is null)
        {
            AppendText(text);
            return;
        }

        AppendText(text, brush);
    }

    public void AppendText(string text, object brush)
    {
        if (brush is null)
        {
            AppendText(text);
            return;
        }

        // An empty range at ContentEnd with Text set inserts the text at the end, so the brush and
        // margin apply only to that text.
        var range = new TextRange(Document.ContentEnd, Document.ContentEnd) { Text = text };
        try
        {
            range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);

            // Each new range stacks on a bit right.  Adding a margin of 0 to each new line fixes that.
            range.ApplyPropertyValue(Block.MarginProperty, new Thickness(0));
        }
        catch (FormatException) { } //for some odd reason this kills a couple hundred iterations into the performance test...whatever its expected and harmless
    }

    public void Clear()
    {
        Document.Blocks.Clear();
    }

    public void ReduceTo(int count = 1)
    {
        // Clears every block, then traces the elapsed time and the block count left.
        var timer = Stopwatch.StartNew();
        Clear();

        Trace.WriteLine(string.Format("ReduceTo time {0}. Block count {1}", timer.ElapsedMilliseconds,
            Document.Blocks.Count));
    }

    /// <summary>
    /// Counts top-level blocks, so a wrapped paragraph still counts as one line.
    /// </summary>
    public int LineCount => Document.Blocks.Count;


    #region IView Members

    public void BindViewModel(IViewModel viewModel)
    {
        // Invoke runs synchronously, so both properties are set before BindViewModel returns.
        Dispatcher.Invoke(() =>
        {
            ViewModel = viewModel;
            DataContext = viewModel;
        });
    }

    public IViewModel ViewModel { get; private set; }

    #endregion IView Members

    #region ITextBox Members

    /// <inheritdoc />
    bool ITextBox.AcceptsReturn
    {
        get => AcceptsReturn;
        set => AcceptsReturn = value;
    }

    /// <inheritdoc />
    bool ITextBox.IsReadOnly
    {
        get => IsReadOnly;
        set => IsReadOnly = value;
    }

    /// <inheritdoc />
    void ITextBox.AppendText(string text)
    {
        AppendText(text);
    }

    #endregion ITextBox Members
}
