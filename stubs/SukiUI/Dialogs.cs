// Stand-in for SukiUI (not served here): only the members this program calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SukiUI.Dialogs;

public interface ISukiDialog { void Dismiss(); }

public interface ISukiDialogManager
{
    SukiDialog? ActiveDialog { get; }
    event EventHandler? Changed;
    SukiDialogBuilder CreateDialog();
    bool TryShowDialog(SukiDialog dialog);
    void DismissDialog(SukiDialog dialog);
}

public record SukiDialogButton(object Content, Action<ISukiDialog> OnClicked, bool DismissOnClick);

public class SukiDialog : ISukiDialog
{
    internal ISukiDialogManager? Manager;
    public string? Title { get; set; }
    public object? Content { get; set; }
    public List<SukiDialogButton> Buttons { get; } = new();
    public void Dismiss() => Manager?.DismissDialog(this);
}

public class SukiDialogBuilder(ISukiDialogManager manager)
{
    public SukiDialog Dialog { get; } = new();
    public SukiDialogBuilder WithTitle(string title) { Dialog.Title = title; return this; }
    public SukiDialogBuilder WithContent(object content) { Dialog.Content = content; return this; }
    public SukiDialogBuilder WithActionButton(object content, Action<ISukiDialog> onClicked, bool dismissOnClick = false)
    { Dialog.Buttons.Add(new(content, onClicked, dismissOnClick)); return this; }
    public bool TryShow() => manager.TryShowDialog(Dialog);
}

public class SukiDialogManager : ISukiDialogManager
{
    public SukiDialog? ActiveDialog { get; private set; }
    public event EventHandler? Changed;
    public SukiDialogBuilder CreateDialog() => new(this);
    public bool TryShowDialog(SukiDialog dialog)
    {
        if (ActiveDialog != null) return false;
        dialog.Manager = this;
        Set(dialog);
        return true;
    }
    public void DismissDialog(SukiDialog dialog) { if (ActiveDialog == dialog) Set(null); }
    void Set(SukiDialog? d) { ActiveDialog = d; Changed?.Invoke(this, EventArgs.Empty); }
}

public class SukiDialogHost : Decorator
{
    public static readonly StyledProperty<ISukiDialogManager?> ManagerProperty =
        AvaloniaProperty.Register<SukiDialogHost, ISukiDialogManager?>(nameof(Manager));
    public ISukiDialogManager? Manager { get => GetValue(ManagerProperty); set => SetValue(ManagerProperty, value); }

    public SukiDialogHost() => IsVisible = false;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property != ManagerProperty) return;
        if (e.OldValue is ISukiDialogManager o) o.Changed -= OnChanged;
        if (e.NewValue is ISukiDialogManager n) n.Changed += OnChanged;
        Refresh();
    }

    void OnChanged(object? s, EventArgs e) { if (Dispatcher.UIThread.CheckAccess()) Refresh(); else Dispatcher.UIThread.Post(Refresh); }

    void Refresh()
    {
        var d = Manager?.ActiveDialog;
        IsVisible = d != null;
        if (d == null) { Child = null; return; }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 20, 0, 0) };
        foreach (var b in d.Buttons)
        {
            var btn = new Button { Content = b.Content, MinWidth = 80 };
            btn.Click += (_, _) => { b.OnClicked(d); if (b.DismissOnClick) d.Dismiss(); };
            row.Children.Add(btn);
        }
        if (d.Content is Control { Parent: Panel p } c) p.Children.Remove(c);
        Child = new Border
        {
            Background = Brush.Parse("#66000000"),
            Child = new Border
            {
                Background = Brushes.White, CornerRadius = new(8), Padding = new(24), MinWidth = 340, MaxWidth = 520,
                BoxShadow = BoxShadows.Parse("0 4 24 0 #50000000"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel { Children = {
                    new TextBlock { Text = d.Title, FontSize = 18, FontWeight = FontWeight.Bold, Margin = new(0, 0, 0, 12) },
                    d.Content as Control ?? new TextBlock { Text = d.Content?.ToString(), TextWrapping = TextWrapping.Wrap },
                    row } }
            }
        };
    }
}
