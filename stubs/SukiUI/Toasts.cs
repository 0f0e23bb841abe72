// Stand-in for SukiUI (not served here): only the members this program calls.
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SukiUI.Toasts;

public class SukiToast
{
    internal ISukiToastManager? Manager;
    public string? Title { get; set; }
    public object? Content { get; set; }
    public NotificationType Type { get; set; }
    public bool DismissOnClick { get; set; }
    public TimeSpan? DismissAfter { get; set; }
}

public interface ISukiToastManager
{
    ObservableCollection<SukiToast> Toasts { get; }
    SukiToastBuilder CreateToast();
    void Queue(SukiToast toast);
    void Dismiss(SukiToast toast);
}

public class SukiToastBuilder(ISukiToastManager manager)
{
    public SukiToast Toast { get; } = new();
    public SukiToastBuilder OfType(NotificationType type) { Toast.Type = type; return this; }
    public SukiToastBuilder WithTitle(string title) { Toast.Title = title; return this; }
    public SukiToastBuilder WithContent(object content) { Toast.Content = content; return this; }
    public DismissToast Dismiss() => new(this);
    public SukiToast Queue() { manager.Queue(Toast); return Toast; }

    public class DismissToast(SukiToastBuilder b)
    {
        public SukiToastBuilder ByClicking() { b.Toast.DismissOnClick = true; return b; }
        public SukiToastBuilder After(TimeSpan delay) { b.Toast.DismissAfter = delay; return b; }
    }
}

public class SukiToastManager : ISukiToastManager
{
    public ObservableCollection<SukiToast> Toasts { get; } = new();
    public SukiToastBuilder CreateToast() => new(this);

    public void Queue(SukiToast toast)
    {
        toast.Manager = this;
        OnUi(() => Toasts.Add(toast));
        if (toast.DismissAfter is { } d) Task.Delay(d).ContinueWith(_ => Dismiss(toast));
    }

    public void Dismiss(SukiToast toast) => OnUi(() => Toasts.Remove(toast));

    // Without an Avalonia app (unit tests) the list is changed directly.
    void OnUi(Action a)
    {
        if (Application.Current == null) lock (Toasts) a();
        else if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }
}

public class SukiToastHost : Decorator
{
    public static readonly StyledProperty<ISukiToastManager?> ManagerProperty =
        AvaloniaProperty.Register<SukiToastHost, ISukiToastManager?>(nameof(Manager));

    public ISukiToastManager? Manager { get => GetValue(ManagerProperty); set => SetValue(ManagerProperty, value); }

    readonly ItemsControl _list = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new(16), ItemTemplate = new FuncDataTemplate<SukiToast>((t, _) => Card(t))
    };

    public SukiToastHost() => Child = _list;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ManagerProperty) _list.ItemsSource = Manager?.Toasts;
    }

    static Control Card(SukiToast t)
    {
        var color = Brush.Parse(t.Type switch
        { NotificationType.Success => "#27AE60", NotificationType.Warning => "#F2994A", NotificationType.Error => "#EB5757", _ => "#2F80ED" });
        var card = new Border
        {
            Width = 320, Margin = new(0, 8, 0, 0), Padding = new(14, 10), CornerRadius = new(6), Background = Brushes.White,
            BorderBrush = color, BorderThickness = new(5, 0, 0, 0), BoxShadow = BoxShadows.Parse("0 2 10 0 #40000000"),
            Child = new StackPanel { Spacing = 4, Children = {
                new TextBlock { Text = t.Title, FontWeight = FontWeight.Bold, Foreground = color },
                new TextBlock { Text = t.Content?.ToString(), TextWrapping = TextWrapping.Wrap } } }
        };
        card.PointerPressed += (_, _) => { if (t.DismissOnClick) t.Manager?.Dismiss(t); };
        return card;
    }
}
