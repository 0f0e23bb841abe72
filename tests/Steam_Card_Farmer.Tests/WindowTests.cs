using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Controls.Notifications;
using Avalonia.VisualTree;
using SukiUI.Toasts;
using Steam_Card_Farmer.Views;

public class WindowTests
{
    static Task Save(params string[] names) => new AccountStorage().SaveAccountsAsync(names.Select(n => new AccountData { Username = n }));

    static async Task<ListBox> Cards(MainViewModel vm, params string[] names)
    {
        await Save(names);
        await vm.InitializeAsync();
        await Until(() => Win.AccountsListBox.ContainerFromIndex(vm.Accounts.Count - 1) != null);
        return Win.AccountsListBox;
    }

    static Point Center(Visual v) => v.TranslatePoint(new(v.Bounds.Width / 2, v.Bounds.Height / 2), Win)!.Value;

    [AvaloniaFact]
    public Task Start_MigratesAndListsSavedOrder() => Vm(async vm =>
    {
        File.WriteAllText(P("accounts.json"), JsonSerializer.Serialize(new[] { new AccountData { Username = "bob" } }));
        var list = await Cards(vm, "carol", "alice");
        string[] order = ["carol", "alice", "bob"];
        Assert.Equal(order, list.Items.Cast<AccountViewModel>().Select(a => a.Username));
        Assert.False(File.Exists(P("accounts.json")));
        Assert.Equal(order, Stored().Select(a => a.Username));
        Assert.DoesNotContain("carol", File.ReadAllText(P("accounts.dat")));
        Assert.StartsWith("Steam 挂卡助手 Ver.", Win.Title);
    }, true);

    [AvaloniaFact]
    public Task Search_FiltersAndClears() => Vm(async vm =>
    {
        var list = await Cards(vm, "alice", "bob");
        Win.AccountSearchTextBox.Focus();
        Win.KeyTextInput("BO");
        Assert.Equal(["bob"], list.Items.Cast<AccountViewModel>().Select(a => a.Username));
        Win.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("", vm.SearchText);
        vm.SearchText = "x";
        Click(Win, "清除");
        Assert.Equal(2, list.ItemCount);
    }, true);

    [AvaloniaFact]
    public Task DragSelect_RangeAndReorder() => Vm(async vm =>
    {
        var list = await Cards(vm, "alice", "bob", "carol");
        Visual Card(int i) => list.ContainerFromIndex(i)!;
        bool Handle(int i) => Card(i).GetVisualDescendants().OfType<PathIcon>().First().GetVisualParent()!.IsVisible;
        Win.MouseDown(Center(Card(0)), MouseButton.Left);
        Win.MouseMove(Center(Card(2)), RawInputModifiers.LeftMouseButton);
        Win.MouseUp(Center(Card(2)), MouseButton.Left);
        Assert.Equal(3, list.Selection.SelectedItems.Count);
        Assert.True(Handle(0));
        var data = new DataObject();
        data.Set("AccountViewModel", vm.Accounts[0]);
        Win.DragDrop(Center(Card(2)), RawDragEventType.DragEnter, data, DragDropEffects.Move);
        Win.DragDrop(Center(Card(2)), RawDragEventType.Drop, data, DragDropEffects.Move);
        string[] order = ["bob", "carol", "alice"];
        await Until(() => Stored().Select(a => a.Username).SequenceEqual(order));
        Assert.Equal(order, vm.Accounts.Select(a => a.Username));
        vm.SearchText = "o";
        await Until(() => list.ContainerFromIndex(0) != null);
        list.SelectedIndex = 0;
        Assert.False(Handle(0));
    }, true);

    [AvaloniaFact]
    public Task Trash_AsksBeforeRemoving() => Vm(async vm =>
    {
        var list = await Cards(vm, "alice", "bob");
        var host = Win.GetVisualDescendants().OfType<SukiUI.Dialogs.SukiDialogHost>().Single();
        Click(list.ContainerFromIndex(0)!, "移除账户");
        Assert.True(host.IsVisible);
        Click(host, "取消");
        Assert.Equal(2, Stored().Count);
        Assert.Equal(2, vm.Accounts.Count);
        Click(list.ContainerFromIndex(0)!, "移除账户");
        Click(host, "确认移除");
        await Until(() => Stored().Count == 1);
        Assert.Equal(["bob"], vm.Accounts.Select(a => a.Username));
    }, true);

    [AvaloniaFact]
    public Task AddButton_CancelAddsNothing() => Vm(async vm =>
    {
        Click(Win, "添加账户");
        Click(await Owned<LoginDialog>(), "取消");
        await Until(() => Win.OwnedWindows.Count == 0);
        Assert.Empty(vm.Accounts);
    }, true);

    [AvaloniaFact]
    public Task TrayMinimize_HidesUntilShown() => Vm(vm =>
    {
        AppSettings.Instance.MinimizeBehavior = MinimizeBehavior.Tray;
        Win.WindowState = WindowState.Minimized;
        Assert.False(Win.IsVisible);
        vm.ShowApplicationCommand.Execute(null);
        Assert.True(Win.IsVisible);
        AppSettings.Instance.MinimizeBehavior = MinimizeBehavior.Taskbar;
        return Task.CompletedTask;
    }, true);

    [AvaloniaFact]
    public Task QrSignIn_AddsInvisibleAccount() => Vm(async vm =>
    {
        Edit("\"qrApprover\": null", "\"qrApprover\": \"alice\"");
        Click(Win, "添加账户");
        var d = await Owned<LoginDialog>();
        d.InvisibleRadioButton.IsChecked = true;
        d.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 1;
        await Until(() => Idling("alice").SequenceEqual([440u]));
        Assert.Equal(("alice", true), (d.QrAuthResult!.AccountName, d.QrAuthResult.Success));
        Assert.True(vm.Accounts.Single().LoggedIn);
        Assert.NotNull(Stored().Single().RefreshToken);
        Assert.Equal(EPersonaState.Invisible, StandIn.PersonaStates["alice"]);
    }, true);

    [AvaloniaFact]
    public Task GameSelection_OpensFromCardAndSaves() => Vm(async vm =>
    {
        var a = await Alice(vm);
        a.EditGameSelectionCommand.Execute(null);
        Click(await Owned<GameSelectionWindow>(), "取消");
        await Until(() => Win.OwnedWindows.Count == 0);
        await Until(() => Win.AccountsListBox.ContainerFromIndex(0) != null);
        Click(Win.AccountsListBox.ContainerFromIndex(0)!, "挂卡游戏列表");
        var w = await Owned<GameSelectionWindow>();
        var g = (GameSelectionViewModel)w.DataContext!;
        Assert.Equal("挂卡游戏选择 - Alice (alice)", g.WindowTitle);
        (g.SelectedMode, g.BulkHoursThresholdText, g.Games[0].IsSelected) = (FarmingMode.MultiSequential, "2.5", false);
        Click(w, "保存");
        await Until(() => Win.OwnedWindows.Count == 0 && Stored()[0].FarmingMode == FarmingMode.MultiSequential);
        var d = Stored()[0];
        Assert.Equal((2.5, "440"), (d.BulkHoursThreshold, string.Join(",", d.BlacklistedAppIds)));
        Assert.Contains("模式: 批量挂游戏时长 (上限 2.5h)", Toasts(vm.ToastManager));
    }, true);

    [AvaloniaFact]
    public async Task GameSelection_Rules()
    {
        var s = new AccountSession { Username = "alice" };
        s.BlacklistedAppIds.Add(440);
        foreach (var (id, name) in new[] { (220u, "Half-Life 2"), (620u, "Portal 2"), (440u, "Team Fortress 2") })
            s.FarmableGames.Add(new() { AppId = id, Name = name, IsSelected = id != 440 });
        foreach (var id in new[] { 10u, 20u }) s.FarmableGames.Add(new() { AppId = id, IsSelected = id == 10, IsManuallyAdded = true });
        var toasts = new SukiToastManager();
        var g = new GameSelectionViewModel(s, new SteamService(s), toasts);
        var saved = 0;
        g.RequestSave += (_, _) => saved++;
        g.SelectedMode = FarmingMode.MultiSequential;
        foreach (var t in new[] { "0", "101", "abc" }) { g.BulkHoursThresholdText = t; g.SaveCommand.Execute(null); }
        Assert.Equal(0, saved);
        Assert.Equal(3, toasts.Toasts.Count(t => t.Type == NotificationType.Warning));
        g.SearchText = "62";
        Assert.Equal([620u], g.FilteredGames.Select(x => x.AppId));
        g.SearchText = "HALF life!";
        Assert.Equal([220u], g.FilteredGames.Select(x => x.AppId));
        g.ToggleSelectAllCommand.Execute(null);
        Assert.Equal([false, true, false, true, false], s.FarmableGames.Select(x => x.IsSelected));
        foreach (var id in new[] { "abc", "0", "730", "730" }) { g.NewAppIdText = id; await g.AddSpecificGameCommand.ExecuteAsync(null); }
        var cs = s.FarmableGames.Single(x => x.AppId == 730);
        Assert.Equal((730u, "Counter-Strike 2"), (cs.AppId, cs.Name));
        Assert.Equal(2, Toasts(toasts).Count(c => c == "请输入有效的游戏 ID（正整数）"));
        Assert.Contains("游戏 ID 730 已在列表中", Toasts(toasts));
        g.RemoveGameCommand.Execute(s.FarmableGames[1]);
        Assert.Contains("只能移除手动添加的游戏", Toasts(toasts));
        g.RemoveGameCommand.Execute(cs);
        Assert.DoesNotContain(cs, s.FarmableGames);
        g.RemoveGameCommand.Execute(s.FarmableGames.Single(x => x.AppId == 10));
        g.NewAppIdText = "570";
        await g.AddSpecificGameCommand.ExecuteAsync(null);
        g.CancelCommand.Execute(null);
        Assert.Equal([(220u, true), (620, true), (440, false), (10, true), (20, false)], s.FarmableGames.Select(x => (x.AppId, x.IsSelected)));
        Assert.Equal(FarmingMode.SingleSequential, s.FarmingMode);
    }
}
