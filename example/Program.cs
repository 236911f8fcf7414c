// The shortest start of the core: one command a run, against the server named in settings.json.
using CalriRen.Core;

// The same text is printed for arguments that match no command (exit code 2) and for a slug that
// isn't in the catalogue.
const string Usage = "Usage: register <username> <email> <password> | signin <username-or-email> <password>"
                     + " | phone | account | signout | list | get|install|uninstall|play <slug>";

try
{
    // The `using` disposes the store when the try block ends, including on the early returns
    // inside the switch.
    using var store = new StoreService(LauncherSettings.Load());
    // This prints the server's reason when a stored session is ended, which happens on a 401
    // answer to a request that carried a token.
    store.SignedOut += reason => Console.WriteLine("Signed out: " + reason);

    // A list pattern only matches when the argument count is exact, so an extra argument falls
    // through to the usage text and exit code 2.
    switch (args)
    {
        case ["register", var username, var email, var password]:
            await store.RegisterAsync(username, email, password);
            Console.WriteLine($"Signed in as {store.Username}.");
            return 0;
        case ["signin", var login, var password]:
            await store.SignInAsync(login, password);
            Console.WriteLine($"Signed in as {store.Username}.");
            return 0;
        case ["phone"]:
            // The start answer carries the device code to poll with and the interval in seconds to
            // wait between polls.
            var start = await store.StartPhoneSignInAsync();
            Console.WriteLine($"On your phone, approve the code {start.UserCode} at {start.VerificationUrl}");
            DeviceCodePoll poll;
            // The loop waits before each poll, including the first one, and stops on any status
            // other than "pending"; any status except "approved" ends with exit code 1.
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(start.Interval));
                poll = await store.PollPhoneSignInAsync(start.DeviceCode);
            } while (poll.Status == "pending");
            Console.WriteLine(poll.Status == "approved" ? $"Signed in as {store.Username}." : "The code expired. Try again.");
            return poll.Status == "approved" ? 0 : 1;
        case ["account"]:
            var account = await store.GetAccountAsync();
            Console.WriteLine($"{account.Username} <{account.Email}>");
            return 0;
        case ["signout"]:
            await store.SignOutAsync();
            Console.WriteLine("Signed out.");
            return 0;
        // These commands need the catalogue, and a refresh that fails does not throw: it leaves
        // IsConnected false and the reason in LastError.
        case ["list"] or [("get" or "install" or "uninstall" or "play"), _]:
            await store.RefreshAsync();
            if (!store.IsConnected)
            {
                Console.WriteLine(store.LastError);
                return 1;
            }
            break;
        default:
            Console.WriteLine(Usage);
            return 2;
    }

    // Only "list" and the four slug commands get past the switch, so args[1] exists below whenever
    // "list" has already returned.
    if (args is ["list"])
    {
        // A featured game is marked with "* " in front of its slug, and the other games get two
        // spaces so the columns stay aligned.
        foreach (var g in store.Games)
            Console.WriteLine(string.Join(" | ", (g.Featured ? "* " : "  ") + g.Slug, g.Title, g.BadgeText,
                g.ActionText, g.VersionText, g.PlayersText, g.RecoilText, g.PlayTimeText));
        Console.WriteLine($"The library holds {store.Library.Count()} game(s).");
        return 0;
    }

    // The slug is compared exactly, so differences in case don't match.
    var game = store.Games.FirstOrDefault(g => g.Slug == args[1]);
    if (game is null)
    {
        Console.WriteLine($"There's no game called {args[1]}. {Usage}");
        return 2;
    }
    switch (args[0])
    {
        case "get":
            await store.AcquireAsync(game);
            Console.WriteLine($"{game.Title} is in your library.");
            break;
        case "install":
            // `shown` holds the last status line printed, so a change to another property only
            // prints when BusyText itself changed and isn't empty; the lock stops two raises on
            // different threads from racing over `shown`.
            var shown = "";
            game.PropertyChanged += (_, _) =>
            {
                lock (game) if (game.BusyText != shown && (shown = game.BusyText) != "") Console.WriteLine(shown);
            };
            await store.InstallAsync(game);
            // Installed is expected to be set once InstallAsync has completed without throwing.
            Console.WriteLine($"Installed {game.Title} v{game.Installed!.Version} in {game.Installed.InstallDir}");
            break;
        case "uninstall":
            store.Uninstall(game);
            Console.WriteLine($"Uninstalled {game.Title}.");
            break;
        case "play":
            // The line after this one runs only once the task from PlayAsync has completed.
            await store.PlayAsync(game, () => Console.WriteLine($"Starting {game.Title}…"));
            Console.WriteLine($"{game.Title} closed. {game.PlayTimeText}");
            break;
    }
    return 0;
}
catch (CalriRenApiException e)
{
    // Only CalriRenApiException is caught, because its messages are meant for the player; other
    // exceptions are not caught here.
    Console.WriteLine(e.Message);
    return 1;
}
