public class SteamTests
{
    const LoginPersonaState On = LoginPersonaState.Online;

    [AvaloniaFact]
    public Task AddWithPassword_SignsInSavesAndFarms() => Vm(async vm =>
    {
        var a = await Alice(vm);
        Assert.True(a.LoggedIn);
        Assert.Equal("Alice", a.Session.PersonaName);
        Assert.Equal([440u], Idling("alice"));
        Assert.NotNull(Stored().Single().RefreshToken);
    });

    [AvaloniaFact]
    public Task GuardCodes_AskedUntilRightOrCancelled() => Vm(async vm =>
    {
        var answers = new Queue<string?>(["WRONG", "BBB11", "CCC22", null]);
        var asked = new List<bool>();
        vm.AuthCodeRequired += (_, e) => { asked.Add(e.IsAppCode); e.TaskCompletionSource.SetResult(answers.TryDequeue(out var c) ? c : null); };
        await vm.AddAccountWithCredentialsAsync("bob", "bob-pass", null, On);
        await vm.AddAccountWithCredentialsAsync("carol", "carol-pass", null, On);
        await vm.AddAccountWithCredentialsAsync("bob", "bob-pass", null, On);
        await vm.AddAccountWithCredentialsAsync("bob", "bob-pass", "BBB11", On);
        Assert.Equal([false, false, true, false], asked);
        Assert.Equal(["bob", "carol", "bob"], vm.Accounts.Select(a => a.Username));
        Assert.All(vm.Accounts, a => Assert.True(a.LoggedIn));
        Assert.Equal([SteamResultHelper.GetLoginErrorMessage(EResult.AccountLogonDenied)], Toasts(vm.ToastManager));
    });

    [AvaloniaFact]
    public Task SignInFailures_ToastAndKeepNothing() => Vm(async vm =>
    {
        await vm.AddAccountWithCredentialsAsync("alice", "nope", null, On);
        await vm.AddAccountWithCredentialsAsync("nobody", "x", null, On);
        Assert.Equal(["密码错误", "账户不存在"], Toasts(vm.ToastManager));
        Assert.Empty(vm.Accounts);
        Assert.Empty(Stored());
    });

    [AvaloniaFact]
    public Task Restart_SignsInWithSavedToken() => Vm(async vm =>
    {
        await Alice(vm);
        vm.ExitApplicationCommand.Execute(null);
        var data = Stored();
        data[0].Password = null;
        await Vm(async vm2 =>
        {
            await new AccountStorage().SaveAccountsAsync(data);
            await vm2.InitializeAsync();
            await Until(() => Idling("alice").SequenceEqual([440u]));
            Assert.True(vm2.Accounts.Single().LoggedIn);
        });
    });

    [AvaloniaFact]
    public Task FarmingModes_IdleWhatTheModeSays() => Vm(async vm =>
    {
        var s = (await Alice(vm)).Session;
        async Task<IReadOnlyList<uint>> Farm(FarmingMode m, double hours = 3, uint id = 0, params uint[] black)
        {
            (s.FarmingMode, s.BulkHoursThreshold, s.SpecificAppId) = (m, hours, id);
            s.BlacklistedAppIds.Clear();
            s.BlacklistedAppIds.UnionWith(black);
            await AccountManager.FarmOnceAsync(s);
            return Idling("alice");
        }
        Assert.Equal([440u], await Farm(FarmingMode.SingleSequential));
        Assert.Equal([1086940u, 413150, 250900], await Farm(FarmingMode.MultiSequential, 1));
        Assert.Equal([440u], await Farm(FarmingMode.MultiSequential, 0));
        Assert.Equal([730u], await Farm(FarmingMode.SpecificId, id: 730));
        Assert.Equal([620u], await Farm(FarmingMode.SingleSequential, black: 440));
        Assert.Empty(await Farm(FarmingMode.MultiSequential, 1, 0, 440, 620, 1086940, 413150, 250900));
        Assert.StartsWith("没有可挂卡的游戏", s.Status);
    });

    [Fact]
    public void BadgePage_RowsAndPages()
    {
        var games = SteamService.ParseBadgePage("""
            <div class="badge_row is_link"><a href="/profiles/1/gamecards/440/"></a><div class="badge_title">Team &amp; Co&nbsp;<span>
            <div>&nbsp;1,234.5 hrs on record</div><span>1 card drop remaining</span></div>
            <div class="badge_row is_link"><a href="/profiles/1/gamecards/570/"></a><div class="badge_title">Dota 2&nbsp;
            <span>No card drops remaining</span></div>
            <div class="badge_row"><a href="/badges/1">no game</a></div>
            <a class="pagelink" href="?p=2">2</a><a class="pagelink" href="?p=3">3</a>
            """, out var pages);
        Assert.Equal(3, pages);
        Assert.Equal([(440u, "Team & Co", 1, 1234.5), (570u, "Dota 2", 0, 0)], games.Select(g => (g.AppId, g.Name, g.RemainingDrops, g.HoursPlayed)));
    }

    [AvaloniaFact]
    public Task PlayingElsewhere_StopsIdling() => Vm(async vm =>
    {
        var s = (await Alice(vm)).Session;
        Edit("\"playingElsewhere\": false", "\"playingElsewhere\": true");
        s.SteamService.StopIdle();
        s.SteamService.StartIdle(440);
        await Until(s.SteamService.CheckPlayingElsewhere);
        await AccountManager.FarmOnceAsync(s);
        Assert.Empty(Idling("alice"));
        Assert.Contains("其他设备", s.Status);
    });

    [AvaloniaFact]
    public Task PersonaToggle_TellsSteamAndSaves() => Vm(async vm =>
    {
        var a = await Alice(vm);
        await a.ResetSelectedPersonaStateCommand.ExecuteAsync(null);
        Assert.Equal(EPersonaState.Invisible, StandIn.PersonaStates["alice"]);
        Assert.True(a.PersonaState);
        Assert.Equal(LoginPersonaState.Invisible, Stored().Single().LoginPersonaState);
        await a.ResetSelectedPersonaStateCommand.ExecuteAsync(null);
        Assert.Equal(EPersonaState.Online, StandIn.PersonaStates["alice"]);
    });

    [AvaloniaFact]
    public Task RemoveAndExit_StopEveryAccount() => Vm(async vm =>
    {
        var a = await Alice(vm);
        await vm.AddAccountWithCredentialsAsync("bob", "bob-pass", "BBB11", On);
        await Until(() => Idling("bob").Count > 0);
        await vm.ConfirmRemoveAccountAsync(a);
        Assert.Empty(Idling("alice"));
        Assert.Equal(["bob"], Stored().Select(d => d.Username));
        vm.ExitApplicationCommand.Execute(null);
        Assert.Empty(Idling("bob"));
        await Until(() => !vm.Accounts.Single().Connected);
    });

    [AvaloniaFact]
    public Task LoginErrors_RetryOrClearToken() => Vm(async _ =>
    {
        Assert.DoesNotContain(Enum.GetValues<EResult>(), r => SteamResultHelper.ShouldClearCredentials(r) && (SteamResultHelper.IsRetryableError(r) || SteamResultHelper.NeedsAuthCode(r)));
        Assert.Equal("密码错误 [EResult.InvalidPassword]", SteamResultHelper.GetDetailedDescription(EResult.InvalidPassword));
        Edit("\"name\": \"alice\",", "\"name\": \"alice\", \"logOnResult\": \"ServiceUnavailable\",");
        var m = new AccountManager();
        var (alice, bob) = (m.AddAccount("alice", ""), m.AddAccount("bob", ""));
        (alice.RefreshToken, bob.RefreshToken) = (StandIn.RefreshToken("alice", "alice-pass"), "stale");
        var run = m.StartAccountAsync(alice);
        await m.StartAccountAsync(bob);
        Assert.Null(bob.RefreshToken);
        Assert.Equal(SteamResultHelper.GetLoginErrorMessage(EResult.Expired), bob.Status);
        await Until(() => alice.Status.Contains("稍后重试"));
        Assert.False(run.IsCompleted);
        m.StopAccount(alice);
        await run;
    });
}
