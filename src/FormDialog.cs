/*
 * Builds a form window from labelled editors and sections added by the caller. When the default
 * button is pressed, it runs the caller's Save delegate with all controls disabled. A null result
 * closes the dialog with DialogResult true, and any other string is shown as an error. The themed
 * variant is wider, takes its styles from DialogTheme and wraps each field in a card. Closing is
 * refused while Save is still running.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Fendebex;

internal sealed class FormDialog : Window
{
    private readonly StackPanel fields = new();
    private readonly TextBlock error;
    private readonly Button save;
    private readonly Button cancel;
    private readonly bool useWindowTheme;
    private Control? firstEditor;
    /// <summary>
    /// True while Save runs; it blocks repeat submits and window closing.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Must return null on success or an error message to display.
    /// </summary>
    public Func<Task<string?>>? Save { get; set; }
    public FormDialog(Window owner, string title, string action, bool useWindowTheme = false, string cancelLabel = "Отмена")
    {
        error = MainWindow.ErrorText();
        this.useWindowTheme = useWindowTheme;
        Owner = owner;
        Title = title;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = useWindowTheme ? 510 : 400;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new(18) };
        // The height cap leaves room for buttons: a 1040-pixel work area gives 880, and it never
        // drops below 180.
        var scroll = new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height - 160) };
        save = MainWindow.MakeButton(action, SubmitAsync);
        save.IsDefault = true;
        cancel = new Button { Content = cancelLabel, IsCancel = true, MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Left };
        if (useWindowTheme)
        {
            DialogTheme.Apply(this);
            root.Children.Add(DialogTheme.Heading(title));
            save.MinWidth = 120;
            save.ClearValue(Control.PaddingProperty);
            cancel.MinHeight = 44;
            save.SetResourceReference(StyleProperty, "PrimaryAction");
            cancel.SetResourceReference(StyleProperty, "Action");
            // The local foreground is cleared because a local value would override the style's
            // colour.
            error.ClearValue(TextBlock.ForegroundProperty);
            error.SetResourceReference(StyleProperty, "DialogError");
            scroll.MaxHeight = Math.Max(120, SystemParameters.WorkArea.Height - 220);
        }
        root.Children.Add(scroll);
        root.Children.Add(error);
        root.Children.Add(MainWindow.TwoColumns(cancel, save));
        Content = root;
        // Focus is set after the first render, when the editor is displayed.
        ContentRendered += (_, _) => firstEditor?.Focus();
    }
    public void AddField(string label, Control editor)
    {
        // Only the first editor added is kept for initial focus; sections never take it.
        firstEditor ??= editor;
        var field = MainWindow.Field(label, editor);
        if (useWindowTheme)
        {
            field.Margin = new(0);
            fields.Children.Add(DialogTheme.Card(field));
            return;
        }
        fields.Children.Add(field);
    }
    public void AddSection(UIElement section) => fields.Children.Add(section);
    private async Task SubmitAsync()
    {
        // Ignores a second Enter press while a save is already running.
        if (Save is null || saving) return;
        saving = true;
        save.IsEnabled = cancel.IsEnabled = fields.IsEnabled = false;
        error.Visibility = Visibility.Collapsed;
        string? result;
        try { result = await Save(); }
        finally { saving = false; save.IsEnabled = cancel.IsEnabled = fields.IsEnabled = true; }
        // Setting DialogResult closes the window.
        if (result is null) DialogResult = true; else { error.Text = result; error.Visibility = Visibility.Visible; }
    }
    protected override void OnClosing(CancelEventArgs e)
    { base.OnClosing(e); if (saving) e.Cancel = true; }
}
