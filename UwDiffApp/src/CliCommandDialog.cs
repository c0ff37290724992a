/*
 * Checks the state of the uvc terminal command with CliCommandSetup.Inspect and shows a dialog
 * that fits it. A missing or misplaced command only gets an explanation. An installed one offers
 * reinstall, remove or close, a foreign command of that name offers replacement, and any other
 * state offers installation. Every chosen action goes through Report, which stays silent on
 * cancellation and otherwise reports failure or success.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using UwView.Core.Cli;

namespace UwDiff.App;

/// <summary>
/// コマンド `uvc` を入れる／直す／取り除くの対話。
/// </summary>
public static class CliCommandDialog
{
    public static async Task RunAsync(Window? owner)
    {
        CliCommandStatus st = CliCommandSetup.Inspect("uvc");
        switch (st.State)
        {
            case CliCommandState.Missing:
                await MessageBox.ShowAsync(owner, Brand.T("CliMissing"));
                return;

            case CliCommandState.NotInPlace:
                await MessageBox.ShowAsync(owner, Brand.T("CliNotInPlace"));
                return;

            case CliCommandState.Installed:
            {
                // Outside Windows the message also shows the launcher that the command location
                // points to.
                string where = OperatingSystem.IsWindows()
                    ? st.Location
                    : st.Location + " → " + st.Launcher;
                int pick = await MessageBox.ShowAsync(owner,
                    Brand.F("CliInstalled", where), Brand.T("CliReinstall"), Brand.T("CliRemove"), Brand.T("Close"));
                // pick is compared with button order, so 0 is reinstall, 1 is remove, and Close or
                // any other value does nothing.
                if (pick == 0) await Report(owner, st, await CliCommandSetup.InstallAsync(st), install: true);
                if (pick == 1) await Report(owner, st, await CliCommandSetup.UninstallAsync(st), install: false);
                return;
            }

            case CliCommandState.OtherPresent:
            {
                int pick = await MessageBox.ShowAsync(owner,
                    Brand.F("CliOther", st.Existing, Plan(st)), Brand.T("CliReplace"), Brand.T("Cancel"));
                // Anything other than the first (replace) button leaves the existing command
                // untouched.
                if (pick != 0) return;
                await Report(owner, st, await CliCommandSetup.InstallAsync(st), install: true);
                return;
            }

            // Reached for every state not listed above, which is treated as not yet installed.
            default:
            {
                int pick = await MessageBox.ShowAsync(owner,
                    Brand.F("CliAsk", Plan(st)), Brand.T("CliDoInstall"), Brand.T("Cancel"));
                if (pick != 0) return;
                await Report(owner, st, await CliCommandSetup.InstallAsync(st), install: true);
                return;
            }
        }
    }

    /// <summary>
    /// On Windows the plan names only the location; elsewhere it names both the location and the
    /// launcher.
    /// </summary>
    private static string Plan(CliCommandStatus s)
        => OperatingSystem.IsWindows() ? Brand.F("CliPlanWin", s.Location) : Brand.F("CliPlanLink", s.Location, s.Launcher);

    private static async Task Report(Window? owner, CliCommandStatus s, CliCommandResult r, bool install)
    {
        // A cancelled operation shows no message at all.
        if (r.Cancelled) return;

        if (!r.Ok)
        {
            await MessageBox.ShowAsync(owner, Brand.F("CliFailed", r.Error));
            return;
        }

        // When the result gives no InstalledAt, the location found by the inspection is reported
        // instead.
        await MessageBox.ShowAsync(owner, install ? Brand.F("CliDone", r.InstalledAt ?? s.Location) : Brand.T("CliRemoved"));
    }
}
